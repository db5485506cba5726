using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>The period a pay basis's rate is agreed for.</summary>
[EditionFeature(Feature.StaffPayroll)]
public enum PayBasisKind
{
    /// <summary>
    /// None is zero, so an unset kind names no period.
    /// </summary>
    None = 0,
    Month = 1,
    Week = 2,
    Day = 3,
    Hour = 4,

    /// <summary>
    /// The other names callers use for the same periods; each shares its period's value, so a
    /// stored kind reads back the same whichever name wrote it.
    /// </summary>
    Monthly = Month,
    MonthlyFixedAmount = Month,
    Weekly = Week,
    Daily = Day,
    Hourly = Hour,
    NotPaid = None,
    EarnNothing = None,
}

/// <summary>The kinds of line a pay calculation shows.</summary>
[EditionFeature(Feature.StaffPayroll)]
public enum PayLineKind
{
    /// <summary>
    /// The values are explicit; reordering the members keeps them, but renumbering changes what
    /// stored values mean.
    /// </summary>
    Salary = 1,
    Absence = 2,
    Overtime = 3,
    HolidayWork = 4,
    DaysPresent = 5,
    HalfDays = 6,
    PaidLeave = 7,
    PaidWeekOff = 8,
    PaidHoliday = 9,
    HoursWorked = 10,
    HoursByStatus = 11,
    Correction = 12,
    NotBelowZero = 13,
    Commission = 14,

    /// <summary>The other names callers use for the members above; each shares its member's value.</summary>
    AbsenceDeduction = Absence,
    AbsentDay = Absence,
    DailyRate = DaysPresent,
    HalfDay = HalfDays,
    PartTimeHours = HoursWorked,
    StatusHours = HoursByStatus,
    DayExtra = HolidayWork,
}

/// <summary>A worker's payroll profile: the pay bases, each with its own rate and the day it holds from, the weekly off days, an optional standard day, shift start, overtime multiplier and overtime amount per hour, whether week-offs and holidays are paid, and the days he joined and left.</summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PersonPayProfile(
    IReadOnlyList<PayBasis> Bases,
    IReadOnlyList<DayOfWeek> WeeklyOffDays,
    int? StandardMinutes = null,
    TimeOnly? ShiftStart = null,
    decimal? OvertimeMultiplier = null,
    Money? OvertimeAmountPerHour = null,
    bool PaysWeekOffsAndHolidays = false,
    DateOnly? JoinedOn = null,
    DateOnly? LeftOn = null)
{
    /// <summary>The basis in force from one day — the one whose EffectiveFrom is the latest that is at or before it; null when none has come into force yet (the person was not on payroll then).</summary>
    public PayBasis? BasisOn(DateOnly day)
    {
        // Null stays when every basis starts after the day or the list is empty.
        PayBasis? found = null;
        foreach (var basis in Bases)
        {
            if (basis.EffectiveFrom > day)
                continue;
            // Strictly later only, so of two bases on the same day the earlier in the list wins.
            if (found == null || basis.EffectiveFrom > found.EffectiveFrom)
                found = basis;
        }
        return found;
    }

    /// <summary>Whether the person is on payroll on a day — on or after joining (when known), on or before leaving (when known).</summary>
    public bool IsActiveOn(DateOnly day)
    {
        // An unknown join day puts no lower limit on activity.
        if (JoinedOn is { } joined && day < joined)
            return false;
        // The leaving day itself still counts as active.
        return LeftOn is not { } left || day <= left;
    }

    /// <summary>Whether the day falls on one of the person's weekly off days; none is off when the list is empty.</summary>
    public bool IsWeeklyOff(DateOnly day) => WeeklyOffDays.Contains(day.DayOfWeek);

    /// <summary>The day's standard minutes — the profile's own, or the package's when the profile names none.</summary>
    public int StandardMinutesIn(PayRules rules)
    {
        // Throws before the fallback reads the package's minutes.
        ArgumentNullException.ThrowIfNull(rules);
        return StandardMinutes ?? rules.StandardMinutes;
    }
}
