using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>The pay rules of one Store.</summary>
/// <param name="WeeklyHolidays">Which days of a week are unpaid.</param>
/// <param name="Split">How a day's minutes split across the payslip's two halves.</param>
/// <param name="StandardDayMinutes">What a whole standard day is worth.</param>
/// <param name="HalfDayMinutes">What a half day is worth.</param>
/// <param name="HolidayWork">What worked on a holiday is paid as.</param>
[EditionFeature(Feature.StaffAttendance)]
public sealed record PayRuleValues(
    IReadOnlyList<DayOfWeek> WeeklyHolidays,
    MonthSplitMode Split,
    int StandardDayMinutes,
    int HalfDayMinutes,
    HolidayWorkPay HolidayWork);

/// <summary>One pay-holiday row exactly as it sits in the store — a removed holiday included.</summary>
/// <param name="Uid">The pay holiday's identity.</param>
/// <param name="Name">The holiday's name.</param>
/// <param name="FirstDay">First day, inclusive.</param>
/// <param name="LastDay">Last day, inclusive — equal to <paramref name="FirstDay"/> for one day.</param>
/// <param name="AddedByUid">Which login added it.</param>
/// <param name="AddedAt">When.</param>
/// <param name="RemovedAt">Non-null when it was taken off.</param>
[EditionFeature(Feature.StaffAttendance)]
public sealed record PayHolidayRecord(
    Guid Uid,
    string Name,
    DateOnly FirstDay,
    DateOnly LastDay,
    Guid AddedByUid,
    DateTimeOffset AddedAt,
    DateTimeOffset? RemovedAt)
{
    /// <summary>Whether the holiday still counts.</summary>
    public bool Stands => RemovedAt is null;

    /// <summary>Whether <paramref name="day"/> is inside its range — removal is not considered.</summary>
    public bool Covers(DateOnly day) => day >= FirstDay && day <= LastDay;
}
