/*
 * Turns a month number or a DayOfWeek into the resource key for that calendar word, full or
 * abbreviated. Each of the four lookups checks its argument's range, then indexes one of four
 * private arrays built from the public per-month and per-day fields, so callers can use either the
 * lookups or the fields directly. Months are indexed by number minus one, and days by the enum's
 * integer value. The arrays must stay below the fields they list, because static initialisers run
 * in text order and an array placed above would capture fields still holding their default values.
 */
using System;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The calendar's fixed words — month and weekday names, full and abbreviated — run through
/// the language catalogues like any other display string.
/// </summary>
public static class CalendarStringKeys
{
    /// The full month name for 1..12.
    public static ResourceKey Month(int month)
    {
        // Both bounds are checked before indexing, so Month(0) or Month(13) throws
        // ArgumentOutOfRangeException rather than an index error. Month(1) reads MonthKeys[0],
        // which is Month1.
        ArgumentOutOfRangeException.ThrowIfLessThan(month, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(month, 12);
        return MonthKeys[month - 1];
    }

    /// The abbreviated month name for 1..12 — its own keys, because a short month is not
    /// simply the first three letters of every language's full name.
    public static ResourceKey MonthShort(int month)
    {
        // Same 1..12 rule as Month; MonthShort(12) reads MonthShortKeys[11], which is
        // Month12Short.
        ArgumentOutOfRangeException.ThrowIfLessThan(month, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(month, 12);
        return MonthShortKeys[month - 1];
    }

    /// The full weekday name for the given day.
    public static ResourceKey Day(DayOfWeek day)
    {
        // A cast can put any int into a DayOfWeek, so (DayOfWeek)7 would otherwise reach the
        // array; the two checks keep the value in 0..6 and throw ArgumentOutOfRangeException
        // outside it.
        ArgumentOutOfRangeException.ThrowIfLessThan((int)day, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan((int)day, 6);
        // DayOfWeek.Saturday is 6 and reads DayKeys[6], which is Day6.
        return DayKeys[(int)day];
    }

    /// The abbreviated weekday name for the given day.
    public static ResourceKey DayShort(DayOfWeek day)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan((int)day, 0);
        ArgumentOutOfRangeException.ThrowIfGreaterThan((int)day, 6);
        // Same 0..6 rule as Day; DayShort(DayOfWeek.Sunday) reads DayShortKeys[0], which is
        // Day0Short.
        return DayShortKeys[(int)day];
    }

    /// <summary>
    /// The key text carries the month number 1..12, the same number Month takes, not the zero-based
    /// array slot.
    /// </summary>
    public static readonly ResourceKey Month1 = ResourceKey.For("calendar.month.1");
    public static readonly ResourceKey Month2 = ResourceKey.For("calendar.month.2");
    public static readonly ResourceKey Month3 = ResourceKey.For("calendar.month.3");
    public static readonly ResourceKey Month4 = ResourceKey.For("calendar.month.4");
    public static readonly ResourceKey Month5 = ResourceKey.For("calendar.month.5");
    public static readonly ResourceKey Month6 = ResourceKey.For("calendar.month.6");
    public static readonly ResourceKey Month7 = ResourceKey.For("calendar.month.7");
    public static readonly ResourceKey Month8 = ResourceKey.For("calendar.month.8");
    public static readonly ResourceKey Month9 = ResourceKey.For("calendar.month.9");
    public static readonly ResourceKey Month10 = ResourceKey.For("calendar.month.10");
    public static readonly ResourceKey Month11 = ResourceKey.For("calendar.month.11");
    public static readonly ResourceKey Month12 = ResourceKey.For("calendar.month.12");

    /// <summary>
    /// Abbreviated keys put short before the number, so calendar.month.short.3 sits beside
    /// calendar.month.3 rather than replacing it.
    /// </summary>
    public static readonly ResourceKey Month1Short = ResourceKey.For("calendar.month.short.1");
    public static readonly ResourceKey Month2Short = ResourceKey.For("calendar.month.short.2");
    public static readonly ResourceKey Month3Short = ResourceKey.For("calendar.month.short.3");
    public static readonly ResourceKey Month4Short = ResourceKey.For("calendar.month.short.4");
    public static readonly ResourceKey Month5Short = ResourceKey.For("calendar.month.short.5");
    public static readonly ResourceKey Month6Short = ResourceKey.For("calendar.month.short.6");
    public static readonly ResourceKey Month7Short = ResourceKey.For("calendar.month.short.7");
    public static readonly ResourceKey Month8Short = ResourceKey.For("calendar.month.short.8");
    public static readonly ResourceKey Month9Short = ResourceKey.For("calendar.month.short.9");
    public static readonly ResourceKey Month10Short = ResourceKey.For("calendar.month.short.10");
    public static readonly ResourceKey Month11Short = ResourceKey.For("calendar.month.short.11");
    public static readonly ResourceKey Month12Short = ResourceKey.For("calendar.month.short.12");

    // .NET's DayOfWeek is Sunday..Saturday with Sunday = 0, so the index is the day itself.
    public static readonly ResourceKey Day0 = ResourceKey.For("calendar.day.0");
    public static readonly ResourceKey Day1 = ResourceKey.For("calendar.day.1");
    public static readonly ResourceKey Day2 = ResourceKey.For("calendar.day.2");
    public static readonly ResourceKey Day3 = ResourceKey.For("calendar.day.3");
    public static readonly ResourceKey Day4 = ResourceKey.For("calendar.day.4");
    public static readonly ResourceKey Day5 = ResourceKey.For("calendar.day.5");
    public static readonly ResourceKey Day6 = ResourceKey.For("calendar.day.6");

    /// <summary>
    /// Abbreviated day keys follow the same Sunday = 0 numbering as the full ones.
    /// </summary>
    public static readonly ResourceKey Day0Short = ResourceKey.For("calendar.day.short.0");
    public static readonly ResourceKey Day1Short = ResourceKey.For("calendar.day.short.1");
    public static readonly ResourceKey Day2Short = ResourceKey.For("calendar.day.short.2");
    public static readonly ResourceKey Day3Short = ResourceKey.For("calendar.day.short.3");
    public static readonly ResourceKey Day4Short = ResourceKey.For("calendar.day.short.4");
    public static readonly ResourceKey Day5Short = ResourceKey.For("calendar.day.short.5");
    public static readonly ResourceKey Day6Short = ResourceKey.For("calendar.day.short.6");

    /// <summary>
    /// Array position is month minus one. Nothing checks that slot i holds the key for month i+1,
    /// so reordering these entries would make Month return the wrong name without any error.
    /// </summary>
    private static readonly ResourceKey[] MonthKeys =
    [
        Month1, Month2, Month3, Month4, Month5, Month6,
        Month7, Month8, Month9, Month10, Month11, Month12,
    ];

    private static readonly ResourceKey[] MonthShortKeys =
    [
        Month1Short, Month2Short, Month3Short, Month4Short, Month5Short, Month6Short,
        Month7Short, Month8Short, Month9Short, Month10Short, Month11Short, Month12Short,
    ];

    /// <summary>
    /// Position equals the DayOfWeek value, so Day0 must stay first; each day array holds exactly
    /// seven entries to match the 0..6 check.
    /// </summary>
    private static readonly ResourceKey[] DayKeys =
    [
        Day0, Day1, Day2, Day3, Day4, Day5, Day6,
    ];

    private static readonly ResourceKey[] DayShortKeys =
    [
        Day0Short, Day1Short, Day2Short, Day3Short, Day4Short, Day5Short, Day6Short,
    ];
}
