using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>Register grid input: a calendar month.</summary>
[EditionFeature(Feature.Attendance)]
public readonly record struct AttendanceRegisterRequest(int Year, int Month);

/// <summary>One staff member's row in the register — one cell per day of the month.</summary>
[EditionFeature(Feature.Attendance)]
public sealed record AttendancePersonRow(
    Guid StaffUid,
    string Name,
    string JobTitle,
    IReadOnlyList<AttendanceCell> Cells,
    AttendanceTotals Totals);
