/*
 * Runs a commission page with two views: a per-person overview for a chosen date range, and a
 * drill into one person's commission lines. Open, close, drill and range changes all read data in
 * the background through `ReadOverviewAsync` or `ReadEntriesAsync`. A shared generation counter
 * discards any read that finished after a newer read, a close or disposal. Successful reads are
 * formatted into full row lists, and the bound collections show one 20-row page of them. The host
 * is attached after construction and receives failures, surface changes and pay-after-leaving
 * requests.
 */
using System.Linq;
using TalroVia.Application.Security;
using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.StaffPay;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Sales.SalespersonCommission;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.SalespersonCommission;

[EditionFeature(Feature.SalespersonCommission)]
public sealed class CommissionPageViewModel : LocalisedViewModel, IPayPageSurface, IDisposable
{
    /// <summary>
    /// Both tables use this page size, for paging and for the page counts.
    /// </summary>
    public const int PageSize = 20;

    private readonly CommissionPageServices services;

    /// <summary>
    /// Holds every formatted row of the last read; `Rows` only ever shows one page of it, cut by
    /// `Slice`.
    /// </summary>
    private readonly List<CommissionPersonRowViewModel> allRows = [];
    private readonly List<CommissionEntryRowViewModel> allEntries = [];
    /// <summary>
    /// Stays null until `Attach` is called, so every host call before then does nothing.
    /// </summary>
    private IPayPageHost? page;

    private CommissionOverview? overview;
    private CommissionEntries? entries;
    /// <summary>
    /// Kept so that a range change while the drill is up can reread the same person's lines.
    /// </summary>
    private Guid openedStaff;
    private bool isOpen;
    private bool showsEntries;
    /// <summary>
    /// Set when the range moved while the drill was up, so `Close` knows to reread the overview on
    /// the way back.
    /// </summary>
    private bool overviewStale;
    private int pageIndex;
    private int entriesPageIndex;
    /// <summary>
    /// Each read takes a new value, and `Close` and `Dispose` bump it too; a read whose value is no
    /// longer current drops its result silently.
    /// </summary>
    private int generation;
    private bool disposed;

    /// <summary>The page over <paramref name="services"/>: this month's commission until the range is moved.</summary>
    public CommissionPageViewModel(CommissionPageServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        // Offers seven presets and starts on this month, so the first overview read covers the
        // current month.
        Duration = new DurationPickerViewModel(services.Localiser, services.Formatter, services.Today, services.FirstDayOfWeek, null,
            [ReportPreset.Today, ReportPreset.ThisWeek, ReportPreset.LastWeek, ReportPreset.ThisMonth,
                ReportPreset.PreviousMonth, ReportPreset.Last30Days, ReportPreset.ThisYear],
            ReportPreset.ThisMonth, null, null, null);
        // Applying a range rereads whichever view is up.
        Duration.Applied += OnDurationChanged;
        Rows = new BatchCollection<CommissionPersonRowViewModel>();
        EntryRows = new BatchCollection<CommissionEntryRowViewModel>();
        // Fills every label before any data is read; `overview` and `entries` are still null, so
        // no rows are built yet.
        Resolve();
    }

    public DurationPickerViewModel Duration { get; }

    public BatchCollection<CommissionPersonRowViewModel> Rows { get; }
    public BatchCollection<CommissionEntryRowViewModel> EntryRows { get; }

    public TableChromeText? TableChrome { get; private set; }

    public bool IsOpen => isOpen;

    /// <summary>One substate of the page, not two surfaces.</summary>
    public bool ShowsOverview => isOpen && !showsEntries;

    public bool ShowsEntries => isOpen && showsEntries;

    /// <summary>
    /// True only in the overview, after a successful read, with zero people; before the first read
    /// it stays false.
    /// </summary>
    public bool IsEmpty => ShowsOverview && overview is not null && allRows.Count == 0;

    public string LinkText { get; private set; } = "";

    public string Title { get; private set; } = "";
    public string BackText { get; private set; } = "";
    public string Subtitle { get; private set; } = "";
    public string TableName { get; private set; } = "";
    public string EmptyText { get; private set; } = "";
    public string ColPerson { get; private set; } = "";
    public string ColEarned { get; private set; } = "";
    public string ColGivenBack { get; private set; } = "";
    public string ColNet { get; private set; } = "";
    public string ColSettled { get; private set; } = "";
    public string ColWaiting { get; private set; } = "";
    public string TotalsText { get; private set; } = "";

