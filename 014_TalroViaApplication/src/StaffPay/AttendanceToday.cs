using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>One holiday, from its first to its last day.</summary>
[EditionFeature(Feature.Attendance)]
public sealed record AttendanceHoliday(Guid Uid, string Name, DateOnly FirstDay, DateOnly LastDay);

/// <summary>Today-tab input: the local day, or null = today in the outlet timezone.</summary>
[EditionFeature(Feature.Attendance)]
public readonly record struct AttendanceTodayRequest(DateOnly? Day = null);

/// <summary>
/// One staff member on the day's board. Attendance is keyed by staff account.
/// </summary>
[EditionFeature(Feature.Attendance)]
public sealed record AttendanceTodayRow(
    Guid StaffUid,
    string Name,
    string JobTitle,
    AttendanceCell Day,
    TimeOnly? ShiftStart,
    int? LateMinutes,
    bool IsIn,
    bool IsSelf,
    string MarkedByName = "");

/// <summary>A day's board with its totals.</summary>
[EditionFeature(Feature.Attendance)]
public sealed record AttendanceToday(
    DateOnly Day,
    IReadOnlyList<AttendanceTodayRow> Rows,
    AttendanceTotals Totals,
    int UnmarkedCount,
    int HoursPaidNotInCount = 0);
