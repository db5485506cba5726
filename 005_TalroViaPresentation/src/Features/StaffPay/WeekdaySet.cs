namespace TalroVia.Presentation.Features.StaffPay;

using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

/// <summary>
/// The days of a week as the day pickers hold them: Monday first, one <see cref="Weekdays"/>
/// flag each, and the stored lists of <see cref="DayOfWeek"/> they stand for.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public static class WeekdaySet
{
    /// <summary>The seven days in the pickers' order, Monday to Sunday.</summary>
    public static IReadOnlyList<DayOfWeek> Order { get; } =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    /// <summary>The flags for a stored list of days; a day listed twice counts once.</summary>
    public static Weekdays From(IEnumerable<DayOfWeek> days)
    {
        ArgumentNullException.ThrowIfNull(days);
        return days.Aggregate(Weekdays.None, (set, day) => set | Flag(day));
    }

    /// <summary>The days a set of flags holds, in the pickers' order.</summary>
    public static IReadOnlyList<DayOfWeek> Days(Weekdays set) => [.. Order.Where(day => (set & Flag(day)) != 0)];

    // Monday is the lowest flag and Sunday the highest, so DayOfWeek (Sunday = 0) is turned a day.
    private static Weekdays Flag(DayOfWeek day) => (Weekdays)(1 << (((int)day + 6) % 7));
}
