using TalroVia.Core.Editions;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// The day divisor a salary month resolves to under <see cref="PayRules"/>:
/// <see cref="MonthSplitMode.Fixed26"/> → 26 flat; <see cref="MonthSplitMode.MonthLessWeeklyHoliday"/>
/// → the month's days minus the month's occurrences of <see cref="PayRules.WeeklyHolidays"/> (the calendar's
/// whole-day public holidays are not weekdays, so they never subtract again).
/// </summary>
/// <param name="Mode">The <see cref="PayRules.Split"/> mode this divisor came from.</param>
/// <param name="DaysInMonth">The month's day count; 0 under <see cref="MonthSplitMode.Fixed26"/>.</param>
/// <param name="WeeklyHolidayDays">Days of the month whose weekday is in <see cref="PayRules.WeeklyHolidays"/>;
/// 0 under <see cref="MonthSplitMode.Fixed26"/>.</param>
/// <param name="Value">The divisor: 26, or <c>DaysInMonth − WeeklyHolidayDays</c>.</param>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
public readonly record struct MonthDivisor(
    MonthSplitMode Mode,
    int DaysInMonth,
    int WeeklyHolidayDays,
    int Value)
{
    /// <summary>Resolve a month's divisor from the effective rules and the month's weekly holidays.</summary>
    /// <param name="rules">The effective pay rules (supplies the split mode and weekly holidays).</param>
    /// <param name="year">The calendar year (1..9999).</param>
    /// <param name="month">The calendar month (1..12).</param>
    /// <returns>The divisor — 26 flat, or the month's working-day divisor.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="rules"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="month"/> is not 1..12.</exception>
    /// <exception cref="ArgumentException">The weekly holidays leave no working day in the month (Value ≤ 0).</exception>
    public static MonthDivisor For(PayRules rules, int year, int month)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Forwards the rules' own split mode and weekly holidays, so both overloads give the same
        // divisor for the same inputs.
        return For(rules.Split, rules.WeeklyHolidays, year, month);
    }

    /// <summary>Resolve a month's divisor from an explicit mode and weekly-holiday set.</summary>
    /// <param name="mode">The month split mode.</param>
    /// <param name="weeklyHolidays">
    /// The recurring weekly holiday weekdays; consulted only when <paramref name="mode"/> is
    /// <see cref="MonthSplitMode.MonthLessWeeklyHoliday"/>.
    /// </param>
    /// <param name="year">The calendar year (1..9999).</param>
    /// <param name="month">The calendar month (1..12).</param>
    /// <returns>The divisor — 26 flat, or the month's working-day divisor.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="weeklyHolidays"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="month"/> is not 1..12.</exception>
    /// <exception cref="ArgumentException">The weekly holidays leave no working day in the month (Value ≤ 0).</exception>
    public static MonthDivisor For(
        MonthSplitMode mode,
        IReadOnlyCollection<DayOfWeek> weeklyHolidays,
        int year,
        int month)
    {
        ArgumentNullException.ThrowIfNull(weeklyHolidays);
        // Month is checked before the mode switch, so an invalid month is rejected even under
        // Fixed26, which never uses it.
        if (month is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(month), month, null);
        }

        switch (mode)
        {
            case MonthSplitMode.Fixed26:
                // DaysInMonth and WeeklyHolidayDays stay 0 in this mode, so Value alone carries
                // the divisor and the weekly holidays are never read.
                return new MonthDivisor(mode, DaysInMonth: 0, WeeklyHolidayDays: 0, Value: 26);
            case MonthSplitMode.MonthLessWeeklyHoliday:
                var periodStart = new DateOnly(year, month, 1);
                // DateTime.DaysInMonth covers leap years, so February gives 28 or 29; the DateOnly
                // constructors throw for a year outside 1..9999.
                var periodEnd = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
                var daysInMonth = periodEnd.Day;
                // Counts over the whole month, first to last day inclusive, so each weekly-holiday
                // weekday falls 4 or 5 times; e.g. a 31-day month with Sunday as the only weekly
                // holiday and 5 Sundays gives 31 − 5 = 26.
                var weeklyHolidayDays = PayCalendar.CountWeekdays(weeklyHolidays, periodStart, periodEnd);
                var value = daysInMonth - weeklyHolidayDays;
                // Every weekday being a weekly holiday makes this 0; rejecting it here keeps
                // callers from dividing a salary by zero or a negative day count.
                if (value <= 0)
                {
                    throw new ArgumentException(
                        "The weekly holidays leave no working day in the month.",
                        nameof(weeklyHolidays));
                }

                return new MonthDivisor(mode, daysInMonth, weeklyHolidayDays, value);
            // An undefined enum value cast into MonthSplitMode lands here instead of producing a
            // divisor.
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }
    }
}
