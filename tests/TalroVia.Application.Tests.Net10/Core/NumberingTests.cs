/*
 * Checks document numbering: the allocator issuing numbers through a counter store, template
 * tokens filled from the period, monthly restarts, the business-day boundary, template validation,
 * and the gap report on an unused counter. The allocations in a test share one Counters instance,
 * so their order matters.
 */
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;

namespace TalroVia.Application.Tests.Core;

public sealed class NumberingTests
{
    /// <summary>
    /// In-memory store with a single slot: Read ignores its key and returns whatever was last
    /// written, so every series and period shares that slot.
    /// </summary>
    private sealed class Counters : INumberingCounterStore
    {
        public NumberingCounter? Stored;
        public NumberingCounter? Read(NumberingSeriesKey key) => Stored;
        public void Write(NumberingCounter counter) => Stored = counter;
    }

    /// <summary>
    /// Business days change at 06:00 local time instead of at midnight.
    /// </summary>
    private static readonly BusinessDayCalendar Karachi =
        BusinessDayCalendar.Create(BusinessTimeZone.Resolve("Asia/Karachi"), new TimeOnly(6, 0));

    private static NumberingSeries Invoices(NumberingResetRule reset)
    {
        // The expected "INV-KHI-2503-000001" shows {BR}, {YY} and {MM} filled with the branch
        // code, the two-digit year and the month, and the number padded to six digits.
        Assert.True(NumberingTemplate.TryParse("INV-{BR}-{YY}{MM}-", out NumberingTemplate? prefix));
        Assert.True(NumberingTemplate.TryParse("", out NumberingTemplate? suffix));
        NumberingSeriesKey key = NumberingSeriesKey.For(NumberedDocumentType.SalesInvoice, NumberingSeriesScope.ForBranch("KHI"));
        return NumberingSeries.Create(key, prefix, suffix, 6, 1, 1, reset);
    }

    /// <summary>
    /// Instants at UTC+5, so the hour given is the local hour the calendar judges.
    /// </summary>
    private static DateTimeOffset At(int month, int day, int hour) => new(2025, month, day, hour, 0, 0, TimeSpan.FromHours(5));

    [Fact]
    public void Numbers_open_continue_and_restart_with_the_period()
    {
        Counters counters = new();
        NumberingAllocator allocator = new(counters);
        NumberingSeries series = Invoices(NumberingResetRule.Monthly);

        NumberAllocation first = allocator.Allocate(series, At(3, 10, 12), Karachi);
        NumberAllocation second = allocator.Allocate(series, At(3, 11, 12), Karachi);
        NumberAllocation april = allocator.Allocate(series, At(4, 1, 12), Karachi);

        Assert.Equal("INV-KHI-2503-000001", first.DocumentNumber);
        Assert.Equal((2L, NumberAllocationCause.PeriodContinued), (second.Number, second.Cause));
        // April restarts at 1 and reports a rollover, while the second March allocation continues
        // at 2.
        Assert.Equal((1L, NumberAllocationCause.PeriodRolledOver), (april.Number, april.Cause));
        Assert.Equal(april.Counter, counters.Stored);
    }

    [Fact]
    public void An_earlier_effective_time_continues_without_reusing_a_number()
    {
        Counters counters = new();
        NumberingAllocator allocator = new(counters);
        NumberingSeries series = Invoices(NumberingResetRule.Monthly);

        allocator.Allocate(series, At(4, 2, 12), Karachi);
        // The fake store hands back the April counter, and the expected 2 shows that an earlier
        // time continues from that counter instead of issuing 1 again.
        NumberAllocation late = allocator.Allocate(series, At(3, 31, 12), Karachi);

        Assert.Equal(2L, late.Number);
    }

    [Fact]
    public void The_business_day_starts_at_its_boundary()
    {
        // 05:30 in Karachi is still the previous business day with a 06:00 boundary.
        Assert.Equal(new DateOnly(2025, 3, 9), Karachi.DayOf(At(3, 10, 5).AddMinutes(30)));
        // 06:00 itself already belongs to the new business day.
        Assert.Equal(new DateOnly(2025, 3, 10), Karachi.DayOf(At(3, 10, 6)));
    }

    [Fact]
    public void A_series_refuses_a_register_token_without_a_register()
    {
        Assert.True(NumberingTemplate.TryParse("R{RG}-", out NumberingTemplate? prefix));
        Assert.True(NumberingTemplate.TryParse("", out NumberingTemplate? suffix));
        NumberingSeriesKey key = NumberingSeriesKey.For(NumberedDocumentType.SalesInvoice, NumberingSeriesScope.ForBranch("KHI"));
        // A branch-scoped key has no register to fill {RG}, so Create throws.
        Assert.Throws<ArgumentException>(() => NumberingSeries.Create(key, prefix, suffix, 6, 1, 1, NumberingResetRule.Never));
    }

    [Fact]
    public void A_counter_still_at_zero_reports_no_gap()
    {
        NumberingSeries series = Invoices(NumberingResetRule.Never);
        NumberingGapQuery query = NumberingGapQuery.For(series, NumberingPeriod.Continuous);
        NumberingCounter zero = NumberingCounter.For(series.Key, NumberingPeriod.Continuous, 0);
        // A continuous counter still at 0, with no documents and complete archive coverage, yields
        // no gaps.
        NumberingGapReport report = NumberingGapReport.Explain(query, new NumberingGapScan([], zero, [], NumberingArchiveCoverage.Complete));
        Assert.Empty(report.Gaps);
        Assert.False(report.HasUnexplainedGaps);
    }
}
