/*
 * Keeps one staff member's attendance row for today: a face record supplied from outside decides
 * what is shown and enabled, while the status choice and entered come and leave times are held
 * locally. User edits to the status or to a come or leave time value go straight to constructor
 * callbacks, and Clock does the same for clocking in and out. Show replaces the whole state under
 * an applying flag, so values it sets never trigger those callbacks, then clears any entered
 * times. Reword swaps only the wording, and SetBusy blocks marking while work is in progress.
 */
using System.Collections.Immutable;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Display snapshot handed to Show; its empty strings and false flags decide which of the row's Has
/// and Shows properties are true.
/// </summary>
[EditionFeature(Feature.SalesAttendance)]
public sealed record AttendanceTodayFace(
    string Sub,
    DayStatusChoice? Status,
    bool CanMark,
    string InText,
    string LateText,
    bool CanClockIn,
    string OutText,
    bool CanClockOut,
    string Note);

/// <summary>
/// One label per status, turned into four options in the fixed order Present, HalfDay, Absent,
/// Leave.
/// </summary>
[EditionFeature(Feature.SalesAttendance)]
public sealed record DayStatusLabels(
    string Present,
    string HalfDay,
    string Absent,
    string Leave);

/// <summary>
/// Wording bundle accepted by both Show and Reword.
/// </summary>
[EditionFeature(Feature.SalesAttendance)]
public sealed record AttendanceTodayRowWords(
    DayStatusLabels Labels,
    string StatusName,
    string CameInNow,
    string LeftNow,
    string CameAt,
    string LeftAt);

[EditionFeature(Feature.SalesAttendance)]
public sealed class AttendanceTodayRowViewModel : AttendanceRowBase
{
    /// <summary>
    /// Receives the new status when a value is set on SelectedStatus outside Show.
    /// </summary>
    private readonly Action<AttendanceTodayRowViewModel, DayStatusChoice> chosen;
    /// <summary>
    /// Receives true from Clock for coming in and false for leaving.
    /// </summary>
    private readonly Action<AttendanceTodayRowViewModel, bool> clocked;
    /// <summary>
    /// Receives true with a come time or false with a leave time when a value property is set
    /// outside Show.
    /// </summary>
    private readonly Action<AttendanceTodayRowViewModel, bool, TimeOnly> clockedAt;
    /// <summary>
    /// Starting face with no status and no times, and with marking and clocking disabled until the
    /// first Show.
    /// </summary>
    private AttendanceTodayFace face = new(
        string.Empty, null, false, string.Empty, string.Empty,
        false, string.Empty, false, string.Empty);
    private DayStatusChoice? selected;
    private DayStatusOption[] statusOptions;
    /// <summary>
    /// True only while Show runs; the setters check it so they store values without invoking
    /// callbacks.
    /// </summary>
    private bool applying;
    /// <summary>
    /// Set through SetBusy; while true, CanMark is false whatever the face allows.
    /// </summary>
    private bool busy;
    private string typedCameAt = string.Empty;
    private TimeOnly? cameAtValue;
    private string typedLeftAt = string.Empty;
    private TimeOnly? leftAtValue;

    public AttendanceTodayRowViewModel(
        Guid staffUid, string name, DayStatusLabels labels,
        string statusName, string cameInNow, string leftNow,
        Action<AttendanceTodayRowViewModel, DayStatusChoice> chosen,
        Action<AttendanceTodayRowViewModel, bool> clocked,
        string cameAt, string leftAt, TimeRule rule,
        Action<AttendanceTodayRowViewModel, bool, TimeOnly> clockedAt)
    {
        StaffUid = staffUid;
        Name = name;
        Labels = labels;
        StatusName = statusName;
        statusOptions = OptionsOf(labels);
        CameInNowText = cameInNow;
        LeftNowText = leftNow;
        CameAtText = cameAt;
        LeftAtText = leftAt;
        Rule = rule;
        this.chosen = chosen;
        this.clocked = clocked;
        this.clockedAt = clockedAt;
    }

    public Guid StaffUid { get; }
    public string Name { get; }
    public DayStatusLabels Labels { get; private set; }
    public string StatusName { get; private set; }
    public string CameInNowText { get; private set; }
    public string LeftNowText { get; private set; }
    public string CameAtText { get; private set; }
    public string LeftAtText { get; private set; }
    public TimeRule Rule { get; }

    public string CameAtTyped
    {
        get => typedCameAt;
        // Null becomes an empty string; typed text never reaches a callback, only CameAtValue
        // does.
        set { typedCameAt = value ?? string.Empty; Raise(nameof(CameAtTyped)); }
    }

    public TimeOnly? CameAtValue
    {
        get => cameAtValue;
        set
        {
            // Setting the same time again, including null over null, neither raises nor calls
            // back.
            if (cameAtValue == value) return;
            cameAtValue = value;
            Raise(nameof(CameAtValue));
            // A null time is stored but not reported; only a real time set outside Show reaches
            // the callback, with true for coming in.
            if (!applying && value is { } time) clockedAt(this, true, time);
        }
    }

