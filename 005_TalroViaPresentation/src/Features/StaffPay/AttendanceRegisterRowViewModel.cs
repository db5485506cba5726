using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One day in the Staff → Attendance register: the letter the shop marked, the
/// short explanation under it, and two warnings — “he left without signing out”
/// and “this was changed after it was paid”.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class AttendanceRegisterCellViewModel : AttendanceRowBase
{
    private bool selected;

    public AttendanceRegisterCellViewModel(
        Guid staffUid, string personName, DateOnly day,
        DayMarkKind? kind, string letter, string label,
        bool hasNoExit, bool isChangedAfterPaid, bool isPaid, bool isToday)
    {
        StaffUid = staffUid;
        PersonName = personName;
        Day = day;
        // A null kind means the day was never registered; Kind falls back to NotMarkedCounts so it
        // always holds a value, and IsBlank records that the fallback was used.
        Kind = kind ?? DayMarkKind.NotMarkedCounts;
        // Checks the original argument, not Kind, since Kind can never be null after the fallback
        // above.
        IsBlank = !kind.HasValue;
        Letter = letter;
        Label = label;
        HasNoExit = hasNoExit;
        IsChangedAfterPaid = isChangedAfterPaid;
        IsPaid = isPaid;
        IsToday = isToday;
    }

    public Guid StaffUid { get; }
    public string PersonName { get; }
    public DateOnly Day { get; }
    public DayMarkKind Kind { get; }

    /// <summary>True when nobody has registered this person on this day.</summary>
    public bool IsBlank { get; }

    /// <summary>
    /// ShowsMark and CanOpen both follow IsBlank, so an unregistered day shows no letter and cannot
    /// be opened.
    /// </summary>
    public bool ShowsMark => !IsBlank;

    /// <summary>Any day the shop has marked can be opened.</summary>
    public bool CanOpen => !IsBlank;

    public string Letter { get; }
    public string Label { get; }

    /// <summary>"Left without signing out".</summary>
    public bool HasNoExit { get; }

    /// <summary>"Changed after it was paid".</summary>
    public bool IsChangedAfterPaid { get; }

    /// <summary>The day belongs to a pay run the shop has marked paid.</summary>
    public bool IsPaid { get; }

    public bool IsToday { get; }

    public bool IsSelected
    {
        get => selected;
        // Raises the change on every set, even when the value is unchanged, so bound views refresh
        // each time.
        set { selected = value; Raise(nameof(IsSelected)); }
    }
}

/// <summary>
/// One row of staff in the Attendance register: a name/job-title pair with one
/// cell per day and the row's totals. A total flagged as none shows the given
/// dot rather than its text.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class AttendanceRegisterRowViewModel
{
    public AttendanceRegisterRowViewModel(
        Guid staffUid, string name, string jobTitle,
        IReadOnlyList<AttendanceRegisterCellViewModel> cells,
        (string Text, bool IsNone) present, (string Text, bool IsNone) absent,
        (string Text, bool IsNone) leave, (string Text, bool IsNone) unmarked,
        (string Text, bool IsNone) hours, string dot)
    {
        StaffUid = staffUid;
        Name = name;
        JobTitle = jobTitle;
        Cells = cells;

        // A total flagged as none shows the dot in place of its text, e.g. zero leave gives the
        // dot rather than its text; the IsNone flag is kept beside it for styling.
        PresentText = present.IsNone ? dot : present.Text;
        PresentIsNone = present.IsNone;
        AbsentText = absent.IsNone ? dot : absent.Text;
        AbsentIsNone = absent.IsNone;
        LeaveText = leave.IsNone ? dot : leave.Text;
        LeaveIsNone = leave.IsNone;
        UnmarkedText = unmarked.IsNone ? dot : unmarked.Text;
        UnmarkedIsNone = unmarked.IsNone;
        HoursText = hours.IsNone ? dot : hours.Text;
        HoursIsNone = hours.IsNone;
    }

    public Guid StaffUid { get; }
    public string Name { get; }
    public string JobTitle { get; }
    public IReadOnlyList<AttendanceRegisterCellViewModel> Cells { get; }

    public string PresentText { get; }
    public bool PresentIsNone { get; }
    public string AbsentText { get; }
    public bool AbsentIsNone { get; }
    public string LeaveText { get; }
    public bool LeaveIsNone { get; }
    public string UnmarkedText { get; }
    public bool UnmarkedIsNone { get; }
    public string HoursText { get; }
    public bool HoursIsNone { get; }
}
