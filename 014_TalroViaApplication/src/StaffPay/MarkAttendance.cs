using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// A request to record one day's attendance for one staff member.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record MarkAttendance(
    Guid StaffUid,
    DateOnly Day,
    DayStatus Status,
    string Note = "",
    Guid RequestUid = default);
