using System.Globalization;

namespace TalroVia.Application.Settings;

/// <summary>
/// The stored tokens and shipped defaults for the staff-pay rule settings, and the text form of a
/// list of weekly holidays.
/// </summary>
public static class StaffPayRuleTokens
{
    /// <summary>A month's pay is split over a fixed 26 days.</summary>
    public const string MonthSplitFixed26 = "fixed_26";

    /// <summary>A month's pay is split over the month's days less its weekly holidays.</summary>
    public const string MonthSplitMonthLessWeeklyHoliday = "month_less_weekly_holiday";

    /// <summary>
    /// The default a new shop gets; it must stay one of the MonthSplits tokens.
    /// </summary>
    public const string ShippedMonthSplit = MonthSplitMonthLessWeeklyHoliday;

    /// <summary>Working on a holiday earns nothing extra.</summary>
    public const string HolidayWorkNoExtra = "no_extra";

    /// <summary>Working on a holiday earns one extra day.</summary>
    public const string HolidayWorkOneExtraDay = "one_extra_day";

    /// <summary>Sunday, in the text form <see cref="FormatWeekdays"/> writes.</summary>
    public const string ShippedWeeklyHoliday = "0";

    /// <summary>
    /// 540 minutes is a nine-hour standard day; the half day is exactly half of it, 270.
    /// </summary>
    public const long ShippedStandardDayMinutes = 540L;
    public const long ShippedHalfDayMinutes = 270L;

    /// <summary>A day's minutes; no setting can ask for more.</summary>
    public const long MostMinutes = 1440L;

    /// <summary>Every month-split token, in the order a picker shows them.</summary>
    public static IReadOnlyList<string> MonthSplits { get; } = [MonthSplitFixed26, MonthSplitMonthLessWeeklyHoliday];

    /// <summary>Every holiday-work token, in the order a picker shows them.</summary>
    public static IReadOnlyList<string> HolidayWorks { get; } = [HolidayWorkNoExtra, HolidayWorkOneExtraDay];

    /// <summary>
    /// Reads a comma-separated list of weekday numbers (0 = Sunday … 6 = Saturday). Blank text is no
    /// holidays. A malformed entry, a repeated day, or all seven days fails, leaving
    /// <paramref name="days"/> empty.
    /// </summary>
    public static bool TryParseWeekdays(string? text, out IReadOnlyList<DayOfWeek> days)
    {
        // One list serves as both the working buffer and the out value, so every failure clears it
        // to leave days empty.
        var parsed = new List<DayOfWeek>();
        days = parsed;
        // Blank or null text is a valid empty list, not a failure.
        if (string.IsNullOrWhiteSpace(text)) return true;

        // TrimEntries allows "0, 6"; an empty entry such as "0,,6" fails to parse and rejects the
        // whole text.
        foreach (var part in text.Split(',', StringSplitOptions.TrimEntries))
        {
            // NumberStyles.None refuses signs, spaces and separators, so only bare digits such as
            // "3" pass.
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                || number is < 0 or > 6
                || parsed.Contains((DayOfWeek)number))
            {
                parsed.Clear();
                return false;
            }
            parsed.Add((DayOfWeek)number);
        }

        // Sorted so that input in any order, e.g. "6,0", comes back as Sunday then Saturday, the
        // same as FormatWeekdays writes.
        parsed.Sort();
        // Seven distinct days means no working day is left, so that is refused; duplicates were
        // already caught above, so the count only goes this high with all seven days.
        if (parsed.Count > 6)
        {
            parsed.Clear();
            return false;
        }
        return true;
    }

    /// <summary>Writes weekdays in the form <see cref="TryParseWeekdays"/> reads: distinct, ordered, comma-separated.</summary>
    public static string FormatWeekdays(IEnumerable<DayOfWeek> days)
    {
        ArgumentNullException.ThrowIfNull(days);
        // Distinct and Order make the output stable and round-trip through TryParseWeekdays, e.g.
        // Saturday, Sunday, Saturday becomes "0,6".
        return string.Join(',', days.Distinct().Order().Select(day => ((int)day).ToString(CultureInfo.InvariantCulture)));
    }
}