    public string EntriesBackText { get; private set; } = "";
    public string EntriesTitle { get; private set; } = "";
    public string EntriesTableName { get; private set; } = "";
    public string EntriesEmptyText { get; private set; } = "";
    public string EntriesMoreText { get; private set; } = "";
    public string ColSale { get; private set; } = "";
    public string ColDay { get; private set; } = "";
    public string ColKind { get; private set; } = "";
    public string ColBase { get; private set; } = "";
    public string ColRate { get; private set; } = "";
    public string ColAmount { get; private set; } = "";
    public string ColPayslip { get; private set; } = "";

    public int CurrentPage
    {
        get => pageIndex;
        set
        {
            // Clamps to the valid range, then skips the reslice if the page does not change. For
            // example, with 45 rows (3 pages), setting 7 lands on 2; with no rows, any value lands
            // on 0.
            int next = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (next == pageIndex) return;
            pageIndex = next;
            Slice();
        }
    }

    /// <summary>
    /// Rounds up with a minimum of one page: 45 rows gives (45+19)/20 = 3, and 0 rows gives 1.
    /// </summary>
    public int PageCount => Math.Max(1, (allRows.Count + PageSize - 1) / PageSize);

    public int TotalRows => allRows.Count;

    public int EntriesPage
    {
        get => entriesPageIndex;
        set
        {
            int next = Math.Clamp(value, 0, Math.Max(0, EntriesPageCount - 1));
            if (next == entriesPageIndex) return;
            entriesPageIndex = next;
            SliceEntries();
        }
    }

    public int EntriesPageCount => Math.Max(1, (allEntries.Count + PageSize - 1) / PageSize);

    public int EntriesTotal => allEntries.Count;

    /// <summary>
    /// Replaces any earlier host; later failures and surface changes go only to this one.
    /// </summary>
    public void Attach(IPayPageHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        page = host;
    }

    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // Any earlier drill is dropped so that opening always starts on the overview.
        showsEntries = false;
        entries = null;
        // If the read fails, is refused, is cancelled or is superseded, the page stays closed.
        if (!await ReadOverviewAsync(cancellationToken).ConfigureAwait(true)) return;

