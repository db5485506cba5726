using System.Collections.ObjectModel;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Who is here on the shown day. One screen to mark the whole shop at
/// once, and to show and correct anyone who clocks (or is marked).
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.StaffPay)]
public sealed partial class AttendanceTodayViewModel : LocalisedViewModel, IDisposable
{
    private const int MissingExitLookbackDays = 62;

    private readonly StaffAttendanceServices services;
    private readonly AttendanceWording wording;
    private readonly Action<string> notice;
    private readonly Action<string> failure;
    private readonly Dictionary<Guid, AttendanceTodayRowViewModel> byPerson = new();

    private DateOnly day;
    private DateOnly seenToday;
    private AttendanceToday? loaded;
    private string refusal = string.Empty;
    private string loadFailure = string.Empty;
    private string confirmError = string.Empty;
    private bool hasLoaded;
    private bool canEditPast;
    private TodayRead? lastRead;

    private bool isConfirmOpen;
    private Guid confirmKey;
    private bool confirming;

    private int generation;
    private bool disposed;

    /// <summary>The sentences the help topic reads, so one English source prints.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } =
        new Dictionary<string, string>();

    /// <summary>Used Enter keys, so the help draws the keys the keyboard uses.</summary>
    public string MarkEveryoneKey { get; private set; } = string.Empty;

    public string SaveKey { get; private set; } = string.Empty;

    public string EscapeKey { get; private set; } = string.Empty;

    public AttendanceTodayViewModel(StaffAttendanceServices services,
        AttendanceWording wording, Action<string> notice, Action<string> failure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(notice);
        ArgumentNullException.ThrowIfNull(failure);

        this.services = services;
        this.wording = wording;
        this.notice = notice;
        this.failure = failure;

        day = services.Today();
        seenToday = day;
        Resolve();
    }

    /// <summary>The heading and Name in the grid's own language.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    public IReadOnlyList<SummaryTileItem> Tiles { get; private set; } = [];

    public ObservableCollection<AttendanceTodayRowViewModel> Rows { get; private set; } = [];

    /// <summary>Missing exits to settle, carried over from a day that has gone by.</summary>
    public ObservableCollection<MissingExitStripViewModel> Strips { get; private set; } = [];

    public string EmptyText { get; private set; } = string.Empty;

    public IInputRule DateRule => wording.DateRule;

    public bool IsEmpty => ShowsContent && Rows.Count == 0;

    public DateOnly? SelectedDate
    {
        get => day;
        set
        {
            // A cleared calendar value or the same day again does nothing, so no reload is
            // started.
            if (value is not { } next || next == day)
            {
                return;
            }

            day = next;
            Notify(nameof(SelectedDate));
            // Not awaited: a load for an earlier day that finishes later is dropped by the
            // generation check.
            LoadAsync();
        }
    }

    /// <summary>The shown day, without the null the calendar date control needs.</summary>
    public DateOnly Day => day;

    public bool IsToday => day == services.Today();

    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    /// <summary>
    /// The read that failed, in the screen's own words, so a failed read
    /// draws the retry button instead of idle dashes.
    /// </summary>
    public string LoadFailure => loadFailure;

    public bool HasLoadFailure => loadFailure.Length > 0;

    public bool ShowsContent => hasLoaded && !IsRefused && !HasLoadFailure;

    /// <summary>
    /// Tiles give way whenever there are strips to settle.
    /// </summary>
    public bool ShowsTiles => ShowsContent && Strips.Count == 0;

    public bool HasStrips => Strips.Count > 0;

    /// <summary>Only the days the rules permit, and only with someone to mark.</summary>
    public bool CanMarkEveryone =>
        ShowsContent
        && loaded?.Rows is { Count: > 0 }
        && (day == services.Today()
            || (day < services.Today() && canEditPast));

    public bool IsConfirmOpen => isConfirmOpen;

    /// <summary>
    /// Says how many get Present before the manager answers, so she
    /// counts and confirms in one motion.
    /// </summary>
    public string ConfirmText =>
        loaded is not { } l
            ? string.Empty
            : wording.Plural(StaffAttendanceStringKeys.ConfirmTextDays,
                l.UnmarkedCount,
                ("count", wording.Formatter.Count(l.UnmarkedCount)),
                ("date", wording.ShortDate(day)));

