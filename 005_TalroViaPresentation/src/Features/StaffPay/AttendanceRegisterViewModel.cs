using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The attendance register, one calendar month at a time.</summary>
[EditionFeature(Feature.AttendanceRegister)]
public sealed class AttendanceRegisterViewModel : LocalisedViewModel, IDisposable
{
    private readonly StaffAttendanceServices services;
    private readonly AttendanceWording wording;
    private readonly Action<string, Guid, DateOnly> dayRequested;

    private int year;
    private int month;
    private DateOnly seenToday;
    private int generation;
    private bool disposed;
    private bool hasLoaded;
    private AttendanceRegisterCellViewModel? selected;
    private AttendanceRegister? read;
    private readonly Dictionary<Guid, AttendancePersonFacts> facts = new();
    private string refusal = string.Empty;
    private string loadFailure = string.Empty;

    /// <summary>The page's words, read again whenever the page's text is resolved.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The shown month's title.</summary>
    public string MonthText { get; private set; } = string.Empty;

    /// <summary>The day heads across the grid.</summary>
    public IReadOnlyList<AttendanceDayHeader> Headers { get; private set; } = [];

    /// <summary>Everyone on the register for the shown month.</summary>
    public ObservableCollection<AttendanceRegisterRowViewModel> People { get; private set; } = [];

    /// <summary>The marks explained, once.</summary>
    public IReadOnlyList<AttendanceLegendItem> Legend { get; private set; } = [];

