using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Register for one date range: the listed people and holidays between From and To, with Today
/// supplied so callers need not read the clock.
/// </summary>
[EditionFeature(Feature.StaffPayManage)]
public sealed record AttendanceRegister(
    DateOnly From,
    DateOnly To,
    DateOnly Today,
    IReadOnlyList<AttendancePersonRow> People,
    IReadOnlyList<AttendanceHoliday> Holidays);

/// <summary>
/// Key for asking about one person's single day.
/// </summary>
[EditionFeature(Feature.StaffPayManage)]
public readonly record struct AttendanceDayRequest(Guid StaffUid, DateOnly Day);
