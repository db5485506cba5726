using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>Replaces a staff member's pay profile with the named one: the weekly off
/// days, the standard minutes, the shift start, the overtime terms and whether week-offs
/// and holidays are paid.</summary>
[EditionFeature(Feature.Billing)]
public sealed record SetPayProfile(
    Guid StaffUid,
    IReadOnlyList<DayOfWeek> WeeklyOffDays,
    int? StandardMinutes,
    TimeOnly? ShiftStart,
    decimal? OvertimeMultiplier,
    Money? OvertimeAmountPerHour,
    bool? PaysWeekOffsAndHolidays,
    Guid RequestUid = default);
