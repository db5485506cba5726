using TalroVia.Core.Editions;
namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>The date arithmetic the pay periods and the rate divisors use, on dates alone.</summary>
[EditionFeature(Feature.StaffPay)]
public static class PayCalendar
{
    /// <summary>The days in a stretch that fall on one of the given weekdays.</summary>
    public static int CountWeekdays(IReadOnlyCollection<DayOfWeek> weekdays, DateOnly from, DateOnly to)
    {
        ArgumentNullException.ThrowIfNull(weekdays);

        var count = 0;
        // An end before the start gives zero; both ends count, so a Monday to the next Monday
        // holds two Mondays.
        for (var day = from; day <= to; day = day.AddDays(1))
            if (weekdays.Contains(day.DayOfWeek)) count++;
        return count;
    }

    /// <summary>The first day of the week the given day is in, with a week starting on the given day.</summary>
    public static DateOnly WeekStart(DateOnly day, DayOfWeek weekStartsOn)
    {
        // Adding 7 before the modulo keeps the step back between 0 and 6; a Wednesday with weeks
        // from Monday goes back 2 days.
        var back = ((int)day.DayOfWeek - (int)weekStartsOn + 7) % 7;
        return day.AddDays(-back);
    }

    /// <summary>The first day of the month the given day is in.</summary>
    public static DateOnly MonthStart(DateOnly day) => new(day.Year, day.Month, 1);

    /// <summary>The last day of the month the given day is in.</summary>
    public static DateOnly MonthEnd(DateOnly day) => new(day.Year, day.Month, DateTime.DaysInMonth(day.Year, day.Month));
}
