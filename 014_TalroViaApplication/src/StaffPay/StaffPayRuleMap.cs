using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Persisted rule token ↔ domain enum. Reading a token falls back to the shipped meaning when
/// the token is unknown; writing a token refuses an enum value it does not know.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class StaffPayRuleMap
{
    /// <summary>
    /// Only "fixed_26" selects the fixed divisor; any other token, including an empty or misspelled
    /// one, reads as the calendar-month split.
    /// </summary>
    public static MonthSplitMode SplitOf(string token) => token switch
    {
        "fixed_26" => MonthSplitMode.FixedDivisor,
        _ => MonthSplitMode.CalendarMonthLessWeeklyHolidays,
    };

    /// <summary>
    /// Writes the tokens that SplitOf reads back to the same value, so a round trip keeps the
    /// split.
    /// </summary>
    public static string TokenOf(MonthSplitMode split) => split switch
    {
        MonthSplitMode.FixedDivisor => "fixed_26",
        MonthSplitMode.CalendarMonthLessWeeklyHolidays => "month_less_weekly_holiday",
        _ => throw new ArgumentOutOfRangeException(nameof(split), split, null),
    };

    /// <summary>
    /// Only "one_extra_day" grants extra pay; "no_extra" and any unknown token both read as None.
    /// </summary>
    public static HolidayWorkPay HolidayWorkOf(string token) => token switch
    {
        "one_extra_day" => HolidayWorkPay.OneExtraDay,
        _ => HolidayWorkPay.None,
    };

    /// <summary>
    /// Throws on an enum value not listed here rather than storing a token that would read back as
    /// None.
    /// </summary>
    public static string TokenOf(HolidayWorkPay work) => work switch
    {
        HolidayWorkPay.None => "no_extra",
        HolidayWorkPay.OneExtraDay => "one_extra_day",
        _ => throw new ArgumentOutOfRangeException(nameof(work), work, null),
    };
}
