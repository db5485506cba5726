/*
 * Immutable record bundling one staff member's day: attendance cell, note, slot pairs, change
 * history and payslip reference.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

[EditionFeature(Feature.StaffPayManage)]
public sealed record AttendanceDayDetail(
    Guid StaffUid,
    string Name,
    AttendanceCell Cell,
    string Note,
    IReadOnlyList<AttendancePairView> Pairs,
    IReadOnlyList<AttendanceChange> History,
    PayslipReference OnPayslip,
    bool HasEndedForEditing);
