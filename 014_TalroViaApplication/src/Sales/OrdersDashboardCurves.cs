using TalroVia.Application.Reporting;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>The dashboard's comparison policy: which earlier period a chosen range is
/// compared against.</summary>
public static class OrdersDashboardPeriods
{
    /// <summary>The period the comparison series covers: the same days a week earlier for a
    /// single day or the current week, the previous calendar month for a range within one
    /// month starting on its first day (clamped to that month's length, or the whole month
    /// when the range ends on its month's last day), and otherwise the same-length window
    /// immediately before the range.</summary>
    public static ReportRange ComparisonOf(ReportRange range, DateOnly today, DayOfWeek firstDayOfWeek)
    {
        // Like-for-like: a single day compares with the same weekday last week;
        // the current week compares with the same days a week earlier.
        if (range.Days <= 1 || range == ReportRange.Of(ReportPreset.ThisWeek, today, firstDayOfWeek))
            return new ReportRange(range.From.AddDays(-7), range.To.AddDays(-7));
        // A calendar month before, clamped to that month's length.
        if (range.From.Day == 1 && range.From.Year == range.To.Year && range.From.Month == range.To.Month)
        {
            // For 1-31 March the comparison is 1-28 February (29 in a leap year); for 1-15 March
            // it is 1-15 February; for 1-30 April, which is a full month, it is 1-31 March.
            var before = range.From.AddMonths(-1);
            int length = DateTime.DaysInMonth(before.Year, before.Month);
            bool fullMonth = range.To.Day == DateTime.DaysInMonth(range.To.Year, range.To.Month);
            return new ReportRange(before,
                new DateOnly(before.Year, before.Month, fullMonth ? length : Math.Min(range.To.Day, length)));
        }

        // Otherwise compare to the same-length window immediately before it.
        return new ReportRange(range.From.AddDays(-range.Days), range.From.AddDays(-1));
    }
}

/// <summary>Cumulative hourly sales for a period, its comparison period and its returns,
/// one value per hour from <see cref="StartHour"/> to <see cref="EndHour"/>.
/// <see cref="NowHour"/> marks the current instant when one was given.</summary>
public sealed record HourlyCurve(int StartHour, int EndHour,
    IReadOnlyList<Money> Current, IReadOnlyList<Money> Previous, IReadOnlyList<Money> Returned, decimal? NowHour);

public static class OrdersDashboardCurves
{
    public const int DefaultStartHour = 9, DefaultEndHour = 22;
    private const int MinimumSpan = 6;

    /// <summary>Build the hourly curve from one period's sales moments, converted to
    /// fractional hours after the local midnight of their day. Without activity the view
    /// spans the default hours; otherwise it spans the recorded hours, widened to include
    /// <paramref name="nowLocal"/> and to at least a minimum span within the day.</summary>
    public static HourlyCurve Hourly(DateOnly day, IReadOnlyList<DashboardMoment> moments,
        DateOnly previousDay, IReadOnlyList<DashboardMoment> previousMoments,
        Func<DateTimeOffset, DateTimeOffset> toLocal, DateTimeOffset? nowLocal, Currency currency,
        IReadOnlyList<DashboardMoment>? returnMoments = null)
    {
        ArgumentNullException.ThrowIfNull(moments);
        ArgumentNullException.ThrowIfNull(previousMoments);
        ArgumentNullException.ThrowIfNull(toLocal);

        // Hours are measured from the given day's local midnight and clamped to [0, 23.999], so
        // moments from outside that day pile up at its first or last hour.
        var current = moments.Select(moment => (hour: OffsetHours(toLocal(moment.AtUtc), day), moment.Total)).ToList();
        var previous = previousMoments.Select(moment => (hour: OffsetHours(toLocal(moment.AtUtc), previousDay), moment.Total)).ToList();
        var returns = (returnMoments ?? []).Select(moment => (hour: OffsetHours(toLocal(moment.AtUtc), day), moment.Total)).ToList();
        decimal? now = nowLocal is { } instant ? OffsetHours(instant, day) : null;

        int start = DefaultStartHour, end = DefaultEndHour;
        if (current.Count + previous.Count + returns.Count > 0)
        {
            var recorded = current.Concat(previous).Concat(returns).ToList();
            // With activity at 10.25 and 14.5 the view spans hours 10 to 15 before widening.
            start = (int)Math.Floor(recorded.Min(item => item.hour));
            end = (int)Math.Floor(recorded.Max(item => item.hour)) + 1; // further into the half-open hour
        }
        if (now is { } onTime)
        {
            start = Math.Min(start, (int)Math.Floor(onTime));
            // Ceiling here, so a current time of 18.2 extends the end to 19 and the now marker
            // stays inside the view.
            end = Math.Max(end, (int)Math.Ceiling(onTime));
        }
        // Example: a span of 20 to 22 becomes 20 to 26, which is capped at 24, and the start then
        // moves back to 18 so six hours still show.
        if (end - start < MinimumSpan)
        {
            end = Math.Min(24, start + MinimumSpan);   // keep at least the minimum span
            start = Math.Max(0, end - MinimumSpan);    // ...without inventing hours before midnight
        }
        return new HourlyCurve(start, end,
            Cumulative(current, start, end, currency),
            Cumulative(previous, start, end, currency),
            Cumulative(returns, start, end, currency),
            now);
    }

    /// <summary>One money value for every day in a range, in ascending order,
    /// filling absent days with zero.</summary>
    public static IReadOnlyList<Money> ByDay(ReportRange range, IReadOnlyList<DashboardDay> rows, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // ToDictionary throws if two rows share a day, so the store must return at most one row
        // per day.
        var byDay = rows.ToDictionary(row => row.Day, row => row.Sales);
        return [.. Enumerable.Range(0, range.Days)
            .Select(offset => byDay.TryGetValue(range.From.AddDays(offset), out var value) ? value : Money.Zero(currency))];
    }

    /// <summary>
    /// Same zero-filling as the sales overload, for daily returns.
    /// </summary>
    public static IReadOnlyList<Money> ByDay(ReportRange range, IReadOnlyList<ReturnDay> rows, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var byDay = rows.ToDictionary(row => row.Day, row => row.Returns);
        return [.. Enumerable.Range(0, range.Days)
            .Select(offset => byDay.TryGetValue(range.From.AddDays(offset), out var value) ? value : Money.Zero(currency))];
    }

    /// <summary>
    /// Uses the local wall-clock DateTime and ignores the offset, so it assumes toLocal already
    /// produced local time.
    /// </summary>
    private static decimal OffsetHours(DateTimeOffset local, DateOnly day)
        => Math.Clamp((decimal)(local.DateTime - day.ToDateTime(TimeOnly.MinValue)).TotalHours, 0m, 23.999m);

    /// <summary>Step-cumulative an (hour, amount) list across the start/end hours; each
    /// hour holds the running total of sales recorded strictly before it.</summary>
    private static List<Money> Cumulative(List<(decimal hour, Money Total)> sales,
        int start, int end, Currency currency)
    {
        // Holds end - start + 1 values, because both boundary hours are included.
        var result = new List<Money>(end - start + 1);
        for (int hour = start; hour <= end; hour++)
        {
            var amount = Money.Zero(currency);
            foreach (var (saleHour, total) in sales)
                if (saleHour < hour) amount += total;
            result.Add(amount);
        }
        return result;
    }
}