    public string LeftAtTyped
    {
        get => typedLeftAt;
        set { typedLeftAt = value ?? string.Empty; Raise(nameof(LeftAtTyped)); }
    }

    public TimeOnly? LeftAtValue
    {
        get => leftAtValue;
        set
        {
            if (leftAtValue == value) return;
            leftAtValue = value;
            Raise(nameof(LeftAtValue));
            // Mirrors CameAtValue but reports false for leaving.
            if (!applying && value is { } time) clockedAt(this, false, time);
        }
    }

    public string Sub => face.Sub;

    public IReadOnlyList<DayStatusOption> StatusOptions => statusOptions;

    public DayStatusOption? SelectedOption
    {
        // Maps the held status to its option; null when nothing is selected or no option matches.
        get => selected is { } status
            ? statusOptions.FirstOrDefault(option => option.Status == status)
            : null;
        // Null is ignored, so the selection cannot be cleared through this property.
        set { if (value is not null) SelectedStatus = value.Status; }
    }

    private static DayStatusOption[] OptionsOf(DayStatusLabels labels) =>
        [new DayStatusOption(DayStatusChoice.Present, labels.Present),
        new DayStatusOption(DayStatusChoice.HalfDay, labels.HalfDay),
        new DayStatusOption(DayStatusChoice.Absent, labels.Absent),
        new DayStatusOption(DayStatusChoice.Leave, labels.Leave)];

    private void ReplaceOptions(DayStatusLabels labels)
    {
        var replacement = OptionsOf(labels);
        // The old array is kept when the new options are equal element by element, so
        // StatusOptions keeps returning the same instance when the labels did not change.
        if (!replacement.SequenceEqual(statusOptions)) statusOptions = replacement;
    }

    public DayStatusChoice? SelectedStatus
    {
        get => selected;
        set
        {
            // Outside Show, null is rejected, so the status can be changed but not cleared; during
            // Show, null is accepted without a callback.
            if (selected == value || (value is null && !applying)) return;
            selected = value;
            Raise(nameof(SelectedStatus));
            Raise(nameof(SelectedOption));
            // The callback runs only after both SelectedStatus and SelectedOption have been
            // raised.
            if (!applying && value is { } chosenValue) chosen(this, chosenValue);
        }
    }

    public bool CanMark => face.CanMark && !busy;
    public bool IsIdle => !busy;

    public string InText => face.InText;
    public bool HasIn => face.InText.Length > 0;
    public string LateText => face.LateText;
    public bool HasLate => face.LateText.Length > 0;
    public bool ShowsCameInNow => face.CanClockIn;
    /// <summary>
    /// A dash is shown when there is neither a time nor a clock-in action, for example InText empty
    /// and CanClockIn false.
    /// </summary>
    public bool ShowsInDash => !HasIn && !face.CanClockIn;
    public string OutText => face.OutText;
    public bool HasOut => face.OutText.Length > 0;
    public bool ShowsLeftNow => face.CanClockOut;
    public bool ShowsOutDash => !HasOut && !face.CanClockOut;
    public string Note => face.Note;
    public bool HasNote => face.Note.Length > 0;
    public string NoteText { get; private set; } = string.Empty;

    public void Show(AttendanceTodayFace next, string note, AttendanceTodayRowWords words)
    {
        // Set before any state changes and cleared in finally, so an exception cannot leave the
        // setters silenced.
        applying = true;
        try
        {
            face = next;
            NoteText = note;
            Labels = words.Labels;
            ReplaceOptions(words.Labels);
            StatusName = words.StatusName;
            CameInNowText = words.CameInNow;
            LeftNowText = words.LeftNow;
            CameAtText = words.CameAt;
            LeftAtText = words.LeftAt;
            // Fields are written directly instead of through setters, so no callbacks fire and
            // times entered against the previous face are discarded.
            selected = next.Status;
            typedCameAt = string.Empty;
            typedLeftAt = string.Empty;
            cameAtValue = null;
            leftAtValue = null;
            RaiseEverything();
        }
        finally { applying = false; }
    }

    public void Reword(AttendanceTodayRowWords words)
    {
        // Unlike Show, this keeps the face, the selection and the entered times; applying stays
        // false.
        Labels = words.Labels;
        ReplaceOptions(words.Labels);
        StatusName = words.StatusName;
        CameInNowText = words.CameInNow;
        LeftNowText = words.LeftNow;
        CameAtText = words.CameAt;
        LeftAtText = words.LeftAt;
        RaiseEverything();
    }

    public void SetBusy(bool isBusy)
    {
        // CanMark and IsIdle both depend on busy, so both are raised.
        busy = isBusy;
        Raise(nameof(CanMark));
        Raise(nameof(IsIdle));
    }

    /// <summary>
    /// No local state changes here; the row only forwards the request.
    /// </summary>
    public void Clock(bool cameIn) => clocked(this, cameIn);
}
