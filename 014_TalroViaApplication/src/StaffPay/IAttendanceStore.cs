using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>Stores attendance marks and punches</summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IAttendanceStore
{
    /// <summary>
    /// The latest mark in each place's own local day range, per day, for one staff member or every one.
    /// </summary>
    IReadOnlyList<AttendanceMarkRecord> LatestMarks(Guid? staffUid, DateOnly from, DateOnly last);

    /// <summary>
    /// The latest entry and exit in each place's own local day range, per day, for one staff member or every one.
    /// </summary>
    IReadOnlyList<AttendancePunchRecord> LatestPunches(Guid? staffUid, DateOnly from, DateOnly last);

    /// <summary>Every mark one person has had for a day, oldest first, with who wrote each and when</summary>
    IReadOnlyList<AttendanceMarkRecord> MarkHistory(Guid staffUid, DateOnly day);

    /// <summary>Every punch one person has had for a day, oldest first</summary>
    IReadOnlyList<AttendancePunchRecord> PunchHistory(Guid staffUid, DateOnly day);

    /// <summary>Records a mark, unless the latest one in its place's own day already says the same thing</summary>
    MarkWriteResult AppendMark(MarkWrite write);

    /// <summary>Records several marks, and only writes the ones whose place's own day has nothing in it yet</summary>
    MarkManyResult AppendMarksWhereUnmarked(IReadOnlyList<MarkWrite> writes);

    /// <summary>Records the punches an editing screen ended up with for one person and one day, applying nothing that is already there</summary>
    PunchesWriteResult AppendPunches(PunchesWrite write);
}