    /// <summary>The hours-paid people the sweep leaves for her.</summary>
    public string ConfirmSkippedText =>
        loaded is not { } l || l.HoursPaidNotInCount <= 0
            ? string.Empty
            : wording.Plural(StaffAttendanceStringKeys.ConfirmSkipped,
                l.HoursPaidNotInCount,
                ("count", wording.Formatter.Count(l.HoursPaidNotInCount)));

    public bool HasConfirmSkipped => ConfirmSkippedText.Length > 0;

    public string ConfirmError => confirmError;

    public bool HasConfirmError => confirmError.Length > 0;

    /// <summary>
    /// Re-reads when the clock moves the day on, so a page left open
    /// overnight is not stuck on yesterday. A day the manager has
    /// chosen is hers and is not taken away.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var now = services.Today();
        // Only a screen still showing the day it last saw as today follows the clock; if the
        // manager picked another day, that day stays.
        if (day == seenToday && now != seenToday)
        {
            day = now;
            Notify(nameof(SelectedDate));
        }

        // Recorded even when the shown day was not moved, so the next refresh compares against the
        // latest today.
        seenToday = now;
        return LoadAsync(cancellationToken);
    }

    /// <summary>
    /// Rebuilds the rows from one read: reused by person, so someone
    /// the manager is typing into is not rebuilt away mid-keystroke.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return;
        }

        // Each load takes a number; only the most recent one may write its result, so a slow read
        // for an earlier day cannot land on top of a later day.
        var mine = ++generation;
        // The day is captured now, because SelectedDate can change while the read runs off the
        // thread.
        var shown = day;

        try
        {
            // The actor and the clock settle here, where a session end
            // still throws the way the foundation documents.
            var actor = services.Actors.BeginActionAs();
            var now = services.Today();

            // The database reads leave the caller's thread.
            var read = await Task.Run(() => ReadAsync(actor, shown, now, cancellationToken), cancellationToken)
                .ConfigureAwait(true);

            // A newer load started while this one read, or the screen was disposed: this result is
            // stale and must not overwrite what the newer load shows.
            if (disposed || mine != generation)
            {
                return;
            }

            if (read.Problem is { } problem)
            {
                loaded = null;
                refusal = problem;
                loadFailure = string.Empty;
            }
            else
            {
                loaded = read.Today;
                refusal = string.Empty;
                loadFailure = string.Empty;
                canEditPast = read.CanEditPast;
                lastRead = read;
                Apply(read);
            }

            hasLoaded = true;
            Refresh();
        }
        catch (OperationCanceledException)
        {
            // The window closed or the screen switched away mid-read;
            // what was already on screen stays.
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            // A stale or disposed load says nothing about failure; the newer load owns the screen.
            if (disposed || mine != generation)
            {
                return;
            }

            // A read that failed must not strand the screen on dashes
            // forever: say so, and let the manager try again.
            hasLoaded = true;
            loadFailure = services.Localiser.Text(StaffAttendanceStringKeys.Failed);
            Refresh();
        }
    }

    public void GoPrevious()
    {
        SelectedDate = day.AddDays(-1);
    }

    public void GoNext()
    {
        SelectedDate = day.AddDays(1);
    }

    public void GoToday()
    {
        SelectedDate = services.Today();
    }

    /// <summary>
    /// Asks before marking anyone: a bulk press could otherwise produce
    /// many 'Present' rows no one saw.
    /// </summary>
    public void BeginMarkEveryone()
    {
        if (!CanMarkEveryone || isConfirmOpen || loaded is not { } today)
        {
            return;
        }

        // Nothing to ask about is said plainly, and never opens an
        // empty confirmation.
        if (today.UnmarkedCount == 0)
        {
            var line = wording.Text(StaffAttendanceStringKeys.ConfirmNobody,
                ("date", wording.ShortDate(day)));
            notice(today.HoursPaidNotInCount > 0 ? $"{line} {ConfirmSkippedText}" : line);
            return;
        }

        // One key per opened confirmation: repeated confirms while it stays open carry the same
        // key.
        confirmKey = services.NewKey();
        confirmError = string.Empty;
        isConfirmOpen = true;
        Refresh();
    }

    public void CancelMarkEveryone()
    {
        if (!isConfirmOpen)
        {
            return;
        }

        isConfirmOpen = false;
        confirmError = string.Empty;
        Refresh();
    }

    public async Task ConfirmMarkEveryoneAsync()
    {
        // The confirming flag stops a second press from sending another request while the first is
        // still in flight.
        if (!isConfirmOpen || confirming)
        {
            return;
        }

        confirming = true;

        try
        {
            var outcome = await services.MarkEveryone.InvokeAsync(
                services.Actors.BeginActionAs(),
                new MarkEveryonePresent(day, confirmKey));

            // The guard's refusal is checked first; only a permitted call's verdict is read after
            // it.
            if ((wording.Refusal(outcome) ?? wording.Refusal(outcome.Result.Verdict)) is { } problem)
            {
                confirmError = problem;
                Refresh();
                return;
            }

            isConfirmOpen = false;
            confirmError = string.Empty;

            var said = wording.Plural(StaffAttendanceStringKeys.NoticeMarked, outcome.Result.Count,
                ("count", wording.Formatter.Count(outcome.Result.Count)));
            notice(outcome.Result.Skipped > 0
                ? $"{said} {wording.Plural(StaffAttendanceStringKeys.NoticeSkipped, outcome.Result.Skipped, ("count", wording.Formatter.Count(outcome.Result.Skipped)))}"
                : said);
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            confirmError = services.Localiser.Text(StaffAttendanceStringKeys.SaveFailed);
            Refresh();
            return;
        }
        finally
        {
            confirming = false;
        }

        // Reached only after a successful mark; on a refusal or failure the dialog stays open with
        // its error and no reload.
        await LoadAsync();
    }

    /// <summary>
    /// Writes a missing exit as an ordinary day edit: the strip clears
    /// only once the save is real.
    /// </summary>
    public async Task SaveExitAsync(MissingExitStripViewModel strip)
    {
        ArgumentNullException.ThrowIfNull(strip);

        if (!strip.CanFix || !strip.IsIdle)
        {
            return;
        }

        // A strip that can turn the typed words into the time must not
        // refuse the press that tries.
        if (strip is { LeftValue: null, LeftText: var leftText }
            && leftText.Trim().Length > 0
            && wording.TimeRule.TryRead(leftText, out var typed))
        {
            strip.LeftValue = typed;
        }

        if (strip.LeftValue is not { } left)
        {
            // Typed text that will not read as a time gets the not-a-time message; an empty box
            // asks for the time by name.
            strip.SetError(strip.LeftText.Trim().Length > 0
                ? services.Localiser.Text(InputStringKeys.NotATime)
                : wording.Text(StaffAttendanceStringKeys.StripNeedsTime,
                    ("name", AttendanceWording.FirstName(strip.Name))));
            return;
        }

        strip.SetError(string.Empty);
        strip.SetBusy(true);

        try
        {
            var actor = services.Actors.BeginActionAs();
            var read = await Task.Run(() => services.ReadDay.InvokeAsync(
                actor, new AttendanceDayRequest(strip.StaffUid, strip.Day)));

            var problem = wording.Refusal(read)
                ?? (read.Result is { } view ? wording.Refusal(view.Verdict) : null);

            if (problem is not null
                || read.Result?.Value is not { } detail)
            {
                strip.SetError(problem ?? services.Localiser.Text(StaffAttendanceStringKeys.SaveFailed));
                return;
            }

            // The LAST pair that is still open is the one to fix.
            var open = -1;
            for (var i = 0; i < detail.Pairs.Count; i++)
            {
                if (detail.Pairs[i].InMinute is not null && detail.Pairs[i].OutMinute is null)
                {
                    open = i;
                }
            }

            // No open pair is left, so the reload alone clears the strip.
            if (open < 0)
            {
                // Settled elsewhere while the strip was open: the save
                // has nothing of its own to do.
                await LoadAsync();
                return;
            }

            // A typed exit before the open pair's entry is taken as past midnight: entry 1320
            // (22:00), typed 01:30 gives 90, stored as 90 + 1440 = 1530.
            var outMinute = left.Hour * 60 + left.Minute;
            var inMinute = detail.Pairs[open].InMinute!.Value;
            if (outMinute < inMinute)
            {
                // An exit before the entry is after midnight, or the
                // pair would run backwards.
                outMinute += 24 * 60;
            }

            var pairs = new List<DayPair>();
            for (var i = 0; i < detail.Pairs.Count; i++)
            {
                var pair = detail.Pairs[i];
                pairs.Add(new DayPair(pair.InMinute, i == open ? outMinute : pair.OutMinute));
            }

            var outcome = await services.SetTimes.InvokeAsync(
                actor,
                new SetDayTimes(strip.StaffUid, strip.Day, pairs, strip.RequestUid));

            if ((wording.Refusal(outcome) ?? wording.Refusal(outcome.Result.Verdict)) is { } refusedSave)
            {
                strip.SetError(refusedSave);
                return;
            }

            notice(wording.Text(StaffAttendanceStringKeys.NoticeExitSaved,
                ("name", strip.Name),
                ("date", wording.ShortDate(strip.Day))));
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            strip.SetError(services.Localiser.Text(StaffAttendanceStringKeys.SaveFailed));
            return;
        }
        finally
        {
            strip.SetBusy(false);
        }

        await LoadAsync();
    }

    public bool Escape()
    {
        if (!isConfirmOpen)
        {
            return false;
        }

        CancelMarkEveryone();
        return true;
    }

    public void Dispose()
    {
        // Bumping the generation makes every load still in flight discard its result when it
        // returns.
        disposed = true;
        generation++;
    }

    protected override void Resolve()
    {
        var localiser = services.Localiser;

        Words = wording.Words();
        TableChrome = TableChromeText.From(localiser, services.Formatter);
        MarkEveryoneKey = wording.MarkEveryoneKey;
        SaveKey = wording.SaveKey;
        EscapeKey = wording.EscapeKey;

        // A language change rewords the last good read without reading the database again.
        if (lastRead is { Today: not null } remembered)
        {
            Reword(remembered);
        }

        EmptyText = localiser.Text(StaffAttendanceStringKeys.TodayEmpty);
    }

    /// <summary>
    /// Every database read of the screen, run off the caller's thread by
    /// <see cref="LoadAsync"/>. Only plain values cross back: the rows
    /// are built from view models on the screen thread, where view
    /// models belong.
    /// </summary>
    private async Task<TodayRead> ReadAsync(UserActor actor, DateOnly shown,
        DateOnly now, CancellationToken cancellationToken)
    {
        var read = await services.ReadToday.InvokeAsync(
            actor,
            new AttendanceTodayRequest(shown), cancellationToken)
            .ConfigureAwait(false);

        var problem = wording.Refusal(read)
            ?? (read.Result is { } view ? wording.Refusal(view.Verdict) : null);

        if (problem is not null || read.Result?.Value is not { } today)
        {
            // A refusal carries no rows, notes or strips, and an empty self key, so nothing from
            // it can be applied.
            return new TodayRead(
                problem ?? services.Localiser.Text(StaffAttendanceStringKeys.Refused),
                null, null, new Dictionary<Guid, string>(), null, false, Guid.Empty);
        }

        // The clock facts of the shown day.
        var facts = await services.ReadFacts.InvokeAsync(
            actor,
            new AttendanceFactsRequest(shown, shown), cancellationToken)
            .ConfigureAwait(false);

        var notes = new Dictionary<Guid, string>();
        // The note of every row that has one, by person.
        var noted = today.Rows.Where(row => row.Day.HasNote).Select(row => row.StaffUid);
        foreach (var person in noted)
        {
            var day = await services.ReadDay.InvokeAsync(
                actor, new AttendanceDayRequest(person, shown),
                cancellationToken)
                .ConfigureAwait(false);

            // An empty note is left out of the map, so tiles and rows treat it the same as no
            // note.
            if (day.Result?.Value is { Note.Length: > 0 } detail)
            {
                notes[person] = detail.Note;
            }
        }

        // Missing exits over the last 62 days, up to yesterday.
        var missing = await services.ReadMissingExits.InvokeAsync(
            actor,
            new MissingExitsRequest(now.AddDays(-MissingExitLookbackDays), now.AddDays(-1)),
            cancellationToken)
            .ConfigureAwait(false);

        return new TodayRead(null, today, facts.Result?.Value, notes,
            missing.Result?.Value, actor.Permissions.Has(Permissions.AttendanceEditPast),
            actor.UserUid);
    }

    /// <summary>
    /// Folds one read into the on-screen rows, the strips and the tiles:
    /// the part the screen owns once the database answers.
    /// </summary>
    private void Apply(TodayRead read)
    {
        var today = read.Today;
        var now = services.Today();
        var present = new HashSet<Guid>(today.Rows.Select(r => r.StaffUid));

        // People gone since last read go too, so the list stays true to
        // the stored marks.
        foreach (var uid in byPerson.Keys.Where(uid => !present.Contains(uid)).ToList())
        {
            byPerson.Remove(uid);
        }

        var shown = new List<AttendanceTodayRowViewModel>();
        foreach (var row in today.Rows)
        {
            if (!byPerson.TryGetValue(row.StaffUid, out var view))
            {
                view = NewRow(row);
                byPerson[row.StaffUid] = view;
            }

            shown.Add(view);
        }

        // Replaced only when the order or membership actually changed,
        // so the grid's selection and keyboard focus survive a Refresh.
        if (!Rows.SequenceEqual(shown))
        {
            // SequenceEqual compares the row view models by reference, and rows are reused by
            // person, so a reload with the same people in the same order keeps the same
            // collection.
            Rows = new ObservableCollection<AttendanceTodayRowViewModel>(shown);
            Notify(nameof(Rows));
        }

        FacesOf(read, now);
        BuildStrips(read);
        BuildTiles(today, read);
    }

    private AttendanceTodayRowViewModel NewRow(AttendanceTodayRow row)
    {
        return new AttendanceTodayRowViewModel(
            row.StaffUid,
            row.Name,
            StatusLabels(),
            wording.Text(StaffAttendanceStringKeys.StatusName, ("name", row.Name)),
            services.Localiser.Text(StaffAttendanceStringKeys.CameInNow),
            services.Localiser.Text(StaffAttendanceStringKeys.LeftNow),
            OnStatusChosen,
            OnClocked,
            services.Localiser.Text(StaffAttendanceStringKeys.CameAt),
            services.Localiser.Text(StaffAttendanceStringKeys.LeftAt),
            wording.TimeRule,
            OnClockedAt);
    }

    /// <summary>
    /// One row's face for now: the job and shift under the name, the status chosen, the times in
    /// and out, and which clock button the row offers.
    /// </summary>
    private AttendanceTodayFace FaceOf(AttendanceTodayRow row, TodayRead read, string note, DateOnly now)
    {
        var day = row.Day;
        var sub = row.ShiftStart is not { } shift
            ? row.JobTitle
            : row.JobTitle.Length > 0
                ? wording.Text(StaffAttendanceStringKeys.SubShift, ("job", row.JobTitle), ("time", wording.TimeRule.Format(shift)))
                : wording.Text(StaffAttendanceStringKeys.SubShiftOnly, ("time", wording.TimeRule.Format(shift)));
        // Today's row is marked and clocked while the person is in service; another day waits
        // for the edit-past permission.
        var canMark = day.Kind != AttendanceDayKind.NotInService && (day.Day == now || read.CanEditPast);
        var inText = day.FirstInMinute is { } first ? wording.Time(first) : string.Empty;
        var late = row.LateMinutes is { } minutes && minutes > 0
            ? wording.Text(StaffAttendanceStringKeys.Late, ("minutes", wording.Duration(minutes)))
            : string.Empty;
        var outText = !row.IsIn && day.LastOutMinute is { } last ? wording.Time(last) : string.Empty;
        return new AttendanceTodayFace(sub, AttendanceStatuses.ChoiceOf(day.Kind), canMark, inText, late,
            canMark && !row.IsIn, outText, canMark && row.IsIn, note);
    }

    private void FacesOf(TodayRead read, DateOnly now)
    {
        foreach (var row in read.Today.Rows)
        {
            // Apply has put every row of this read into the map, so the lookup cannot miss here.
            var view = byPerson[row.StaffUid];
            read.Notes.TryGetValue(row.StaffUid, out var noteText);
            var note = noteText ?? string.Empty;
            view.Show(FaceOf(row, read, note, now), note, RowWords(row.Name));
        }
    }

    /// <summary>
    /// Puts the words back through the rows already on screen: the
    /// language changed, not anyone's day.
    /// </summary>
    private void Reword(TodayRead read)
    {
        foreach (var row in read.Today.Rows)
        {
            // A row not yet built, which can only come from a read not applied, is skipped.
            if (byPerson.TryGetValue(row.StaffUid, out var view))
            {
                view.Reword(RowWords(row.Name));
            }
        }

        FacesOf(read, services.Today());
        BuildTiles(read.Today, read);
    }

    /// <summary>The sentences one row says, in the current language.</summary>
    private AttendanceTodayRowWords RowWords(string name)
    {
        return new AttendanceTodayRowWords(
            StatusLabels(),
            wording.Text(StaffAttendanceStringKeys.StatusName, ("name", name)),
            services.Localiser.Text(StaffAttendanceStringKeys.CameInNow),
            services.Localiser.Text(StaffAttendanceStringKeys.LeftNow),
            services.Localiser.Text(StaffAttendanceStringKeys.CameAt),
            services.Localiser.Text(StaffAttendanceStringKeys.LeftAt));
    }

    private DayStatusLabels StatusLabels()
    {
        var localiser = services.Localiser;
        return new DayStatusLabels(
            localiser.Text(StaffPaySharedStringKeys.StatusPresent),
            localiser.Text(StaffPaySharedStringKeys.StatusHalfDay),
            localiser.Text(StaffPaySharedStringKeys.StatusAbsent),
            localiser.Text(StaffPaySharedStringKeys.StatusLeave));
    }

    private void BuildStrips(TodayRead read)
    {
        // What the manager has typed into strips, or a strip still
        // saving, is kept; the rest are built fresh.
        var carried = Strips
            .Where(strip => strip.LeftText.Length > 0 || !strip.IsIdle)
            .ToDictionary(strip => (strip.StaffUid, strip.Day));

        var rebuilt = new List<MissingExitStripViewModel>();

        if (read.Missing is not { } missing)
        {
            // The other half of a refused read is no list at all, not
            // reds left over from another day.
            Strips = new ObservableCollection<MissingExitStripViewModel>(rebuilt);
            Notify(nameof(Strips));
            return;
        }

        var now = services.Today();

        foreach (var row in missing.Rows)
        {
            // A kept strip is reused as it stands, with its typed text, busy state and request
            // key, so a save in flight is not replaced under it.
            if (carried.TryGetValue((row.StaffUid, row.Day), out var kept))
            {
                rebuilt.Add(kept);
                continue;
            }

            // Past days need the edit-past permission, and nobody settles their own missing exit.
            var allowed = read.CanEditPast && row.StaffUid != read.SelfUid;
            // "Yesterday" beside the date when it was yesterday; the
            // date alone otherwise.
            var dayLabel = row.Day == now.AddDays(-1)
                ? wording.Text(StaffAttendanceStringKeys.StripYesterday,
                    ("date", wording.ShortDate(row.Day)))
                : wording.ShortDate(row.Day);

            rebuilt.Add(new MissingExitStripViewModel(
                row.StaffUid,
                row.Name,
                row.Day,
                row.EntryMinute,
                wording.Text(StaffAttendanceStringKeys.StripLead,
                    ("name", row.Name),
                    ("day", dayLabel)),
                wording.Text(StaffAttendanceStringKeys.StripText,
                    ("time", wording.Time(row.EntryMinute))),
                allowed,
                services.NewKey(),
                wording.TimeRule,
                new MissingExitWords(
                    services.Localiser.Text(StaffAttendanceStringKeys.StripLeftAt),
                    services.Localiser.Text(StaffAttendanceStringKeys.StripSave),
                    services.Localiser.Text(StaffAttendanceStringKeys.StripTimeName),
                    services.Localiser.Text(StaffAttendanceStringKeys.StripNoFix),
                    services.Localiser.Text(StaffPaySharedStringKeys.TimeExample))));
        }

        // The list is rebuilt each load, so strips settled elsewhere drop off and carried strips
        // that no longer appear go too.
        Strips = new ObservableCollection<MissingExitStripViewModel>(rebuilt);
        Notify(nameof(Strips));
    }

    /// <summary>Three tiles: in now, absent, and not marked.</summary>
    private void BuildTiles(AttendanceToday today, TodayRead read)
    {
        // Half day counts as in, beside present; someone who has left since is no longer in.
        var here = today.Rows.Where(row => row.Day.Kind is AttendanceDayKind.Present or AttendanceDayKind.HalfDay
            && (row.IsIn || row.Day.LastOutMinute is null)).ToList();
        var absent = today.Rows.Where(row => row.Day.Kind == AttendanceDayKind.Absent).ToList();
        var unmarked = today.Rows.Where(row => row.Day.Kind == AttendanceDayKind.NotMarked).ToList();

        Tiles =
        [
            new SummaryTileItem("in",
                services.Localiser.Text(StaffAttendanceStringKeys.TileInNow),
                wording.Formatter.Count(here.Count),
                here.Count > 0
                    ? wording.Join(here.Select(r => AttendanceWording.FirstName(r.Name)))
                    : services.Localiser.Text(StaffAttendanceStringKeys.TileInNowNone),
                here.Count > 0 ? StatTone.Positive : StatTone.Neutral),
            // 'Why absent', when a reason was written, is named on the tile.
            new SummaryTileItem("absent",
                services.Localiser.Text(StaffAttendanceStringKeys.TileAbsent),
                wording.Formatter.Count(absent.Count),
                absent.Count > 0
                    ? wording.Join(absent.Select(row => read.Notes.TryGetValue(row.StaffUid, out var reason)
                    ? wording.Text(StaffAttendanceStringKeys.TileAbsentEntry,
                        ("name", row.Name), ("note", reason))
                    : row.Name))
                    : services.Localiser.Text(StaffAttendanceStringKeys.TileAbsentNone),
                absent.Count > 0 ? StatTone.Negative : StatTone.Neutral),
            new SummaryTileItem("unmarked",
                services.Localiser.Text(StaffAttendanceStringKeys.TileNotMarked),
                wording.Formatter.Count(unmarked.Count),
                unmarked.Count > 0
                    ? wording.Text(StaffAttendanceStringKeys.TileNotMarkedNames,
                        ("names", wording.Join(unmarked.Select(r => r.Name))))
                    : services.Localiser.Text(StaffAttendanceStringKeys.TileNotMarkedNone),
                unmarked.Count > 0 ? StatTone.Warning : StatTone.Neutral),
        ];
    }

    /// <summary>One status press for one person on the shown day.</summary>
    private void OnStatusChosen(AttendanceTodayRowViewModel row, DayStatusChoice choice)
    {
        RunAsync(row, actor => services.MarkDay.InvokeAsync(
            actor,
            new MarkAttendance(row.StaffUid, day, AttendanceStatuses.StatusOf(choice),
                row.NoteText, services.NewKey())));
    }

    /// <summary>Clock in or out at the clock's now.</summary>
    private void OnClocked(AttendanceTodayRowViewModel row, bool cameIn)
    {
        RunAsync(row, actor => services.ClockNow.InvokeAsync(
            actor,
            new RecordPunchNow(row.StaffUid,
                cameIn ? PunchKind.In : PunchKind.Out, services.NewKey())));
    }

    /// <summary>
    /// A typed minute for a clock that has gone wrong: read back the
    /// day's pairs, change one edge, and save ONE replace. A clock-out
    /// at or before its clock-in is refused.
    /// </summary>
    private void OnClockedAt(AttendanceTodayRowViewModel row, bool cameIn, TimeOnly at)
    {
        // Not awaited: the row's busy flag and the failure callback carry the result.
        ClockAtAsync(row, cameIn, at);
    }

    private async Task ClockAtAsync(AttendanceTodayRowViewModel row, bool cameIn, TimeOnly at)
    {
        if (!row.IsIdle)
        {
            return;
        }

        row.SetBusy(true);

        try
        {
            var actor = services.Actors.BeginActionAs();
            var shown = day;
            var read = await Task.Run(() => services.ReadDay.InvokeAsync(
                actor,
                new AttendanceDayRequest(row.StaffUid, shown)));

            var problem = wording.Refusal(read)
                ?? (read.Result is { } view ? wording.Refusal(view.Verdict) : null);

            if (problem is null && read.Result?.Value is { } detail)
            {
                // Minutes since midnight: 09:15 gives 555.
                var minute = at.Hour * 60 + at.Minute;
                var pairs = detail.Pairs
                    .Select(pair => new DayPair(pair.InMinute, pair.OutMinute)).ToList();

                if (cameIn)
                {
                    // A clock-in always opens a new pair; earlier pairs are kept as they are.
                    pairs.Add(new DayPair(minute, null));
                }
                else
                {
                    // Settled for the LAST pair still open: a clocked-out day
                    // has none to correct here.
                    var openPair = pairs.FindLastIndex(pair => pair.InMinute is not null && pair.OutMinute is null);
                    if (openPair < 0)
                    {
                        problem = wording.Refusal(StaffPayVerdict.InvalidStatus);
                    }
                    else if (minute <= pairs[openPair].InMinute!.Value)
                    {
                        problem = wording.Refusal(StaffPayVerdict.InvalidTimes);
                    }
                    else
                    {
                        pairs[openPair] = new DayPair(pairs[openPair].InMinute, minute);
                    }
                }

                if (problem is null)
                {
                    var outcome = await services.SetTimes.InvokeAsync(
                        actor, new SetDayTimes(row.StaffUid, shown, pairs, services.NewKey()));

                    problem = wording.Refusal(outcome) ?? wording.Refusal(outcome.Result.Verdict);
                }
            }
            else
            {
                // No day to change says the same as a failed save.
                problem ??= services.Localiser.Text(StaffAttendanceStringKeys.SaveFailed);
            }

            if (problem is not null)
            {
                failure(problem);
            }
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            failure(services.Localiser.Text(StaffAttendanceStringKeys.SaveFailed));
        }
        finally
        {
            row.SetBusy(false);
        }

        // The faces re-derive in Apply: a clock correction changes the
        // face without changing any status.
        await LoadAsync();
    }

    private async Task RunAsync(AttendanceTodayRowViewModel row,
        Func<UserActor, Task<GuardedOutcome<StaffPayOutcome>>> write)
    {
        // A busy row ignores further presses until its write finishes.
        if (!row.IsIdle)
        {
            return;
        }

        row.SetBusy(true);

        try
        {
            var outcome = await write(services.Actors.BeginActionAs());

            if ((wording.Refusal(outcome) ?? wording.Refusal(outcome.Result.Verdict)) is { } problem)
            {
                failure(problem);
            }
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            failure(services.Localiser.Text(StaffAttendanceStringKeys.SaveFailed));
        }
        finally
        {
            row.SetBusy(false);
        }

        // Reloads after every write, success or not, so the screen matches what is stored.
        await LoadAsync();
    }

    /// <summary>Everything one load reads, off the thread: plain values only.</summary>
    private sealed record TodayRead(string? Problem, AttendanceToday? Today,
        AttendanceFacts? Facts, Dictionary<Guid, string> Notes,
        MissingExits? Missing, bool CanEditPast, Guid SelfUid);
}
