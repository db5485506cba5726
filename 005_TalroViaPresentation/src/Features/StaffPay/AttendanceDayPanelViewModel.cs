/*
 * Shows and edits one staff member's attendance for a single day: the status, a note and the
 * in/out time rows. LoadAsync reads the day on a worker task, records the actor's permissions,
 * fills the fields through Load and then asks for a pay-effect preview; each later Status change
 * asks for a fresh preview. SaveAsync sends changed times first and a changed status or note
 * second, then reports through the saved and closed callbacks. Two generation counters make late
 * results from superseded or disposed reads be dropped. Most display properties are computed from
 * detail, status and the rows, so NotifyChange and NotifyHours raise change notices for every name
 * that depends on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

[EditionFeature(Feature.Attendance)]
public sealed class AttendanceDayPanelViewModel : LocalisedViewModel, IDisposable
{
    private readonly StaffAttendanceServices services;
    private readonly AttendanceWording wording;
    private readonly Guid staffUid;
    private readonly string name;
    private readonly DateOnly day;
    private readonly int? standardMinutes;
    private readonly Action<string> saved;
    private readonly Action closed;
    /// <summary>
    /// markKey and timesKey are created once per panel. Every MarkAttendance or SetDayTimes command
    /// this panel sends carries the matching key, so a repeated save sends the same key as the
    /// first attempt.
    /// </summary>
    private readonly Guid markKey;
    private readonly Guid timesKey;

    /// <summary>
    /// Stays null until a read succeeds. While it is null, IsPaidDay, IsEditable and the audit and
    /// paid texts all come out false or empty.
    /// </summary>
    private AttendanceDayDetail? detail;

    /// <summary>
    /// The choice mapped from the loaded cell kind. HasStatusChange and the pay-effect request both
    /// compare the current status against it.
    /// </summary>
    private DayStatusChoice? initialStatus;

    private DayStatusChoice? status;

    /// <summary>
    /// These three flags are set in LoadAsync from the acting user. They drive IsLockedForReader,
    /// and canSeePay gates every money sentence.
    /// </summary>
    private bool canEditPast;

    private bool canSeePay;

    private bool isSelf;

    /// <summary>
    /// The latest pay-effect preview. It is null before the first read, after a failed read, or
    /// when the read was not executed.
    /// </summary>
    private DayPayEffect? effect;

    /// <summary>
    /// Set after a refusal as well as after a successful read, so ShowsForm can tell "still
    /// loading" apart from "refused".
    /// </summary>
    private bool hasLoaded;

    /// <summary>
    /// Blocks a second SaveAsync while one is in flight. It also makes IsDirty read false during
    /// the save.
    /// </summary>
    private bool saving;

    private bool disposed;

    /// <summary>
    /// Each load takes a new number from generation, and each effect read from effectGeneration. A
    /// result is applied only while its number is still the latest.
    /// </summary>
    private int generation;

    private int effectGeneration;

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public string EscapeKey { get; private set; } = string.Empty;

    public string SaveKey { get; private set; } = string.Empty;

    public DayStatusLabels Labels { get; private set; } = new(string.Empty, string.Empty, string.Empty, string.Empty);

    public string Title { get; private set; } = string.Empty;

    public string Subtitle { get; private set; } = string.Empty;

    public string DateText { get; private set; } = string.Empty;

    public string PillText { get; private set; } = string.Empty;

    public string SaveText { get; private set; } = string.Empty;

    /// <summary>
    /// These are the loaded baselines. IsDirty and SaveAsync compare the trimmed note and the
    /// strictly read rows against them.
    /// </summary>
    private string initialNote = string.Empty;

    private List<DayPair> initialPairs = new();

    public ObservableCollection<AttendancePairEditor> Pairs { get; private set; } = new();

    public string SourceText { get; private set; } = string.Empty;

    private string ActorName { get; set; } = string.Empty;

    /// <summary>
    /// When Resolve runs here, detail is still null, so Title, Subtitle, PillText and SaveText take
    /// their free-day forms.
    /// </summary>
    public AttendanceDayPanelViewModel(StaffAttendanceServices services, AttendanceWording wording, Guid staffUid,
        string name, DateOnly day, int? standardMinutes, Action<string> saved, Action closed)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(saved);
        ArgumentNullException.ThrowIfNull(closed);
        this.services = services;
        this.wording = wording;
        this.staffUid = staffUid;
        this.name = name;
        this.day = day;
        this.standardMinutes = standardMinutes;
        this.saved = saved;
        this.closed = closed;
        markKey = services.NewKey();
        timesKey = services.NewKey();

        Resolve();
    }

    public Guid StaffUid => staffUid;

    public DateOnly Day => day;

    public string Name => name;

    private string refusal = string.Empty;

    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    public bool ShowsForm => hasLoaded && !IsRefused;

    public bool IsPaidDay => detail?.OnPayslip is not null;

    public bool IsFreeDay => !IsPaidDay;

    /// <summary>
    /// The panel is editable only after a successful load, and only while the day is not locked for
    /// this reader.
    /// </summary>
    public bool IsEditable => detail is not null && !IsLockedForReader;

    /// <summary>
    /// On a day already on a payslip, the status and note can still change but the time rows
    /// cannot.
    /// </summary>
    public bool TimesEditable => IsEditable && !IsPaidDay;

    /// <summary>
    /// At most 16 time rows are allowed.
    /// </summary>
    public bool CanAddBreak => TimesEditable && Pairs.Count < 16;

    /// <summary>
    /// Once a day has ended for editing, it is locked for the staff member themselves even if they
    /// hold the edit-past permission. Anyone else is locked out unless they hold it.
    /// </summary>
    public bool IsLockedForReader => detail is { HasEndedForEditing: true } && (isSelf || !canEditPast);

    public string LockedText => IsLockedForReader
        ? services.Localiser.Text(isSelf ? StaffPayVerdictStringKeys.OwnPastDay : StaffPayVerdictStringKeys.PastNeedsPermission)
        : string.Empty;

    public bool HasLockedText => LockedText.Length > 0;

    /// <summary>
    /// Assigning null is ignored, so a chosen status cannot be cleared back to none through this
    /// property. Each real change raises every dependent notice and starts a new pay-effect read.
    /// </summary>
    public DayStatusChoice? Status
    {
        get => status;
        set
        {
            if (status == value || value is null)
            {
                return;
            }

            status = value;
            Notify(nameof(Status));
            NotifyChange();
            // The read is not awaited. ReadEffectAsync catches its own failures, and when several
            // reads overlap, only the newest one's result is kept.
            _ = ReadEffectAsync();
        }
    }

    private string note = string.Empty;

    public string Note
    {
        get => note;
        set
        {
            // A null note is stored as empty text. IsDirty and SaveAsync compare the trimmed note
            // with the loaded one.
            note = value ?? string.Empty;
            Notify(nameof(Note));
            Notify(nameof(IsDirty));
        }
    }

    public string HoursText
    {
        get
        {
            // The figure comes from the rows as typed, not from the stored day, so it updates
            // while the user edits.
            var worked = WorkedMinutes();

            return worked is { } minutes ? wording.Duration(minutes) : string.Empty;
        }
    }

    public string StandardText => standardMinutes is { } standard
        ? wording.Text(StaffAttendanceStringKeys.HoursStandard, ("standard", wording.Duration(standard)))
        : string.Empty;

    public bool HasStatusChange
    {
        get
        {
            // When the loaded kind maps to no choice, initialStatus is null, and any chosen status
            // counts as a change.
            return status is { } current && current != initialStatus;
        }
    }

    public string WasText => detail is null ? string.Empty : wording.KindWord(detail.Cell.Kind);

    public string NowText => status is { } target ? wording.Status(AttendanceStatuses.StatusOf(target)) : string.Empty;

    public StatusTone WasTone => ToneOfKind(detail?.Cell.Kind);

    public StatusTone NowTone => status switch
    {
        DayStatusChoice.Present => StatusTone.Positive,
        DayStatusChoice.HalfDay => StatusTone.Warn,
        DayStatusChoice.Absent => StatusTone.Danger,
        DayStatusChoice.Leave => StatusTone.Info,
        _ => StatusTone.Neutral,
    };

    public string PaidLead => services.Localiser.Text(StaffAttendanceStringKeys.PaidLead);

    /// <summary>
    /// This holds the payslip sentence for a day already paid, with the payment date added once the
    /// payslip is paid. If the status has changed, a carried-over sentence follows, and when pay is
    /// visible and the preview is a correction, the correction wording is appended too.
    /// </summary>
    public string PaidText
    {
        get
        {
            var paid = detail?.OnPayslip;
            if (paid is null)
            {
                return string.Empty;
            }

            var current = paid.PaidAt is { } at
                ? wording.Text(StaffAttendanceStringKeys.PaidTextPaid,
                    ("number", paid.DocumentNumber), ("from", wording.ShortDate(paid.From)), ("to", wording.ShortDate(paid.To)),
                    ("date", services.Formatter.DateOf(at)))
                : wording.Text(StaffAttendanceStringKeys.PaidTextUnpaid,
                    ("number", paid.DocumentNumber), ("from", wording.ShortDate(paid.From)), ("to", wording.ShortDate(paid.To)));

            if (!HasStatusChange)
            {
                return current;
            }

            var carried = canSeePay ? services.Localiser.Text(StaffAttendanceStringKeys.PaidCarriedMoney)
                                    : services.Localiser.Text(StaffAttendanceStringKeys.PaidCarriedNoMoney);

            var correction = canSeePay && effect is { Kind: DayPayEffectKind.Correction } ? CorrectionSentence(effect) : string.Empty;

            return correction.Length == 0 ? $"{current} {carried}" : $"{current} {carried} {correction}";
        }
    }

    public bool ShowsPaidNotice => IsPaidDay && ShowsForm;

    public string PayLead => services.Localiser.Text(StaffAttendanceStringKeys.PayLead);

    /// <summary>
    /// This is only for days not yet on a payslip, and only for readers allowed to see pay. A
    /// NotPaid preview yields empty text, which hides the notice.
    /// </summary>
    public string PayText => canSeePay && IsFreeDay && effect is { } read ? FreeSentence(read) : string.Empty;

    public bool ShowsPayNotice => PayText.Length > 0;

    /// <summary>
    /// The time in this line comes from services.Now() each time the property is read, so it moves
    /// forward with every change notice.
    /// </summary>
    public string AuditLine => HasStatusChange && detail is not null
        ? wording.Text(StaffAttendanceStringKeys.AuditLine, ("name", name), ("date", wording.ShortDate(day)), ("was", WasText),
            ("now", NowText), ("by", ActorName), ("when", services.Formatter.DateAndTime(services.Now())))
        : string.Empty;

    public string AuditNeeds => wording.Text(StaffAttendanceStringKeys.AuditNeeds, ("permission", Permissions.AttendanceEditPast.Name));

    public bool ShowsAudit => IsPaidDay && HasStatusChange && !IsLockedForReader;

    public string AuditNote => services.Localiser.Text(StaffAttendanceStringKeys.SourceAudit);

    private string error = string.Empty;

    public string Error => error;

    public bool HasError => error.Length > 0;

    public bool ShowsSave => ShowsForm && IsEditable;

    /// <summary>
    /// An unreadable time counts as a change. That keeps Save available, so SaveAsync can report
    /// NotATime instead of silently ignoring the row.
    /// </summary>
    public bool IsDirty => ShowsSave && !saving
        && (HasStatusChange || !string.Equals(note.Trim(), initialNote, StringComparison.Ordinal)
            || (TimesEditable && (!TryReadPairs(out var read) || !read.SequenceEqual(initialPairs))));

    public bool IsReadOnly => ShowsForm && !IsEditable;

    /// <summary>
    /// On a paid day, the note field is labelled as the reason for the change and also gets a hint.
    /// </summary>
    public string NoteLabel => services.Localiser.Text(IsPaidDay ? StaffAttendanceStringKeys.FieldWhy : StaffAttendanceStringKeys.FieldNote);

    public string NoteHint => IsPaidDay ? services.Localiser.Text(StaffAttendanceStringKeys.HintWhy) : string.Empty;

    public bool HasNoteHint => IsPaidDay;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return;
        }

        // Taking a new number here makes any earlier load that is still running discard its result
        // when it returns.
        var mine = ++generation;

        try
        {
            var actor = services.Actors.BeginActionAs();
            var requested = new AttendanceDayRequest(staffUid, day);
            // The read runs on a worker task. Resuming on the captured context keeps the property
            // updates and notices on the caller's thread.
            var result = await Task.Run(() => services.ReadDay.InvokeAsync(actor, requested, cancellationToken), cancellationToken)
                .ConfigureAwait(true);

            if (disposed || mine != generation)
            {
                return;
            }

            // A refusal may come from the guarded call itself or from the verdict inside its
            // result. A read with no value and no refusal shows the generic nothing-to-show text.
            var problem = wording.Refusal(result) ?? (result.Result is { } excused ? wording.Refusal(excused.Verdict) : null);
            var read = result.Result?.Value;

            if (problem is not null || read is null)
            {
                refusal = problem ?? services.Localiser.Text(StaffAttendanceStringKeys.PanelNothing);
                hasLoaded = true;
                Refresh();

                return;
            }

            // detail and these flags must be set before Load, because each row built by NewPair
            // takes TimesEditable, which depends on them.
            canEditPast = actor.Permissions.Has(Permissions.AttendanceEditPast);
            canSeePay = actor.Permissions.Has(Permissions.PayView);
            isSelf = actor.UserUid == staffUid;
            ActorName = services.NameOf(actor.UserUid);
            detail = read;
            refusal = string.Empty;

            Load(read);

            hasLoaded = true;
            Refresh();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is deliberate, not a failure to report.
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            if (!disposed && mine == generation)
            {
                refusal = services.Localiser.Text(StaffAttendanceStringKeys.PanelNothing);
                hasLoaded = true;
                Refresh();
            }
        }

        // Execution gets here after a successful load, a cancellation or a caught failure; the
        // refusal path and the stale path return earlier. ReadEffectAsync itself returns at once
        // when detail is null.
        await ReadEffectAsync().ConfigureAwait(true);
    }

    public void AddBreak()
    {
        if (!CanAddBreak)
        {
            return;
        }

        // The new row's index is the current count, so every row after the first gets the
        // came-back captions.
        Pairs.Add(NewPair(Pairs.Count));
        Notify(nameof(CanAddBreak));
    }

    /// <summary>
    /// Removing a row leaves the later rows with stale indexes. For example, removing row 1 of
    /// three moves the old row 2 to position 1. Its Index of 2 no longer matches, so it is rebuilt
    /// as NewPair(1) with its texts and values copied across.
    /// </summary>
    public void RemoveBreak(AttendancePairEditor pair)
    {
        ArgumentNullException.ThrowIfNull(pair);

        if (!pair.CanRemove)
        {
            return;
        }

        Pairs.Remove(pair);

        for (var index = 0; index < Pairs.Count; index++)
        {
            if (Pairs[index].Index == index)
            {
                continue;
            }

            // The captions read "Came in" / "Came back", so they have to follow the row rather than stay where they were first drawn.
            var old = Pairs[index];
            // The rebuilt row takes the current TimesEditable value, not the one it was first
            // created with.
            var fresh = NewPair(index);
            fresh.CameInText = old.CameInText;
            fresh.CameInValue = old.CameInValue;
            fresh.LeftText = old.LeftText;
            fresh.LeftValue = old.LeftValue;

            Pairs[index] = fresh;
        }

        NotifyHours();
        Notify(nameof(CanAddBreak));
    }

    public async Task SaveAsync()
    {
        if (!ShowsSave || saving || detail is null)
        {
            return;
        }

        // saving is set before the first await, so a second call made while the commands are in
        // flight returns at the guard.
        saving = true;
        SetError(string.Empty);

        try
        {
            var actor = services.Actors.BeginActionAs();
            var statusChanged = HasStatusChange;
            var noteChanged = !string.Equals(note.Trim(), initialNote, StringComparison.Ordinal);

            List<DayPair>? chosen = null;

            // On a paid day the rows are ignored entirely, whatever they contain.
            if (TimesEditable)
            {
                // Unlike ReadPairsLoose, this strict read fails on the first row that will not
                // parse.
                if (!TryReadPairs(out var read))
                {
                    SetError(services.Localiser.Text(InputStringKeys.NotATime));

                    return;
                }

                if (!read.SequenceEqual(initialPairs))
                {
                    chosen = read;
                }
            }

            // When nothing has changed, no command is sent. The panel reports the nothing-changed
            // notice and closes.
            if (!statusChanged && !noteChanged && chosen is null)
            {
                saved(services.Localiser.Text(StaffAttendanceStringKeys.NoticeNothingChanged));
                closed();

                return;
            }

            // This case arises when only the note changed and the loaded kind mapped to no choice,
            // so there is no status to send with it.
            if ((statusChanged || noteChanged) && status is null)
            {
                SetError(services.Localiser.Text(StaffPayVerdictStringKeys.InvalidStatus));

                return;
            }

            // Times are sent before the status. If the times fail, the status is not sent. If the
            // status then fails, the times stay stored, and because initialPairs is not updated,
            // the next save sends them again with the same timesKey.
            if (chosen is not null)
            {
                var times = await services.SetTimes.InvokeAsync(actor, new SetDayTimes(staffUid, day, chosen, timesKey), default).ConfigureAwait(true);
                var problem = Problem(times);

                if (problem is not null)
                {
                    SetError(problem);

                    return;
                }
            }

            if (statusChanged || noteChanged)
            {
                // status cannot be null here, because of the check above. The note is sent
                // trimmed.
                var outcome = await services.MarkDay
                    .InvokeAsync(actor, new MarkAttendance(staffUid, day, AttendanceStatuses.StatusOf(status!.Value), note.Trim(), markKey), default)
                    .ConfigureAwait(true);
                var problem = Problem(outcome);

                if (problem is not null)
                {
                    SetError(problem);

                    return;
                }
            }

            saved(wording.Text(StaffAttendanceStringKeys.NoticeDaySaved, ("name", name), ("date", wording.ShortDate(day))));
            closed();
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // This also catches a cancellation, so it shows as a save failure while the panel
            // stays open.
            SetError(services.Localiser.Text(StaffAttendanceStringKeys.SaveFailed));
        }
        finally
        {
            saving = false;
        }
    }

    public void Cancel()
    {
        closed();
    }

    /// <summary>
    /// Nothing is released here. Bumping both counters makes every pending load and effect read
    /// drop its result when it returns.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        generation++;
        effectGeneration++;
    }

    /// <summary>
    /// Recomputes all localised texts. On a paid day, the paid title takes the top line and the
    /// name-and-date line moves down to the subtitle.
    /// </summary>
    protected override void Resolve()
    {
        var localiser = services.Localiser;

        Words = wording.Words();
        EscapeKey = wording.EscapeKey;
        SaveKey = wording.SaveKey;
        Labels = new DayStatusLabels(
            localiser.Text(StaffPaySharedStringKeys.StatusPresent),
            localiser.Text(StaffPaySharedStringKeys.StatusHalfDay),
            localiser.Text(StaffPaySharedStringKeys.StatusAbsent),
            localiser.Text(StaffPaySharedStringKeys.StatusLeave));

        var date = wording.ShortDate(day);

        Title = IsPaidDay
            ? localiser.Text(StaffAttendanceStringKeys.PaidTitle)
            : wording.Text(StaffAttendanceStringKeys.DayTitle, ("name", name), ("date", date));
        Subtitle = IsPaidDay
            ? wording.Text(StaffAttendanceStringKeys.DayTitle, ("name", name), ("date", date))
            : localiser.Text(StaffAttendanceStringKeys.DaySubtitle);

        DateText = wording.LongDate(day);
        PillText = detail?.OnPayslip is { } paid
            ? wording.Text(StaffAttendanceStringKeys.PillPaid, ("number", paid.DocumentNumber))
            : localiser.Text(StaffAttendanceStringKeys.PillFree);

        SaveText = localiser.Text(IsPaidDay ? StaffAttendanceStringKeys.ChangeDay : StaffAttendanceStringKeys.SaveDay);
        SourceText = SourceLine();
    }

    /// <summary>
    /// The fields are set directly rather than through Status, so loading raises no change notices
    /// of its own and starts no effect read; LoadAsync refreshes and reads the effect afterwards.
    /// </summary>
    private void Load(AttendanceDayDetail read)
    {
        initialStatus = AttendanceStatuses.ChoiceOf(read.Cell.Kind);
        status = initialStatus;
        initialNote = read.Note;
        note = read.Note;

        var rows = new List<AttendancePairEditor>();

        foreach (var pair in read.Pairs)
        {
            var editor = NewPair(rows.Count);
            editor.Set(pair.InMinute, pair.OutMinute, wording);
            rows.Add(editor);
        }

        // A day with no stored times still gets one blank row, so there is always a row to type
        // into.
        if (rows.Count == 0)
        {
            rows.Add(NewPair(0));
        }

        Pairs = new ObservableCollection<AttendancePairEditor>(rows);
        Notify(nameof(Pairs));

        // The baseline is read back from the rows just built, skipping blank rows. That way an
        // untouched panel compares equal to it.
        initialPairs = ReadPairsLoose();
    }

    /// <summary>
    /// Row 0 gets the first-arrival captions and every later row gets the return captions.
    /// NotifyHours is passed in so each edit to a row refreshes the hours and dirty state.
    /// </summary>
    private AttendancePairEditor NewPair(int index) => new(index,
        services.Localiser.Text(index == 0 ? StaffAttendanceStringKeys.FieldCameIn : StaffAttendanceStringKeys.FieldCameBack),
        services.Localiser.Text(index == 0 ? StaffAttendanceStringKeys.FieldLeft : StaffAttendanceStringKeys.FieldLeftAgain),
        wording.TimeRule,
        services.Localiser.Text(StaffPaySharedStringKeys.TimeExample),
        services.Localiser.Text(StaffAttendanceStringKeys.BreakRemove),
        TimesEditable,
        NotifyHours);

    /// <summary>
    /// This read never fails. Rows that will not parse, and rows with both times empty, are simply
    /// skipped.
    /// </summary>
    private List<DayPair> ReadPairsLoose()
    {
        var list = new List<DayPair>();

        foreach (var editor in Pairs)
        {
            if (!editor.TryRead(wording, out var pair))
            {
                continue;
            }

            if (pair.InMinute is null && pair.OutMinute is null)
            {
                continue;
            }

            list.Add(pair);
        }

        return list;
    }

    /// <summary>
    /// Blank rows are skipped, but a row with only one side filled is kept and its other side stays
    /// null.
    /// </summary>
    private bool TryReadPairs(out List<DayPair> read)
    {
        read = new List<DayPair>();

        foreach (var editor in Pairs)
        {
            if (!editor.TryRead(wording, out var pair))
            {
                return false;
            }

            if (pair.InMinute is null && pair.OutMinute is null)
            {
                continue;
            }

            read.Add(pair);
        }

        return true;
    }

    /// <summary>
    /// Only rows with both times filled are counted. An end earlier than its start is treated as
    /// crossing midnight. For example, 22:00 to 06:00 gives start 1320 and end 360, so 360 + 1440 -
    /// 1320 = 480 minutes. The result is null when no row is complete.
    /// </summary>
    private int? WorkedMinutes()
    {
        var minutes = 0;
        var any = false;

        foreach (var editor in Pairs)
        {
            if (editor.CameInValue is not { } from || editor.LeftValue is not { } to)
            {
                continue;
            }

            var start = from.Hour * 60 + from.Minute;
            var end = to.Hour * 60 + to.Minute;

            minutes += (end < start ? end + 1_440 : end) - start;
            any = true;
        }

        return any ? minutes : null;
    }

    private async Task ReadEffectAsync()
    {
        if (!canSeePay || detail is null)
        {
            return;
        }

        var mine = ++effectGeneration;
        // When the status is unchanged, null is sent as the considered status, so the service is
        // asked about the day as it is stored.
        var considered = status is { } chosen && chosen != initialStatus ? AttendanceStatuses.StatusOf(chosen) : (DayStatus?)null;

        try
        {
            var actor = services.Actors.BeginActionAs();
            var outcome = await Task.Run(() => services.ReadPayEffect.InvokeAsync(actor, new DayPayEffectRequest(staffUid, day, considered), default))
                .ConfigureAwait(true);

            if (disposed || mine != effectGeneration)
            {
                return;
            }

            // Any verdict other than Executed clears the preview rather than keeping an older one.
            effect = outcome.Verdict == GuardVerdict.Executed ? outcome.Result?.Value : null;
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            if (disposed || mine != effectGeneration)
            {
                return;
            }

            effect = null;
        }

        Notify(nameof(PayText));
        Notify(nameof(ShowsPayNotice));
        Notify(nameof(PaidText));
    }

    /// <summary>
    /// Builds the sentence for a day not yet on a payslip. Overtime is stated both as a duration
    /// and as decimal hours; for example, 90 minutes becomes 1.5 formatted to two places. A
    /// Multiplier above zero picks the multiple wording; otherwise the fixed-rate wording is used.
    /// </summary>
    private string FreeSentence(DayPayEffect read)
    {
        if (read.Kind == DayPayEffectKind.NotPaid)
        {
            return string.Empty;
        }

        var first = AttendanceWording.FirstName(name);
        var basis = BasisWord(read.Basis);

        if (read.Kind == DayPayEffectKind.Overtime)
        {
            var hours = wording.Text(StaffAttendanceStringKeys.DurationHours, ("hours", services.Formatter.Number((decimal)read.Minutes / 60, 2)));
            var duration = wording.Duration(read.Minutes);
            var amount = services.Formatter.Amount(read.Amount);

            return read.Multiplier > 0
                ? wording.Text(StaffAttendanceStringKeys.PayOvertimeMultiple,
                    ("name", first), ("basis", basis), ("duration", duration),
                    ("multiple", services.Formatter.Number(read.Multiplier, 2)),
                    ("hours", hours), ("rate", services.Formatter.Amount(read.Rate)), ("amount", amount))
                : wording.Text(StaffAttendanceStringKeys.PayOvertimeFixed,
                    ("name", first), ("basis", basis), ("duration", duration),
                    ("hours", hours), ("rate", services.Formatter.Amount(read.Rate)), ("amount", amount));
        }

        return wording.Text(StaffAttendanceStringKeys.PayOrdinary, ("name", first), ("basis", basis));
    }

    /// <summary>
    /// The working is a salary over its divisor when a salary is present, otherwise a day rate,
    /// otherwise the absolute minutes at an hourly rate. The sign of the amount picks the taken or
    /// added wording, and the amount itself is always shown as positive.
    /// </summary>
    private string CorrectionSentence(DayPayEffect read)
    {
        var first = AttendanceWording.FirstName(name);
        var working = read.Salary is { } salary
            ? wording.Text(StaffAttendanceStringKeys.WorkingFixed,
                ("salary", services.Formatter.Number(salary.ToDecimal(), 2)), ("divisor", services.Formatter.Count(read.Divisor)))
            : read.Basis == PayBasisKind.Day
                ? wording.Text(StaffAttendanceStringKeys.WorkingDay, ("rate", services.Formatter.Amount(read.Rate)))
                : wording.Text(StaffAttendanceStringKeys.WorkingHour,
                    ("duration", wording.Duration(Math.Abs(read.Minutes))), ("rate", services.Formatter.Amount(read.Rate)));

        var amount = read.Amount.IsNegative ? -read.Amount : read.Amount;

        return wording.Text(
            read.Amount.IsNegative ? StaffAttendanceStringKeys.PayTaken : StaffAttendanceStringKeys.PayAdded,
            ("amount", services.Formatter.Amount(amount)), ("working", working), ("name", first));
    }

    /// <summary>
    /// Any basis other than month, week or day is worded as hourly.
    /// </summary>
    private string BasisWord(PayBasisKind kind) => services.Localiser.Text(kind switch
    {
        PayBasisKind.Month => StaffAttendanceStringKeys.BasisMonth,
        PayBasisKind.Week => StaffAttendanceStringKeys.BasisWeek,
        PayBasisKind.Day => StaffAttendanceStringKeys.BasisDay,
        _ => StaffAttendanceStringKeys.BasisHour,
    });

    /// <summary>
    /// Names the author and time of the final History entry, always with the by-hand source
    /// wording. When there is no detail or the history is empty, it shows the no-source text.
    /// </summary>
    private string SourceLine()
    {
        if (detail is null || detail.History.Count == 0)
        {
            return services.Localiser.Text(StaffAttendanceStringKeys.SourceNone);
        }

        var last = detail.History[detail.History.Count - 1];

        return wording.Text(StaffAttendanceStringKeys.SourceLine,
            ("source", services.Localiser.Text(StaffAttendanceStringKeys.SourceHand)),
            ("name", last.ByName), ("when", services.Formatter.DateAndTime(last.At)));
    }

    /// <summary>
    /// Maps a stored day kind to a tone. A null kind and any unlisted kind get Neutral.
    /// </summary>
    private static StatusTone ToneOfKind(AttendanceDayKind? kind)
    {
        return kind switch
        {
            AttendanceDayKind.Present => StatusTone.Positive,
            AttendanceDayKind.HalfDay => StatusTone.Warn,
            AttendanceDayKind.Absent => StatusTone.Danger,
            AttendanceDayKind.PaidLeave => StatusTone.Info,
            _ => StatusTone.Neutral,
        };
    }

    /// <summary>
    /// The guarded call's own refusal is checked first; only if there is none is the verdict inside
    /// its result examined.
    /// </summary>
    private string? Problem(GuardedOutcome<StaffPayOutcome> outcome)
    {
        return wording.Refusal(outcome) ?? wording.Refusal(outcome.Result!.Verdict);
    }

    private void SetError(string message)
    {
        error = message;
        Notify(nameof(Error));
        Notify(nameof(HasError));
    }

    /// <summary>
    /// Called by every row editor when a time changes, and again after a row is removed.
    /// </summary>
    private void NotifyHours()
    {
        Notify("HasHours");
        Notify(nameof(HoursText));
        Notify(nameof(IsDirty));
    }

    /// <summary>
    /// Raises a notice for every property that reads status, so the view updates all of them
    /// together after each status change.
    /// </summary>
    private void NotifyChange()
    {
        Notify(nameof(HasStatusChange));
        Notify(nameof(WasText));
        Notify(nameof(NowText));
        Notify(nameof(WasTone));
        Notify(nameof(NowTone));
        Notify(nameof(PaidText));
        Notify(nameof(AuditLine));
        Notify(nameof(ShowsAudit));
        Notify(nameof(PayText));
        Notify(nameof(ShowsPayNotice));
        Notify(nameof(IsDirty));
    }
}
