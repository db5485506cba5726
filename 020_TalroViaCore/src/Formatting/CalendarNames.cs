using System.Globalization;
using System.Collections.Immutable;

namespace TalroVia.Core.Formatting;

/// <summary>
/// Month and weekday names a <see cref="FormatProfile"/>'s date pattern renders with.
/// <para>
/// It carries its own <see cref="DateTimeFormatInfo"/> rather than naming a culture, so that a
/// profile behaves identically on every machine the engine runs on instead of deferring to the
/// host's month names.
/// </para>
/// </summary>
public sealed class CalendarNames
{
    /// <summary>The number of month names a table must hold.</summary>
    private const int MonthsInYear = 12;

    /// <summary>The number of day names a table must hold, matching <see cref="DayOfWeek"/>.</summary>
    private const int DaysInWeek = 7;

    /// <summary>The length of the month-name arrays a <see cref="DateTimeFormatInfo"/> expects:
    /// twelve names plus an empty thirteenth.</summary>
    private const int MonthNameSlots = 13;

    private const string MonthCountMessage
        = "must contain exactly twelve entries, January to December.";

    private const string DayCountMessage
        = "must contain exactly seven entries, Sunday first, matching System.DayOfWeek.";

    private const string BlankEntryMessage
        = "must not contain a blank entry: a blank name renders an empty date, which is worse than a wrong one.";

    /// <summary>
    /// Names are given whole, not derived.
    /// </summary>
    public CalendarNames(
        IReadOnlyList<string> months,
        IReadOnlyList<string> shortMonths,
        IReadOnlyList<string> days,
        IReadOnlyList<string> shortDays)
    {
        // Each list is copied so later changes to the caller's lists cannot alter this table.
        Months = Copy(months, nameof(months), MonthsInYear, MonthCountMessage);
        ShortMonths = Copy(shortMonths, nameof(shortMonths), MonthsInYear, MonthCountMessage);
        Days = Copy(days, nameof(days), DaysInWeek, DayCountMessage);
        ShortDays = Copy(shortDays, nameof(shortDays), DaysInWeek, DayCountMessage);

        FormatInfo = Build(Months, ShortMonths, Days, ShortDays);
    }

    public IReadOnlyList<string> Months { get; }

    public IReadOnlyList<string> ShortMonths { get; }

    public IReadOnlyList<string> Days { get; }

    public IReadOnlyList<string> ShortDays { get; }

    /// <summary>
    /// The read-only <see cref="DateTimeFormatInfo"/> a date pattern is rendered with: the invariant
    /// culture's format with this table's month and day names.
    /// </summary>
    public DateTimeFormatInfo FormatInfo { get; }

    /// <summary>The English month and day names.</summary>
    public static CalendarNames English { get; } = new(
        months: ["January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December"],
        shortMonths: ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"],
        days: ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"],
        shortDays: ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"]);

    /// <summary>
    /// Copies a name list, requiring exactly <paramref name="expectedCount"/> non-blank entries.
    /// Errors name <paramref name="parameterName"/>, the caller's constructor parameter.</summary>
    private static string[] Copy(
        IReadOnlyList<string> values, string parameterName, int expectedCount, string countMessage)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);

        if (values.Count != expectedCount)
        {
            // The message names the constructor's parameter, not this helper's.
            throw new ArgumentException($"'{parameterName}' {countMessage}", parameterName);
        }

        var array = new string[expectedCount];
        for (var i = 0; i < expectedCount; i++)
        {
            var value = values[i];
            // Whitespace-only names are refused as well as empty ones.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"'{parameterName}' {BlankEntryMessage}", parameterName);
            }

            array[i] = value;
        }

        return array;
    }

    /// <summary>
    /// Builds the format info from a clone of the invariant culture's, replacing its month names
    /// (including the genitive forms) and day names.</summary>
    private static DateTimeFormatInfo Build(
        IReadOnlyList<string> months,
        IReadOnlyList<string> shortMonths,
        IReadOnlyList<string> days,
        IReadOnlyList<string> shortDays)
    {
        // Cloned because the invariant culture's format info is read-only and shared.
        var info = (DateTimeFormatInfo)CultureInfo.InvariantCulture.DateTimeFormat.Clone();

        info.MonthNames = WithEmptyThirteenth(months);
        info.AbbreviatedMonthNames = WithEmptyThirteenth(shortMonths);
        // Genitive forms are the same as the basic forms.
        info.MonthGenitiveNames = WithEmptyThirteenth(months);
        info.AbbreviatedMonthGenitiveNames = WithEmptyThirteenth(shortMonths);
        // Days stay seven long, indexed by DayOfWeek with Sunday at 0.
        info.DayNames = days.ToArray();
        info.AbbreviatedDayNames = shortDays.ToArray();

        // Read-only because nothing here should be capable of mutating a format info shared by
        // every renderer handed this profile.
        return DateTimeFormatInfo.ReadOnly(info);
    }

    /// <summary>Month-name arrays on a <see cref="DateTimeFormatInfo"/> are thirteen strings long:
    /// January to December and an empty thirteenth slot.</summary>
    private static string[] WithEmptyThirteenth(IReadOnlyList<string> months)
    {
        var result = new string[MonthNameSlots];
        for (var i = 0; i < MonthsInYear; i++)
        {
            result[i] = months[i];
        }

        // The thirteenth slot stays empty for calendars with no thirteenth month; the setter
        // rejects a twelve-entry array.
        result[MonthsInYear] = string.Empty;
        return result;
    }
}
