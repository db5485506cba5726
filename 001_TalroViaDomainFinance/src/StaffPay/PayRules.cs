using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>Whether a month is laid over a fixed 26 days or over the calendar less the weekly day off.</summary>
[EditionFeature(Feature.StaffPayroll)]
public enum MonthSplitMode
{
    /// <summary>
    /// The explicit values start at one, so a default zero is no named mode.
    /// </summary>
    Fixed26 = 1,
    MonthLessWeeklyHoliday = 2,

    /// <summary>The other names callers use for the members above; each shares its member's value.</summary>
    FixedDivisor = Fixed26,
    CalendarMonthLessWeeklyHolidays = MonthLessWeeklyHoliday,
    CalendarMonthDays = MonthLessWeeklyHoliday,
    CalendarMonths = MonthLessWeeklyHoliday,
}

/// <summary>What working a weekly holiday is worth.</summary>
[EditionFeature(Feature.StaffPayroll)]
public enum HolidayWorkPay
{
    /// <summary>
    /// Zero is the default, so an unset value means no extra pay.
    /// </summary>
    NoExtraPay = 0,

    /// <summary>One extra day's pay for working the weekly holiday.</summary>
    OneExtraDay = 1,

    /// <summary>The other names callers use for the members above; each shares its member's value.</summary>
    None = NoExtraPay,
    NotPaid = NoExtraPay,
    PaidExtra = OneExtraDay,
}

/// <summary>The package's payroll options: the currency, the month split, the weekly holidays, the day the week starts on, the standard and half-day minutes, and what working a holiday is worth.</summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayRules(
    Currency Currency,
    MonthSplitMode Split,
    IReadOnlyList<DayOfWeek> WeeklyHolidays,
    DayOfWeek WeekStartsOn,
    int StandardMinutes,
    int HalfDayThresholdMinutes,
    HolidayWorkPay HolidayWork)
{
    /// <summary>The 26-day split's fixed divisor.</summary>
    public const int FixedSplitDays = 26;

    /// <summary>The shipped package rules' month split.</summary>
    public const MonthSplitMode ShippedSplit = MonthSplitMode.MonthLessWeeklyHoliday;

    /// <summary>The shipped package rules: the weekly-holiday split, Sunday off, the week starting on Sunday, a 9-hour standard day (540 minutes), a half day from 4.5 hours (270 minutes), and no extra pay for working that holiday.</summary>
    public static PayRules Shipped(Currency currency) => new(
        currency,
        MonthSplitMode.MonthLessWeeklyHoliday,
        new[] { DayOfWeek.Sunday },
        DayOfWeek.Sunday,
        StandardMinutes: 9 * 60,
        HalfDayThresholdMinutes: (9 * 60) / 2,
        HolidayWorkPay.NoExtraPay);

    /// <summary>Derives a day's status from its minutes: at least the standard day present; under the half-day threshold absent; between, a half day.</summary>
    public DayStatus DeriveStatus(int minutes, int standardMinutes)
    {
        // The caller's standard minutes decide Present, but the half-day threshold is always the
        // package's, so a profile with a short standard day can still fall to Absent below the
        // package threshold; with 540 and 270, 300 minutes is a half day.
        if (minutes >= standardMinutes)
            return DayStatus.Present;
        // A threshold at or above the standard day leaves no room for HalfDay: such minutes are
        // Absent until they reach the standard.
        return minutes < HalfDayThresholdMinutes ? DayStatus.Absent : DayStatus.HalfDay;
    }
}
