namespace TalroVia.Core.Time;

/// <summary>
/// The shop's business day: which day an instant belongs to, and which instants a day spans. A
/// business day begins at the day boundary on the business clock, not at midnight, so with a
/// 06:00 boundary a sale rung up at 02:00 still belongs to the day before.
/// </summary>
public sealed class BusinessDayCalendar
{
    private readonly TimeOnly dayBoundary;

    private BusinessDayCalendar(BusinessTimeZone timeZone, TimeOnly dayBoundary)
    {
        TimeZone = timeZone;
        this.dayBoundary = dayBoundary;
    }

    /// <summary>The zone the business clock reads in.</summary>
    public BusinessTimeZone TimeZone { get; }

    /// <summary>A calendar whose days change at <paramref name="dayBoundary"/> on the clock of <paramref name="timeZone"/>.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="timeZone"/> is <see langword="null"/>.</exception>
    public static BusinessDayCalendar Create(BusinessTimeZone timeZone, TimeOnly dayBoundary)
    {
        ArgumentNullException.ThrowIfNull(timeZone);
        return new BusinessDayCalendar(timeZone, dayBoundary);
    }

    /// <summary>The business day <paramref name="instant"/> falls on: its business-clock date, counted from the day boundary.</summary>
    public DateOnly DayOf(DateTimeOffset instant)
    {
        // Moving the reading back by the boundary makes the boundary read as midnight, so the
        // date of the moved reading is the business day.
        var local = TimeZone.ToBusinessLocal(instant).DateTime;
        return DateOnly.FromDateTime(local - dayBoundary.ToTimeSpan());
    }

    /// <summary>The instants one business day spans: from its boundary to the next day's, the end exclusive.</summary>
    public BusinessDayRange Bounds(DateOnly day) => Bounds(day, day);

    /// <summary>
    /// The instants from the start of <paramref name="first"/> to the end of <paramref name="last"/>,
    /// both business days included; the end is exclusive, so the whole of the last day is inside.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="last"/> is before <paramref name="first"/>.</exception>
    public BusinessDayRange Bounds(DateOnly first, DateOnly last)
    {
        if (last < first)
        {
            throw new ArgumentOutOfRangeException(nameof(last), last, "A range of business days ends on or after the day it starts.");
        }

        return new BusinessDayRange(first, last, StartOf(first), StartOf(last.AddDays(1)));
    }

    private DateTimeOffset StartOf(DateOnly day) => TimeZone.ToInstant(day.ToDateTime(dayBoundary)).Utc;
}