        isOpen = true;
        NotifySurface();
    }

    public void Close()
    {
        if (!isOpen) return;

        // Drops any read still in flight, so its late result cannot reopen or refill a view that
        // was just left.
        generation++;
        if (showsEntries)
        {
            showsEntries = false;
            entries = null;
            NotifySurface();
            // Fire-and-forget: the overview is shown at once with its old rows, and they are
            // replaced when the reread succeeds.
            if (overviewStale) _ = ReadOverviewAsync();
            return;
        }

        // Reached only from the overview; closing from the drill returns to the overview instead
        // of closing the page.
        isOpen = false;
        NotifySurface();
    }

    /// <summary>The drill: this person's lines in the visible range, in all their states.</summary>
    public async Task OpenPersonAsync(CommissionPersonRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Stored before the read, because `ReadEntriesAsync` builds its request from this field.
        openedStaff = row.StaffUid;
        // On failure the view does not switch, and the overview stays up.
        if (!await ReadEntriesAsync().ConfigureAwait(true)) return;

        showsEntries = true;
        NotifySurface();
    }

    public void PayAfterLeaving(CommissionPersonRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Rows that cannot be paid after leaving are ignored, and nothing happens when no host is
        // attached.
        if (!row.CanPayAfterLeaving) return;
        page?.OpenPayAfterLeaving(row.StaffUid, row.Name);
    }

    public void Dispose()
    {
        // Bumping the generation makes every pending read return false without touching state or
        // the host.
        disposed = true;
        generation++;
    }

    /// <summary>
    /// Rebuilds every label in the current language and reformats any loaded data. Refilling also
    /// sends both tables back to their first page.
    /// </summary>
    protected override void Resolve()
    {
        ILocaliser l = services.Localiser;
        LinkText = l.Text(CommissionViewStringKeys.Link);
        Title = l.Text(CommissionViewStringKeys.Title);
        BackText = l.Text(CommissionViewStringKeys.Back);
        Subtitle = l.Text(CommissionViewStringKeys.Subtitle);
        TableName = l.Text(CommissionViewStringKeys.TableName);
        EmptyText = l.Text(CommissionViewStringKeys.Empty);
        ColPerson = l.Text(CommissionViewStringKeys.ColPerson);
        ColEarned = l.Text(CommissionViewStringKeys.ColEarned);
        ColGivenBack = l.Text(CommissionViewStringKeys.ColGivenBack);
        ColNet = l.Text(CommissionViewStringKeys.ColNet);
        ColSettled = l.Text(CommissionViewStringKeys.ColSettled);
        ColWaiting = l.Text(CommissionViewStringKeys.ColWaiting);
        EntriesBackText = l.Text(CommissionViewStringKeys.EntriesBack);
        EntriesTableName = l.Text(CommissionViewStringKeys.EntriesTableName);
        EntriesEmptyText = l.Text(CommissionViewStringKeys.EntriesEmpty);
        ColSale = l.Text(CommissionViewStringKeys.ColSale);
        ColDay = l.Text(CommissionViewStringKeys.ColDay);
        ColKind = l.Text(CommissionViewStringKeys.ColKind);
        ColBase = l.Text(CommissionViewStringKeys.ColBase);
        ColRate = l.Text(CommissionViewStringKeys.ColRate);
        ColAmount = l.Text(CommissionViewStringKeys.ColAmount);
        ColPayslip = l.Text(CommissionViewStringKeys.ColPayslip);
        TableChrome = TableChromeText.From(l, services.Formatter);
        // The drill title needs the person's name, so it is built only when entries are loaded.
        EntriesTitle = entries is null ? string.Empty : l.Text(CommissionViewStringKeys.EntriesTitle,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = entries.Name });

        if (overview is not null) Fill();
        if (entries is not null) FillEntries();
    }

    private async Task ReloadAsync()
    {
        // A range applied while the page is closed is not read now; `OpenAsync` reads the range
        // that is current at open time.
        if (!isOpen) return;

        // A range change reloads only the view that is up; the overview is reread when the person
        // drill is closed.
        if (showsEntries)
        {
            // The overview is not reread here; it is marked stale and reread when the drill is
            // closed.
            overviewStale = true;
            await ReadEntriesAsync().ConfigureAwait(true);
            return;
        }

        await ReadOverviewAsync().ConfigureAwait(true);
    }

    private async Task<bool> ReadOverviewAsync(CancellationToken cancellationToken = default)
    {
        // Claims the newest generation; every later check compares against this value.
        int mine = ++generation;
        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            ReportRange range = Duration.Selection.Range;
            CommissionOverviewRequest request = new(range.From, range.To);
            // The service call runs on the thread pool, and `ConfigureAwait(true)` brings the rest
            // of the method back to the captured context, where rows and notifications are
            // updated.
            GuardedOutcome<PayView<CommissionOverview>> outcome = await Task.Run(
                () => services.ReadOverview.InvokeAsync(actor, request, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // A stale or disposed read returns false before changing any state or reporting
            // anything.
            if (disposed || mine != generation) return false;

            // A guard refusal takes precedence over a pay-read verdict; if neither refuses and a
            // value is present, the read counts as a success.
            string? refusal = Refusal(outcome) ?? (outcome.Result is { } view ? Refusal(view.Verdict) : null);
            if (refusal is null && outcome.Result?.Value is { } read)
            {
                overview = read;
                overviewStale = false;
                Fill();
                return true;
            }

            // A refusal shows its own text; an executed call that returned no value shows the
            // generic failure text.
            page?.Failure(refusal ?? services.Localiser.Text(StaffPayStringKeys.PageFailed));
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent: nothing is reported and the view is left as it was.
            return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures are reported only when this is still the current read and the page is
            // alive.
            if (!disposed && mine == generation)
                page?.Failure(services.Localiser.Text(StaffPayStringKeys.PageFailed));
            return false;
        }
    }

    private async Task<bool> ReadEntriesAsync()
    {
        // Uses the same generation counter as the overview, so a drill read and an overview read
        // also cancel each other.
        int mine = ++generation;
        try
        {
            UserActor actor = services.Actors.BeginActionAs();
            ReportRange range = Duration.Selection.Range;
            CommissionEntriesRequest request = new(openedStaff, range.From, range.To);
            // No cancellation token reaches this call, so only the generation check can drop its
            // result.
            GuardedOutcome<PayView<CommissionEntries>> outcome = await Task.Run(
                () => services.ReadEntries.InvokeAsync(actor, request, CancellationToken.None)).ConfigureAwait(true);
            // A superseded read leaves the previous drill and its title untouched.
            if (disposed || mine != generation) return false;

            // Refusals are resolved the same way as in the overview read.
            string? refusal = Refusal(outcome) ?? (outcome.Result is { } view ? Refusal(view.Verdict) : null);
            if (refusal is null && outcome.Result?.Value is { } read)
            {
                entries = read;
                // The entries title carries the person's name and must be rebuilt along with the
                // rows.
                EntriesTitle = services.Localiser.Text(CommissionViewStringKeys.EntriesTitle,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = read.Name });
                FillEntries();
                NotifySurface();
                return true;
            }

            page?.Failure(refusal ?? services.Localiser.Text(StaffPayStringKeys.PageFailed));
            return false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!disposed && mine == generation)
                page?.Failure(services.Localiser.Text(StaffPayStringKeys.PageFailed));
            return false;
        }
    }

    /// <summary>
    /// Maps the outcome to a message: executed gives null, two verdicts get their own text, and
    /// every other verdict gets the generic refusal text.
    /// </summary>
    private string? Refusal<T>(GuardedOutcome<T> outcome) => outcome.Verdict switch
    {
        GuardVerdict.Executed => null,
        GuardVerdict.LicenceLocked => services.Localiser.Text(AccessStringKeys.LockedBackOffice),
        GuardVerdict.NotCoordinator => services.Localiser.Text(PayVerdictStringKeys.NotCoordinator),
        _ => services.Localiser.Text(StaffPayStringKeys.Refused)
    };

    private string? Refusal(PayReadVerdict verdict)
    {
        // A verdict that `KeyOf` maps to no key does not count as a refusal.
        if (PayVerdictText.KeyOf(verdict) is not { } key) return null;
        return services.Localiser.Text(key);
    }

    /// <remarks>The empty case is no special case: paying out replaces rows with fewer or zero.</remarks>
    private void Fill()
    {
        // Clears the rows first, so a null overview leaves an empty table rather than old rows.
        allRows.Clear();
        CommissionOverview? snapshot = overview;
        if (snapshot is null)
        {
            Slice();
            return;
        }

        IValueFormatter f = services.Formatter;
        ILocaliser l = services.Localiser;

        foreach (CommissionPersonRow r in snapshot.Rows)
        {
            List<(string Line, string Note)> held = [];

            // A person not on pay yet gets only that line; the leaving, held and unrecovered lines
            // are skipped.
            if (r.NotOnPayYet)
                held.Add(new(l.Text(CommissionViewStringKeys.NotOnPay), l.Text(CommissionViewStringKeys.NotOnPayNote)));
            else
            {
                if (r.PayableAfterLeaving)
                    held.Add(new(
                        l.Text(CommissionViewStringKeys.PayableAfterLeaving,
                            new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = f.Amount(r.Payable) }),
                        l.Text(CommissionViewStringKeys.PayableAfterLeavingNote)));

                // The held line needs both a hold date and a non-zero held amount.
                if (r.HeldUntil is { } heldUntil && !r.Held.IsZero)
                    held.Add(new(
                        l.Text(CommissionViewStringKeys.Held,
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["amount"] = f.Amount(r.Held),
                                ["date"] = f.BusinessDate(heldUntil)
                            }),
                        l.Text(CommissionViewStringKeys.HeldNote)));

                // Unrecovered money is shown only for a person with a leave date and a non-zero
                // unrecovered amount.
                if (r.LeftOn is { } left && !r.NotRecoveredAmount.IsZero)
                    held.Add(new(
                        l.Text(CommissionViewStringKeys.NotRecovered,
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["amount"] = f.Amount(r.NotRecoveredAmount),
                                ["date"] = f.BusinessDate(left)
                            }),
                        l.Text(CommissionViewStringKeys.NotRecoveredNote)));
            }

            // The status lines are joined in the order they were added; with none, the result is
            // an empty string.
            string heldLine = string.Join(" ", held.Select(x => x.Line));
            // Duplicate notes are merged by ordinal comparison, so the same note text appears only
            // once.
            string heldNote = string.Join(" ", held.Select(x => x.Note).Distinct(StringComparer.Ordinal));

            allRows.Add(new CommissionPersonRowViewModel(
                r.StaffUid,
                r.Name,
                heldLine,
                heldNote,
                f.Amount(r.Earned),
                f.Amount(r.GivenBack),
                f.Amount(r.Net),
                f.Amount(r.Settled),
                r.PayslipNumbers.Count == 0 ? l.Text(CommissionViewStringKeys.NothingSettled) : string.Join(", ", r.PayslipNumbers),
                f.Amount(r.Waiting),
                r.WaitingCount == 0
                    ? string.Empty
                    : l.Plural(CommissionViewStringKeys.WaitingCount, r.WaitingCount,
                        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = f.Count(r.WaitingCount) }),
                r.Net.IsNegative,
                r.Waiting.IsNegative,
                l.Text(CommissionViewStringKeys.OpenName, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = r.Name }),
                r.PayableAfterLeaving,
                l.Text(CommissionViewStringKeys.PayAfterLeavingName, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = r.Name }),
                l.Text(CommissionViewStringKeys.PayAfterLeavingButton)));
        }

        // The totals come from the snapshot's own totals, not from adding up the rows.
        TotalsText = l.Text(CommissionViewStringKeys.Totals, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["earned"] = f.Amount(snapshot.Earned),
            ["given"] = f.Amount(snapshot.GivenBack),
            ["net"] = f.Amount(snapshot.Net),
            ["waiting"] = f.Amount(snapshot.Waiting)
        });

        // A new fill always shows the first page, even if the previous page number would still be
        // valid.
        pageIndex = 0;
        Slice();
    }

    private void FillEntries()
    {
        // As with the overview, a null snapshot empties the table.
        allEntries.Clear();
        CommissionEntries? snapshot = entries;
        if (snapshot is null)
        {
            SliceEntries();
            return;
        }

        IValueFormatter f = services.Formatter;
        ILocaliser l = services.Localiser;

        // Fixed-amount lines show the per-sale text; rate lines divide the basis points by 100, so
        // 250 becomes 2.5, formatted with two decimals. Settled lines show their payslip number,
        // and unsettled ones the waiting text and the flag.
        foreach (CommissionEntryLine line in snapshot.Lines)
            allEntries.Add(new CommissionEntryRowViewModel(
                line.SaleNumber,
                f.BusinessDate(line.Day),
                l.Text(KindKey(line.Kind)),
                f.Amount(line.Base),
                line.IsAmount
                    ? l.Text(CommissionViewStringKeys.PerSale)
                    : l.Text(CommissionViewStringKeys.RateText, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["rate"] = f.Number(line.RateBp / 100m, 2)
                    }),
                f.Amount(line.Amount),
                line.IsSettled ? line.PayslipNumber : l.Text(CommissionViewStringKeys.EntryWaiting),
                !line.IsSettled,
                line.Amount.IsNegative));

        // The more-lines note appears only when the snapshot reports more lines; its count is a
        // constant and does not depend on how many lines arrived.
        EntriesMoreText = snapshot.HasMore
            ? l.Text(CommissionViewStringKeys.EntriesMore, new Dictionary<string, string>(StringComparer.Ordinal)
                { ["count"] = f.Count(200) })
            : string.Empty;

        entriesPageIndex = 0;
        SliceEntries();
    }

    /// <summary>
    /// Any kind outside the four mapped ones throws; during a drill read, the catch turns that into
    /// the page failure message.
    /// </summary>
    private static ResourceKey KindKey(CommissionEntryKind kind) => kind switch
    {
        CommissionEntryKind.Earned => CommissionViewStringKeys.KindSale,
        CommissionEntryKind.ReversedByReturn => CommissionViewStringKeys.KindReturn,
        CommissionEntryKind.ReversedByVoid => CommissionViewStringKeys.KindVoid,
        CommissionEntryKind.RestoredByCorrection => CommissionViewStringKeys.KindRestored,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    private void Slice()
    {
        // Page n shows rows n*20 through n*20+19, so page 2 of 45 rows shows the last five.
        Rows.ReplaceAll(allRows.Skip(pageIndex * PageSize).Take(PageSize));
        Notify(nameof(CurrentPage));
        Notify(nameof(PageCount));
        Notify(nameof(TotalRows));
        Notify(nameof(IsEmpty));
        Notify(nameof(TotalsText));
    }

    /// <summary>
    /// Raises change notices for the paging properties and the more-lines note together with the
    /// new page.
    /// </summary>
    private void SliceEntries()
    {
        EntryRows.ReplaceAll(allEntries.Skip(entriesPageIndex * PageSize).Take(PageSize));
        Notify(nameof(EntriesPage));
        Notify(nameof(EntriesPageCount));
        Notify(nameof(EntriesTotal));
        Notify(nameof(EntriesMoreText));
    }

    /// <summary>Which of the two views is up is the PAGE's state, so it is the page that posts
    /// that the surface changed.</summary>
    private void NotifySurface()
    {
        // Raises change notices for every property that depends on the open or drill state, then
        // tells the host.
        Notify(nameof(IsOpen));
        Notify(nameof(ShowsOverview));
        Notify(nameof(ShowsEntries));
        Notify(nameof(IsEmpty));
        Notify(nameof(EntriesTitle));
        page?.SurfaceChanged();
    }

    /// <summary>
    /// Fire-and-forget; `ReloadAsync` reports its own failures through the host.
    /// </summary>
    private void OnDurationChanged(object? sender, DurationSelection selection) => _ = ReloadAsync();
}