    /// <summary>Shown when nobody is on the register for the shown month.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>Opens the register at the business's current month.</summary>
    public AttendanceRegisterViewModel(StaffAttendanceServices services, AttendanceWording wording, Action<string, Guid, DateOnly> dayRequested)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(wording);
        ArgumentNullException.ThrowIfNull(dayRequested);
        this.services = services; this.wording = wording; this.dayRequested = dayRequested;
        var today = services.Today();
        year = today.Year; month = today.Month; seenToday = today;
        Resolve();
    }

    /// <summary>True once a register has come back and it shows nobody on no day.</summary>
    public bool IsEmpty => hasLoaded && !IsRefused && !HasLoadFailure && People.Count == 0;

    /// <summary>True when the prev/next control and the legend have something to be about. Never on
    /// any refusal, and never on a failed load.</summary>
    public bool ShowsBar => !IsRefused && !HasLoadFailure;

    /// <summary>True when the grid and the legend under it belong on the page.</summary>
    public bool ShowsGrid => hasLoaded && ShowsBar && People.Count > 0;

    /// <summary>Why the register was refused, or empty.</summary>
    public string Refusal => refusal;

    /// <summary>True when the register was refused.</summary>
    public bool IsRefused => refusal.Length > 0;

    /// <summary>Why the register could not be read, or empty.</summary>
    public string LoadFailure => loadFailure;

    /// <summary>True when the register could not be read.</summary>
    public bool HasLoadFailure => loadFailure.Length > 0;

    /// <summary>False at the business's current month, where "next" has nowhere to go.</summary>
    public bool CanGoNext
    {
        // The months are compared as year * 12 + month, so 2024/12 (24300) is still before 2025/1
        // (24301).
        get { var at = services.Today(); return year * 12 + month < at.Year * 12 + at.Month; }
    }

    /// <summary>The first day of the shown month, for the day drawer.</summary>
    public DateOnly FirstDay => new(year, month, 1);

    /// <summary>The minutes a full day is worth to a staff member, for the day drawer. Null for a
    /// staff member the facts have no row for.</summary>
    public int? StandardMinutesOf(Guid staffUid)
        => facts.TryGetValue(staffUid, out AttendancePersonFacts? found) ? found.StandardMinutes : null;

    /// <summary>Follows the business's month when it rolled over while it was shown, then reads.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var at = services.Today();
        var rolled = false;
        // The page only follows the calendar when it was showing the month that was current at the
        // last check. A month the user went back to stays put.
        if (year == seenToday.Year && month == seenToday.Month && (at.Year != year || at.Month != month))
        {
            year = at.Year; month = at.Month; rolled = true;
        }
        seenToday = at;
        // Refresh runs before the read so the title shows the new month at once, while the data is
        // still on its way.
        if (rolled) Refresh();
        return LoadAsync(cancellationToken);
    }

    /// <summary>Reads the shown month and rebuilds the grid. A stale read is dropped; a refusal
    /// replaces the grid and does not reset which month the page is asking about.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed) return;
        // Each load takes a new number, and only the latest may write its result. A read that
        // finishes after a newer load started, or after Dispose, is dropped, so quick month
        // changes cannot show an older month.
        var mine = ++generation;
        // The month is copied before the await, so the read asks for the month that was shown when
        // it began, even if the user moves on meanwhile.
        var shownYear = year; var shownMonth = month;
        // The ringed cell is kept as its person and day rather than the cell object, because the
        // rebuild makes new cells. It is found again afterwards by those two values.
        var ringed = selected is { } ringedCell ? (ringedCell.StaffUid, ringedCell.Day) : ((Guid, DateOnly)?)null;
        try
        {
            var actor = services.Actors.BeginActionAs();
            // The read runs off the UI thread. ConfigureAwait(true) brings the rest back to the
            // captured context, where the fields and bound collections are changed.
            RegisterRead read = await Task.Run(() => ReadAsync(actor, shownYear, shownMonth, cancellationToken), cancellationToken).ConfigureAwait(true);
            if (disposed || mine != generation) return;
            if (read.Problem is { } problem)
            {
                // A refusal drops the earlier read, so a later Resolve cannot rebuild the grid of
                // a month the page no longer has.
                this.read = null;
                refusal = problem;
                loadFailure = string.Empty;
                People = [];
            }
            else
            {
                refusal = string.Empty;
                loadFailure = string.Empty;
                this.read = read.Register;
                // The facts are replaced and never merged, so a person who has left the new month
                // keeps no paid days from the old one.
                facts.Clear();
                foreach (AttendancePersonFacts person in read.Facts?.People ?? Array.Empty<AttendancePersonFacts>()) facts[person.StaffUid] = person;
                selected = null;
            }
            hasLoaded = true;
            Refresh();
            // After a refusal nothing is selected again. A cell that no longer exists gives null,
            // which clears the selection.
            if (ringed is { } ringedAt && read.Problem is null)
                Select(People.SelectMany(person => person.Cells).FirstOrDefault(cell => cell.StaffUid == ringedAt.Item1 && cell.Day == ringedAt.Item2));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (disposed || mine != generation) return;
            hasLoaded = true;
            loadFailure = services.Localiser.Text(StaffAttendanceStringKeys.Failed);
            Refresh();
        }
    }

    /// <summary>One month earlier, with no floor.</summary>
    public void GoPrevious()
    {
        month--;
        // January steps back to December of the year before. There is no lower limit.
        if (month < 1) { month = 12; year--; }
        // The load is started and not awaited. Its first step captures the new month before any
        // await, and the Refresh after it updates the title and the buttons straight away.
        _ = LoadAsync();
        Refresh();
    }

    /// <summary>One month later, none past the business's own month.</summary>
    public void GoNext()
    {
        // This stops at the business's current month, which Today reads fresh on every call.
        if (!CanGoNext) return;
        month++;
        if (month > 12) { month = 1; year++; }
        _ = LoadAsync();
        Refresh();
    }

    /// <summary>Selects a cell that can be opened and asks for its day; any other cell does nothing.</summary>
    public void OpenDay(AttendanceRegisterCellViewModel cell)
    {
        ArgumentNullException.ThrowIfNull(cell);
        // A cell that cannot be opened neither takes the selection nor asks for a day.
        if (!cell.CanOpen) return;
        Select(cell); dayRequested(cell.PersonName, cell.StaffUid, cell.Day);
    }

    /// <summary>Clears the selected cell.</summary>
    public void ClearSelection() => Select(null);

    /// <summary>Stops; a read completing afterwards is dropped.</summary>
    public void Dispose() { disposed = true; ++generation; }

    protected override void Resolve()
    {
        Words = wording.Words();
        MonthText = wording.MonthTitle(year, month);
        // Months is indexed from zero, so month must stay between 1 and 12.
        EmptyText = wording.Text(StaffAttendanceStringKeys.RegisterEmpty, ("month", services.Formatter.Calendar.Months[month - 1]));
        Legend = LegendOf();
        // The rows hold localised text, so they are built again whenever the wording is resolved.
        // Before the first good read there is nothing to build.
        if (read is not null)
        {
            // The ringed cell is found again in the new rows by its person and day.
            var ringed = selected is { } ringedCell ? (ringedCell.StaffUid, ringedCell.Day) : ((Guid, DateOnly)?)null;
            BuildPeople();
            if (ringed is { } ringedAt)
                Select(People.SelectMany(person => person.Cells).FirstOrDefault(cell => cell.StaffUid == ringedAt.Item1 && cell.Day == ringedAt.Item2));
        }
    }

    private void Select(AttendanceRegisterCellViewModel? cell)
    {
        if (selected is not null) selected.IsSelected = false;
        selected = cell;
        if (cell is not null) cell.IsSelected = true;
    }

    /// <summary>Reads the register, then the facts for its days. A refusal of the register is one word
    /// for the whole page, and skips the second read.</summary>
    private async Task<RegisterRead> ReadAsync(UserActor actor, int shownYear, int shownMonth, CancellationToken cancellationToken)
    {
        var register = await services.ReadRegister.InvokeAsync(actor, new AttendanceRegisterRequest(shownYear, shownMonth), cancellationToken).ConfigureAwait(false);
        // A refusal of the call itself comes first, then the verdict of its result. Either one
        // ends the read before the facts are asked for.
        if ((wording.Refusal(register) ?? (register.Result is { } view ? wording.Refusal(view.Verdict) : null)) is { } hidden) return new(hidden, null, null);
        // A result with no value is reported as a plain refusal, not as a failure.
        if (register.Result?.Value is not { } read) return new(services.Localiser.Text(StaffAttendanceStringKeys.Refused), null, null);
        var facts = await services.ReadFacts.InvokeAsync(actor, new AttendanceFactsRequest(read.From, read.To), cancellationToken).ConfigureAwait(false);
        // When the facts cannot be read, the value is null. The grid still shows, but with no paid
        // days and with no unmarked days counted as unpaid.
        return new(null, read, facts.Result?.Value);
    }

    /// <summary>Builds the day heads and the rows from the read.</summary>
    private void BuildPeople()
    {
        var rows = new List<AttendanceRegisterRowViewModel>();
        Headers = [];
        if (read is not { } register) { People = new(rows); return; }
        var letterUnmarked = services.Localiser.Text(StaffPaySharedStringKeys.LetterNotMarked);
        // This builds one head for each day up to the last day of the register, using From's year
        // and month. It assumes the register covers a single month starting on day 1.
        Headers = [.. Enumerable.Range(1, register.To.Day).Select(number =>
        {
            var day = new DateOnly(register.From.Year, register.From.Month, number);
            // ShortDays is indexed by DayOfWeek, where Sunday is 0.
            return new AttendanceDayHeader(services.Formatter.Count(number), FirstLetter(services.Formatter.Calendar.ShortDays[(int)day.DayOfWeek]), day.DayOfWeek == DayOfWeek.Sunday, day == register.Today);
        })];
        var paidWord = services.Localiser.Text(StaffAttendanceStringKeys.CellPaid);
        foreach (AttendancePersonRow person in register.People)
        {
            AttendancePersonFacts? record = facts.TryGetValue(person.StaffUid, out AttendancePersonFacts? known) ? known : null;
            var paidDays = record?.PaidDays.ToDictionary(day => day.Day) ?? new Dictionary<DateOnly, AttendancePaidDay>();
            // Days in this set mark an unmarked cell as earning nothing, instead of counting it.
            var quiet = record?.UnmarkedEarnsNothing.ToHashSet() ?? [];
            var cells = new List<AttendanceRegisterCellViewModel>();
            foreach (AttendanceCell cell in person.Cells)
            {
                DayMarkKind? mark = AttendanceStatuses.MarkOf(cell.Kind, quiet.Contains(cell.Day));
                var isPaid = paidDays.TryGetValue(cell.Day, out AttendancePaidDay? paid);
                // A day can be flagged as changed only when it was paid.
                var changed = isPaid && paid!.ChangedSincePaid;
                var glyph = mark is { } markKind ? StaffPaySharedStringKeys.MarkLetter(markKind) is { } letter ? services.Localiser.Text(letter) : string.Empty : string.Empty;
                cells.Add(new AttendanceRegisterCellViewModel(person.StaffUid, person.Name, cell.Day, mark, glyph, LabelOf(person.Name, cell, mark, isPaid, changed, paidWord), cell.ExitMissing, changed, isPaid, cell.Day == register.Today));
            }
            AttendanceTotals totals = person.Totals;
            // The days are counted in halves so they stay whole numbers. For example, 10 present
            // and 3 half days give 23 halves, which is 11 whole days plus a half.
            var twice = (totals.Present * 2) + totals.HalfDays;
            var daysText = twice % 2 == 0
                ? services.Formatter.Count(twice / 2)
                : wording.Text(StaffAttendanceStringKeys.TotalHalf, ("whole", services.Formatter.Count(twice / 2)));
            // Minutes are rounded to the nearest hour, with a half hour rounding up: 89 gives 1,
            // 90 gives 2.
            var hoursMinutes = (totals.Minutes + 30) / 60;
            rows.Add(new AttendanceRegisterRowViewModel(person.StaffUid, person.Name, person.JobTitle,
                cells,
                (daysText, twice == 0), (services.Formatter.Count(totals.Absent), totals.Absent == 0),
                (services.Formatter.Count(totals.PaidLeave), totals.PaidLeave == 0), (services.Formatter.Count(totals.NotMarked), totals.NotMarked == 0),
                (wording.Text(StaffAttendanceStringKeys.RegisterHoursValue, ("hours", services.Formatter.Count(hoursMinutes))), hoursMinutes == 0),
                letterUnmarked));
        }
        People = new(rows);
    }

    /// <summary>The spoken name of a cell: the person, the date and the day's state. Empty for a day
    /// with no mark.</summary>
    private string LabelOf(string name, AttendanceCell cell, DayMarkKind? mark, bool isPaid, bool changed, string paid)
    {
        if (mark is not { } kind) return string.Empty;
        var parts = new List<string> { services.Localiser.Text(StaffPaySharedStringKeys.MarkName(kind)) };
        if (cell.ExitMissing) parts.Add(services.Localiser.Text(StaffPaySharedStringKeys.NoExitTime));
        if (isPaid) parts.Add(paid);
        if (changed) parts.Add(services.Localiser.Text(StaffPaySharedStringKeys.ChangedAfterPaid));
        return wording.Text(StaffAttendanceStringKeys.CellName, ("name", name), ("date", wording.ShortDate(cell.Day)), ("state", wording.Join(parts)));
    }

    /// <summary>The legend: every mark once, then the paid flag.</summary>
    private IReadOnlyList<AttendanceLegendItem> LegendOf()
    {
        var localiser = services.Localiser;
        AttendanceLegendItem Mark(DayMarkKind kind) => new(kind, StaffPaySharedStringKeys.MarkLetter(kind) is { } letter ? localiser.Text(letter) : string.Empty, localiser.Text(StaffPaySharedStringKeys.MarkName(kind)), false);
        return
        [
            Mark(DayMarkKind.Present), Mark(DayMarkKind.HalfDay), Mark(DayMarkKind.Absent), Mark(DayMarkKind.Leave),
            Mark(DayMarkKind.WeekOff), Mark(DayMarkKind.Holiday), Mark(DayMarkKind.NotMarkedCounts), Mark(DayMarkKind.NotMarkedUnpaid),
            new(DayMarkKind.NotMarkedCounts, string.Empty, localiser.Text(StaffAttendanceStringKeys.LegendPaid), true),
        ];
    }

    /// <summary>The first text element of a name.</summary>
    private static string FirstLetter(string name)
        => name.Length == 0 ? name : new StringInfo(name).SubstringByTextElements(0, 1);

    private sealed record RegisterRead(string? Problem, AttendanceRegister? Register, AttendanceFacts? Facts);
}
