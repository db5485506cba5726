using TalroVia.Core.Time;

namespace TalroVia.Core.Numbering;

/// <summary>
/// When a series starts over, and so which period an instant belongs to. Every
/// period is counted in business days, through the shop's <see cref="BusinessDayCalendar"/>.
/// </summary>
public sealed record NumberingResetRule
{
    private readonly int startMonth;
    private readonly int startDay;

    private NumberingResetRule(NumberingResetPeriod reset, int startMonth, int startDay)
    {
        Reset = reset;
        this.startMonth = startMonth;
        this.startDay = startDay;
    }

    /// <summary>The series never starts over.</summary>
    public static NumberingResetRule Never { get; } = new(NumberingResetPeriod.Never, 1, 1);

    /// <summary>The series starts over every business day.</summary>
    public static NumberingResetRule Daily { get; } = new(NumberingResetPeriod.Daily, 1, 1);

    /// <summary>The series starts over on the first business day of each month.</summary>
    public static NumberingResetRule Monthly { get; } = new(NumberingResetPeriod.Monthly, 1, 1);

    /// <summary>The series starts over on the first business day of each calendar year.</summary>
    public static NumberingResetRule Annually { get; } = new(NumberingResetPeriod.Annually, 1, 1);

    /// <summary>The kind of reset this rule makes.</summary>
    public NumberingResetPeriod Reset { get; }

    /// <summary>The series starts over on the given day of the given month every year.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The month is outside 1..12 or the day outside 1..28, the days every month has.</exception>
    public static NumberingResetRule PerFinancialYear(int month, int day)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(month, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(month, 12);
        ArgumentOutOfRangeException.ThrowIfLessThan(day, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(day, 28);
        return new NumberingResetRule(NumberingResetPeriod.FinancialYear, month, day);
    }

    /// <summary>The period <paramref name="instant"/> falls in, read on the business day the calendar gives it.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="calendar"/> is <see langword="null"/>.</exception>
    public NumberingPeriod PeriodOf(DateTimeOffset instant, BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        return PeriodOf(calendar.DayOf(instant));
    }

    /// <summary>The period a business day falls in.</summary>
    internal NumberingPeriod PeriodOf(DateOnly day) => Reset switch
    {
        NumberingResetPeriod.Never => NumberingPeriod.Continuous,
        NumberingResetPeriod.Daily => NumberingPeriod.Beginning(Reset, day),
        NumberingResetPeriod.Monthly => NumberingPeriod.Beginning(Reset, new DateOnly(day.Year, day.Month, 1)),
        NumberingResetPeriod.Annually => NumberingPeriod.Beginning(Reset, new DateOnly(day.Year, 1, 1)),
        // The financial year that holds the day began this year on its start date, or last year
        // when the day falls before it: with a 1 July start, 15 March 2025 is in the year that
        // began on 1 July 2024.
        _ => NumberingPeriod.Beginning(Reset, FinancialYearStartOnOrBefore(day)),
    };

    private DateOnly FinancialYearStartOnOrBefore(DateOnly day)
    {
        var start = new DateOnly(day.Year, startMonth, startDay);
        return start <= day ? start : start.AddYears(-1);
    }
}
