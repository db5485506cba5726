using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>The kind of a daily attendance value, and what it counts for</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum AttendanceDayKind
{
    /// <summary>Not in service that day - it was never a working day here</summary>
    NotInService = 0,

    /// <summary>In service, with nothing entered</summary>
    NotMarked = 1,

    /// <summary>
    /// NotInService takes 0, so default(AttendanceDayKind) means not in service, not NotMarked.
    /// </summary>
    Present = 2,

    /// <summary>Half a day, counting as much as the schedule says a half day counts</summary>
    HalfDay = 3,

    /// <summary>
    /// The kinds after Absent count as the schedule says, not as whole days.
    /// </summary>
    Absent = 4,

    /// <summary>Leave on pay, counting as much as the schedule says leave counts</summary>
    PaidLeave = 5,

    /// <summary>A scheduled week off, named by its weekday</summary>
    WeekOff = 6,

    /// <summary>
    /// Holiday takes the highest number. A new kind goes after it.
    /// </summary>
    Holiday = 7
}

/// <summary>Whether a day's value was entered by hand or recorded at the site's own device</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum AttendanceSource
{
    /// <summary>Entered by hand</summary>
    ByHand = 1,

    /// <summary>Recorded at the work place's own punch device</summary>
    Device = 2
}

/// <summary>What part of a day's attendance was changed</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum AttendanceChangeKind
{
    /// <summary>
    /// Names which part of a day was changed, so Entry and Exit changes are kept apart from status
    /// changes.
    /// </summary>
    Status = 1,

    Entry = 2,

    Exit = 3
}

/// <summary>Whether a punch is an entry or an exit</summary>
[EditionFeature(Feature.StaffAttendance)]
public enum PunchKind
{
    /// <summary>
    /// Numbered from 1, so default(PunchKind) is 0 and is neither In nor Out.
    /// </summary>
    In = 1,

    Out = 2
}

/// <summary>Stores the pay holidays</summary>
[EditionFeature(Feature.StaffAttendance)]
public interface IPayHolidayStore
{
    /// <summary>
    /// Pass true to include removed holidays in the list.
    /// </summary>
    IReadOnlyList<PayHolidayRecord> List(bool includeRemoved);

    HolidayWriteResult Add(HolidayWrite write);

    /// <summary>
    /// A removal takes a reason and the actor, so it is recorded rather than simply dropped.
    /// </summary>
    HolidayRemoveResult Remove(Guid holidayUid, string reason, Guid actorUid);
}
