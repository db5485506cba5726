namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

/// <summary>
/// Which batches a stocktake would catch: worst-off first (expired before near-expiry), or grouped by
/// batch number to see every consignment through. Both show the same rows — only the order moves.
/// </summary>
/// <remarks>
/// Behaviour belongs to the caller, behind a delegate, so this page never learns which page to
/// open.
/// </remarks>
[EditionFeature(Feature.BatchTracking)]
public sealed class BatchesPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource
{
    /// <summary>Rows per page. Deliberately modest — this is a daily worklist, not a report.</summary>
    public const int PageSize = 20;

    /// <summary>How many stock movements a batch trace reads. Read operations bound memory by design;
    /// the newest movements are the ones a stocktake needs, so the detail
    /// shows that many and says when it declined to show the whole history.</summary>
    public const int MovementLimit = 100;

    /// <summary>The view chip that orders rows by date.</summary>
    private const string ViewDateKey = "date";

    /// <summary>The view chip that groups rows by batch number instead of by date.</summary>
    private const string ViewBatchKey = "batch";

    private readonly ViewExpiryListOperation list;
    private readonly TraceBatchOperation traces;
    private readonly IActorSource actors;
    private readonly Func<DateOnly> today;
    private readonly Func<Guid, string> userName;
    private readonly Func<StockIntent, bool> route;
    private readonly Func<bool> openProducts;
    private readonly StockIntent? intent;
    private readonly ExpirySettingsViewModel? expirySettings;
    private readonly Func<bool>? hostsExpirySettings;
    private readonly INotifier notifier;
    private readonly DraftLeaveGuard? draftLeave;
    private readonly PackStockReader? packStock;
    private PackStockLabels packLabels;
    private IDisposable? leaveRegistration;
    private bool settingsOffered;
    private int loadGeneration;
    private ExpiryListOrder order = ExpiryListOrder.ByExpiry;
    private ExpiryListFilter filter = ExpiryListFilter.NeedsAction;
    private int pageIndex;

    /// <summary>The last page the worker fetched.</summary>
    private ExpiryListPage? last;

    /// <summary>The columns the view was last told to lay out: batch, location, value.</summary>
    private (bool, bool, bool) laidOut;
    private bool nothingTracked;
    private bool canAdjust;
    private bool canOpenProducts;
    private bool canManageSettings;
    private bool reconciling;
    private ChipOption? selectedChip;
    private ChipOption? selectedView;
    private string searchText = string.Empty;
    private string searched = string.Empty;
    private BatchTrace? trace;
    private string traceNotice = string.Empty;

    /// <summary>Every movement the open trace read, in the chronological order the store returned — newest
    /// last. Kept beside the rows rather than mapped once on load so the pane's order can be flipped
    /// without asking the store again: reversing a view model list needs it rebuilt anyway.</summary>
    private readonly System.Collections.Generic.List<BatchMovementRowViewModel> traceMovements = [];

    /// <summary>Whether the pane lists movements newest first. <c>true</c> is the default: a stock-take
    /// and the expiry worklist both ask "what just went through", not "what happened on day two".</summary>
    private bool movementsNewestFirst = true;

    /// <summary>Creates the page.</summary>
    public BatchesPageViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewExpiryListOperation list,
        TraceBatchOperation traces,
        IActorSource actors,
        Func<DateOnly> today,
        Func<Guid, string> userName,
        Func<StockIntent, bool> route,
        Func<bool> openProducts,
        StockIntent? intent = null,
        ExpirySettingsViewModel? expirySettings = null,
        Func<bool>? hostsExpirySettings = null,
        INotifier? notifier = null,
        DraftLeaveGuard? draftLeave = null,
        PackStockReader? packStock = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(traces);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(userName);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(openProducts);
        Localiser = localiser;
        Formatter = formatter;
        this.list = list;
        this.traces = traces;
        this.actors = actors;
        this.today = today;
        this.userName = userName;
        this.route = route;
        this.openProducts = openProducts;
        this.intent = intent;
        this.expirySettings = expirySettings;
        this.hostsExpirySettings = hostsExpirySettings;
        // With no notifier supplied, warnings and the saved message go to a no-op notifier instead
        // of needing null checks at each call.
        this.notifier = notifier ?? NullNotifier.Instance;
        this.draftLeave = draftLeave;
        this.packStock = packStock;
        this.packLabels = PackStockLabels.Plain(formatter);

        // Without a host to ask, the threshold window is offered from the start; otherwise each load asks.
        settingsOffered = hostsExpirySettings is null;
        LeaveQuestion = new DraftLeaveQuestion(
            localiser,
            discard: () => expirySettings?.Discard());

        // Both the question and the settings window can change which sheet is on top, so either
        // one re-raises the dialog properties.
        LeaveQuestion.PropertyChanged += (_, _) => NotifyDialog();

        if (expirySettings is not null)
        {
            expirySettings.PropertyChanged += (_, _) => NotifyDialog();
            // A close request with unsaved thresholds opens the leave question with a no-op
            // proceed. Only the question's discard path acts, by discarding the settings draft.
            expirySettings.LeaveRequested += (_, _) => LeaveQuestion.Ask(() => { });
            // After a save the page is redrawn, so the window lead and tiles pick up the new
            // thresholds.
            expirySettings.Saved += (_, _) =>
            {
                this.notifier.Info(Localiser.Text(ExpirySettingsStringKeys.Saved));
                Redraw();
            };
        }

        Affix = MoneyAffix.From(formatter);
        PageKeys = new PageKeys(localiser, null, [SalesCommand.PageFind]);
        Resolve();
    }

    /// <summary>
    /// Raised whenever something <see cref="TableChrome"/> measures — a column shown or hidden — changes.
    /// </summary>
    public event EventHandler? LayoutChanged;

    /// <summary>The pane's footer keys: only the ones handled here, in the order they are drawn.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>Localises labels.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Formats values for display.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>
    /// The currency affix each cost cell repeats: empty when the user's
    /// preference asks for the glyph once per column, whose heading <see cref="TableChrome"/> carries.
    /// </summary>
    public MoneyAffix Affix { get; }

    /// <summary>The locale's row-tile sizing, resolved by the row itself.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// <summary>The worklist rows on the current page.</summary>
    public BatchCollection<ExpiryRowViewModel> Rows { get; } = new();

    /// <summary>The window chips: needs attention, expired, near expiry, all.</summary>
    public ObservableCollection<ChipOption> Chips { get; } = new();

    /// <summary>The view chips: by date or by batch number.</summary>
    public ObservableCollection<ChipOption> Views { get; } = new();

    /// <summary>Why the store declined to answer; empty when it did.</summary>
    public string Refusal { get; private set; } = string.Empty;

    /// <summary>What an empty list says for the current filter or search.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    public string WindowLead { get; private set; } = string.Empty;

    public string WindowText { get; private set; } = string.Empty;

    public string ExpiredLabel { get; private set; } = string.Empty;

    public string ExpiredText { get; private set; } = string.Empty;

    public string ExpiredDescription { get; private set; } = string.Empty;

    public string NearLabel { get; private set; } = string.Empty;

    public string NearText { get; private set; } = string.Empty;

    public string NearDescription { get; private set; } = string.Empty;

    public string SearchPlaceholder { get; private set; } = string.Empty;

    public string SearchName { get; private set; } = string.Empty;

    public string SearchClearLabel { get; private set; } = string.Empty;

    public string FindKey { get; private set; } = string.Empty;

    public string ChipsName { get; private set; } = string.Empty;

    public string ViewsName { get; private set; } = string.Empty;

    public string ColumnProduct { get; private set; } = string.Empty;

    public string ColumnBatch { get; private set; } = string.Empty;

    public string ColumnExpires { get; private set; } = string.Empty;

    public string ColumnTimeLeft { get; private set; } = string.Empty;

    public string ColumnLocation { get; private set; } = string.Empty;

    public string ColumnOnHand { get; private set; } = string.Empty;

    public string ColumnValue { get; private set; } = string.Empty;

    public string ColumnStatus { get; private set; } = string.Empty;

    public string TraceLabel { get; private set; } = string.Empty;

    public string WriteOffLabel { get; private set; } = string.Empty;

    public string NothingHeading { get; private set; } = string.Empty;

    public string NothingText { get; private set; } = string.Empty;

    public string NothingOpenProducts { get; private set; } = string.Empty;

    public string TraceBackText { get; private set; } = string.Empty;

    public string EscapeKey { get; private set; } = string.Empty;

    public string TraceTitle { get; private set; } = string.Empty;

    public string TraceBadge { get; private set; } = string.Empty;

    public string TraceAside { get; private set; } = string.Empty;

    public string TraceWriteOffLabel { get; private set; } = string.Empty;

    public string CameFromHeading { get; private set; } = string.Empty;

    public string WentToHeading { get; private set; } = string.Empty;

    public string RemainsHeading { get; private set; } = string.Empty;

    public string OverridesHeading { get; private set; } = string.Empty;

    public string OriginUnknownNotice { get; private set; } = string.Empty;

    public string SupplierLabel { get; private set; } = string.Empty;

    public string OriginSupplier { get; private set; } = string.Empty;

    public string ReceiptLabel { get; private set; } = string.Empty;

    public string OriginReceipt { get; private set; } = string.Empty;

    public string ReceivedOnLabel { get; private set; } = string.Empty;

    public string ReceivedOnText { get; private set; } = string.Empty;

    public string ExpiresLabel { get; private set; } = string.Empty;

    public string ExpiresText { get; private set; } = string.Empty;

    /// <summary>The open trace's movements, in the order the pane shows them.</summary>
    public ObservableCollection<BatchMovementRowViewModel> Movements { get; } = new();

    /// <summary>Where the open trace's batch is still held.</summary>
    public ObservableCollection<BatchRemainingRowViewModel> RemainingStock { get; } = new();

    /// <summary>Drawer overrides logged against the open trace's batch.</summary>
    public ObservableCollection<BatchOverrideRowViewModel> Overrides { get; } = new();

    public string MovementsCaption { get; private set; } = string.Empty;

    public string TraceFootnote { get; private set; } = string.Empty;

    public string NoMovementsNotice { get; private set; } = string.Empty;

    public string NoneLeftNotice { get; private set; } = string.Empty;

    public string NoOverridesNotice { get; private set; } = string.Empty;

    public string ColumnWhen { get; private set; } = string.Empty;

    public string ColumnWhat { get; private set; } = string.Empty;

    public string ColumnWhere { get; private set; } = string.Empty;

    public string ColumnDocument { get; private set; } = string.Empty;

    public string ColumnCustomer { get; private set; } = string.Empty;

    public string ColumnQuantity { get; private set; } = string.Empty;

    /// <summary>What is typed in the search box.</summary>
    public string SearchText
    {
        get => searchText;
        // Null is stored as empty, so Trim and Length never meet a null value.
        set => searchText = value ?? string.Empty;
    }

    /// <summary>Whether the list is narrowed to a search.</summary>
    public bool IsSearching => searched.Length > 0;

    /// <summary>The chosen window chip. <c>null</c> only before the first resolve.</summary>
    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // The reconciling flag is raised while ReconcileChips rebuilds the collections. Any
            // selection a binding pushes back during that rebuild is ignored, so rebuilding never
            // triggers a reload by itself.
            if (value is null || reconciling || Equals(value, selectedChip))
            {
                return;
            }

            selectedChip = value;
            // The chip is stored even when it maps to the current filter. In that case no reload
            // runs, and only a real change of filter goes back to page zero.
            var next = FilterOf(value.Key);
            if (next != filter)
            {
                filter = next;
                pageIndex = 0;
                _ = LoadAsync();
            }
        }
    }

    /// <summary>The chosen view chip — date (default) or batch number. <c>null</c> only before the first resolve.</summary>
    public ChipOption? SelectedView
    {
        get => selectedView;
        set
        {
            if (value is null || reconciling || Equals(value, selectedView))
            {
                return;
            }

            selectedView = value;
            var next = value.Key == ViewBatchKey ? ExpiryListOrder.ByBatch : ExpiryListOrder.ByExpiry;
            if (next != order)
            {
                order = next;
                pageIndex = 0;
                _ = LoadAsync();
            }
        }
    }

    /// <summary>The page on display, zero-based.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The requested page is clamped to the pages the last read spans. For example, 45 rows
            // make 3 pages, so asking for page 7 lands on page 2. Before any read, or with zero
            // rows, every request clamps to 0.
            var clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (clamped == pageIndex || reconciling)
            {
                return;
            }

            pageIndex = clamped;
            _ = LoadAsync();
        }
    }

    /// <summary>How many pages the filtered list spans; zero before anything has been read.</summary>
    public int PageCount => last is null ? 0 : (int)Math.Ceiling(last.TotalRows / (double)PageSize);

    /// <summary>How many batches match — what the pager reads back to the user.</summary>
    public int TotalRows => last?.TotalRows ?? 0;

    /// <summary>Whether the worker has something to draw.</summary>
    public bool IsReady => last is not null;

    /// <summary>Whether the store declined to answer.</summary>
    public bool IsRefused => Refusal.Length > 0;

    /// <summary>The guard on navigating away, and the sheet that asks.</summary>
    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>The page this answers to.</summary>
    public NavigationDestination Destination => NavigationDestination.StockBatches;

    /// <summary>
    /// <see langword="true"/> while threshold days sit on screen without having been saved. A stock
    /// filter keeps counting against the old ones until <i>Save</i>, so leaving would throw away a
    /// choice no-one noticed they had made.
    /// </summary>
    public bool IsDirty => expirySettings is { IsOpen: true, IsDirty: true };

    /// <summary>
    /// Asks before leaving while <see cref="IsDirty"/>; otherwise <paramref name="proceed"/> runs now.
    /// </summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>Whether the threshold window is the sheet on screen — not the question on top of it.</summary>
    public bool ShowsSettings => expirySettings?.IsOpen == true && !LeaveQuestion.IsOpen;

    /// <summary>
    /// The chrome's heading names whichever sheet is up; empty when neither is.
    /// </summary>
    public string DialogName => ShowsSettings ? ExpirySettingsLabel : LeaveQuestion.Dialog?.Title ?? string.Empty;

    /// <summary>The threshold window, when this host offers one.</summary>
    public ExpirySettingsViewModel? ExpirySettings => settingsOffered ? expirySettings : null;

    /// <summary>
    /// Whether the threshold window can be opened: this host offers it and the operator may manage settings.
    /// </summary>
    public bool CanEditExpirySettings => ExpirySettings is not null && canManageSettings;

    /// <summary>Whether anything sits on top of the page — so a surface beneath it backs out rather than reloads.</summary>
    public bool IsAnyDialogOpen => expirySettings?.IsOpen == true || LeaveQuestion.IsOpen;

    /// <summary>
    /// Whether nothing in the business carries batch or expiry — as opposed to a filter that merely
    /// emptied what was carried. Deciding it costs a second read, so it is only asked when the first
    /// one came back empty.
    /// </summary>
    public bool IsNothingTracked => nothingTracked && !IsRefused;

    /// <summary>Whether the operator may open the product catalogue.</summary>
    public bool CanOpenProducts => canOpenProducts;

    /// <summary>Whether the worklist itself is on screen. <c>false</c> while a batch is traced — the trace
    /// carries its own rows, so the two are shown one at a time rather than the trace pinned above a
    /// list it would have nothing in common with.</summary>
    public bool ShowsList => IsReady && !IsNothingTracked && !IsTracing;

    /// <summary>
    /// Whether the batch-number column and its view chip are shown at all — decided by the page
    /// just read. Hidden for a business that never keys a batch number: a column that is blank
    /// everywhere is not signal.
    /// </summary>
    public bool ShowsBatchColumn => last?.ShowsBatchNumbers == true;

    /// <summary>
    /// Whether the value column is shown at all — decided by the page just read. A row that has no
    /// cost leaves its own cell blank instead.
    /// </summary>
    public bool ShowsValueColumn => last?.ShowsCost == true;

    /// <summary>
    /// Whether the location column is shown at all — decided from whether the rows on screen hold more than
    /// one distinct place: a single-shop business would otherwise read the same cell on every row.
    /// </summary>
    public bool ShowsLocationColumn => Rows.Select(row => row.Location).Distinct(StringComparer.Ordinal).Skip(1).Any();

    /// <summary>
    /// Whether the view-chip row (date/batch group) is drawn at all. Tracks the batch column:
    /// grouping by batch number is meaningless for a business that never keys one.
    /// </summary>
    public bool ShowsViews => ShowsBatchColumn;

    /// <summary>
    /// The currency sign the summary tiles carry when they show values; empty when they show counts.
    /// </summary>
    public string TileAffix => ShowsValueColumn ? Affix.Text : string.Empty;

    /// <summary>
    /// Whether the detail pane is showing a trace rather than the worklist. Not <see cref="HasTrace"/>:
    /// a read that found nothing — or could not be guarded at all — still puts the operator in the
    /// trace's place, so the rows underneath would otherwise change with no sign of it happening.
    /// </summary>
    public bool IsTracing => trace is not null || traceNotice.Length > 0;

    /// <summary>Whether a trace is on screen — keeping the stage for it rather than the worklist.</summary>
    public bool HasTrace => trace is not null;

    /// <summary>
    /// The sentence that took the place of a trace that could not be read.
    /// </summary>
    public string TraceNotice => traceNotice;

    /// <summary>Whether <see cref="TraceNotice"/> has anything to say.</summary>
    public bool HasTraceNotice => traceNotice.Length > 0;

    /// <summary>Whether the traced batch can be written off: it has expired, the operator may adjust
    /// stock, and some of it is still held.</summary>
    public bool CanWriteOffTrace { get; private set; }

    /// <summary>Whether <see cref="OriginSupplier"/> or <see cref="OriginReceipt"/> has anything to say —
    /// the block draws only when one of them does.</summary>
    public bool HasOrigin { get; private set; }

    /// <summary>Whether a trace says which supplier refilled the batch.</summary>
    public bool HasSupplier => OriginSupplier.Length > 0;

    /// <summary>Whether a trace says which receipt refilled the batch.</summary>
    public bool HasReceipt => OriginReceipt.Length > 0;

    /// <summary>Whether a trace says when the batch was received.</summary>
    public bool HasReceivedOn => ReceivedOnText.Length > 0;

    /// <summary>
    /// Whether the movement rows are currently listed newest first — the default, matching what a
    /// stock-take wants and the order <see cref="ToggleMovementOrder"/> starts from.
    /// </summary>
    public bool MovementsNewestFirst => movementsNewestFirst;

    /// <summary>
    /// Whether the movement rows are currently listed oldest first — the exact opposite of
    /// <see cref="MovementsNewestFirst"/>, exposed separately so a binding can read either choice
    /// without inverting it.
    /// </summary>
    public bool MovementsOldestFirst => !movementsNewestFirst;

    /// <summary>
    /// Flips the order <see cref="Movements"/> shows its rows in, without asking the store again — the
    /// rows are built once when a trace is opened (<see cref="ResolveTrace"/>). Notifies both
    /// <see cref="MovementsNewestFirst"/> and <see cref="MovementsOldestFirst"/> so a two-way toggle
    /// bound to either one stays in step either way.
    /// </summary>
    public void ToggleMovementOrder()
    {
        movementsNewestFirst = !movementsNewestFirst;
        ShowMovements();
        Notify(nameof(MovementsNewestFirst));
        Notify(nameof(MovementsOldestFirst));
    }

    /// <summary>Whether there are any movements to show.</summary>
    public bool HasMovements => Movements.Count > 0;

    /// <summary>Whether there is anything still in hand to write off.</summary>
    public bool HasRemaining => RemainingStock.Count > 0;

    /// <summary>Whether any drawer override went out against this batch.</summary>
    public bool HasOverrides => Overrides.Count > 0;

    /// <summary>
    /// Opens onto the page's first window, tracing a batch afterwards when a route named one —
    /// awaited rather than fired, so a page opened onto one is never read as empty first.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // The list load is awaited before the routed trace opens. This way the trace's Redraw
        // lands on a page that has already been read.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        if (intent is { Kind: StockIntentKind.TraceBatch, BatchUid: { } openOn })
        {
            await TraceAsync(openOn, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>Reads the current window of the worklist.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Each load takes a new generation number. Loads are fired without being awaited from the
        // chip, view and pager setters, so two can overlap. Only the newest one may write its
        // result back.
        var generation = ++loadGeneration;
        var actor = actors.BeginActionAs();
        var request = Request(searched, filter, pageIndex, PageSize);
        // The search and filter are copied before the worker starts, so the empty-of-all decision
        // is judged against the request that was actually sent, not against whatever the fields
        // hold by the time the worker runs.
        var searchedAtStart = searched;
        var filterAtStart = filter;
        // The store read, the pack read and the "tracks nothing" probe all run off the UI thread.
        // ConfigureAwait(true) brings the rest of the method back to the captured context, because
        // everything after it touches bound collections and properties.
        var (read, emptyOfAll, offered, packLevels) = await Task.Run(
            async () =>
            {
                var read = await list.InvokeAsync(actor, request, cancellationToken).ConfigureAwait(false);

                // Stock on hand in packs for the products on this page, read on the same worker.
                var packLevels = packStock is not null && read.Verdict == GuardVerdict.Executed && read.Result is { } page
                    ? packStock.Read(page.Rows.Select(row => row.ProductUid))
                    : PackStockView.None;

                // A business with no batch tracking is carrying nothing at all — that second question is
                // only worth its query when the first one came back empty, and only then when nothing is
                // being searched for (a search that caught nothing is about the search, not the tracking).
                var emptyOfAll = read.Verdict == GuardVerdict.Executed
                    && read.Result is { TotalRows: 0 }
                    && searchedAtStart.Length == 0
                    && (filterAtStart == ExpiryListFilter.All || await HoldsNothingAsync(actor, cancellationToken).ConfigureAwait(false));
                // The host is asked on the worker whether it offers the threshold window. With no
                // host delegate the answer is always true, matching the constructor's starting
                // value.
                return (read, emptyOfAll, this.hostsExpirySettings?.Invoke() ?? true, packLevels);
            },
            cancellationToken).ConfigureAwait(true);
        // A newer load began while this one was on the worker, so this result describes a filter,
        // page or search that is no longer chosen. It is dropped whole, including its pack levels
        // and settings answer, rather than overwriting the newer state.
        if (generation != loadGeneration)
        {
            return;
        }

        // Pack labels are rebuilt from this load's levels before Redraw builds rows, so each row's
        // secondary quantity matches the page it sits on.
        packLabels = new PackStockLabels(packLevels, Formatter);
        settingsOffered = offered;
        // A refused or empty answer clears the previous page. Without this the old rows and tiles
        // would stay on screen beside a refusal. Clearing nothingTracked also stops a refusal from
        // being read as "nothing tracked".
        if (read.Verdict != GuardVerdict.Executed || read.Result is null)
        {
            last = null;
            nothingTracked = false;
            Refusal = read.Verdict == GuardVerdict.LicenceLocked
                ? Localiser.Text(AccessStringKeys.LockedBackOffice)
                : Localiser.Text(BatchesStringKeys.NotPermitted);
            Rows.Clear();
            Redraw();
            return;
        }

        Refusal = string.Empty;
        last = read.Result;
        // The page index is taken from the result rather than the request, so the pager shows the
        // page the store actually answered with.
        pageIndex = last.PageIndex;
        // Permissions are read from the actor this load ran as. The row write-off and catalogue
        // buttons therefore follow whoever is acting at the latest successful load.
        canAdjust = actor.Permissions.Has(Permissions.InventoryAdjust);
        canOpenProducts = actor.Permissions.Has(Permissions.ProductEdit);
        canManageSettings = actor.Permissions.Has(Permissions.SettingsManage);
        nothingTracked = emptyOfAll;
        Redraw();
    }

    /// <summary>
    /// Back on screen: registers the draft guard, and re-reads when this is not the first showing.
    /// </summary>
    void IPageLifecycle.OnShown(bool firstTime)
    {
        // The ??= keeps repeated showings from registering the draft guard twice. OnHidden
        // disposes the registration and sets it back to null, so the next showing registers
        // afresh.
        leaveRegistration ??= draftLeave?.Register(this);
        if (!firstTime)
        {
            // The first showing is loaded by StartAsync. Only later showings re-read here.
            _ = KeptPageRefresh.RunAsync(() => RefreshAsync());
        }
    }

    /// <summary>Away from screen — frees the draft slot.</summary>
    void IPageLifecycle.OnHidden()
    {
        leaveRegistration?.Dispose();
        leaveRegistration = null;
    }

    /// <summary>
    /// Re-reads the worklist and the open trace, when one is being looked at.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        // The open trace is re-read by its batch identifier after the list load, so both panes
        // reflect the same moment.
        if (trace is { } open)
        {
            await TraceAsync(open.Consignment.BatchUid, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Reads the current <see cref="SearchText"/> and resets the worklist to its first page —
    /// searching is a fresh reading, not a page of one already taken, so the selector goes back to
    /// the top rather than stranding an out-of-range <see cref="PageIndex"/> against a smaller match.
    /// </summary>
    public Task SearchAsync()
    {
        // The search is trimmed before it is stored, so whitespace alone counts as no search. That
        // matters for IsSearching and for the empty-of-all probe.
        searched = searchText.Trim();
        pageIndex = 0;
        return LoadAsync();
    }

    /// <summary>
    /// Opens the "what it came from, where it went" trace for a row's batch.
    /// </summary>
    public Task TraceRowAsync(ExpiryRowViewModel row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        return TraceAsync(row.BatchUid, cancellationToken);
    }

    /// <summary>Opens the "what it came from, where it went" trace for a batch by its identifier.</summary>
    public async Task TraceAsync(Guid batchUid, CancellationToken cancellationToken = default)
    {
        var actor = actors.BeginActionAs();
        var read = await traces.InvokeAsync(actor, batchUid, cancellationToken).ConfigureAwait(true);
        // When a read fails or is refused, the trace is replaced by a notice rather than the
        // worklist. IsTracing stays true, so the operator is not silently dropped back onto
        // different rows.
        if (read.Verdict != GuardVerdict.Executed || read.Result is not { } view)
        {
            trace = null;
            traceNotice = Localiser.Text(BatchesStringKeys.TraceUnavailable);
            Redraw();
            return;
        }

        // Adjust permission is re-read here too, so a trace opened after the list load checks
        // write-off rights against its own actor.
        canAdjust = actor.Permissions.Has(Permissions.InventoryAdjust);
        traceNotice = string.Empty;
        trace = view;
        Redraw();
    }

    /// <summary>Closes the pane.</summary>
    public Task CloseTraceAsync()
    {
        trace = null;
        traceNotice = string.Empty;
        Redraw();
        // Closing the trace reloads the list, because a write-off or other movement may have
        // happened while the trace was open.
        return LoadAsync();
    }

    /// <summary>
    /// Takes a batch out of stock, carrying its identity into the adjustment window so the audit
    /// names the batch and the worklist can re-read itself afterwards.
    /// </summary>
    public void WriteOff(ExpiryRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row that cannot be written off is ignored here too, in case a command fires despite
        // the button state.
        if (!row.CanWriteOff)
        {
            return;
        }

        Route(StockIntent.WriteOff(row.ProductUid, row.BatchUid));
    }

    /// <summary>
    /// Writes off the batch behind the open trace, without sending the operator back to its row.
    /// </summary>
    public void WriteOffTrace()
    {
        if (trace is not { } open || !CanWriteOffTrace)
        {
            return;
        }

        Route(StockIntent.WriteOff(open.Consignment.ProductUid, open.Consignment.BatchUid));
    }

    /// <summary>The settings header's label for its closed state.</summary>
    public string ExpirySettingsLabel { get; private set; } = string.Empty;

    /// <summary>Opens the threshold window from its remembered selection.</summary>
    public void OpenExpirySettings()
    {
        // This guard also covers the null case of the settings window, which is what makes the
        // following null-forgiving access hold.
        if (!CanEditExpirySettings)
        {
            return;
        }

        expirySettings!.Open();
        Redraw();
    }

    /// <summary>
    /// Backs out of whatever is open — the leave question first, otherwise the threshold window,
    /// which asks first when there is anything unsaved.
    /// </summary>
    public void DismissDialog()
    {
        // The leave question sits on top of the settings window, so it is dismissed first. Only
        // when it is not open is the settings window asked to close, and that window raises the
        // question itself if there is a draft.
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return;
        }

        expirySettings?.RequestClose();
    }

    /// <summary>Opens the product catalogue, warning when the host could not open it.</summary>
    public void OpenProducts()
    {
        // The warning fires only when the actor may open products and the host failed to open
        // them. Without the permission the call does nothing.
        if (canOpenProducts && !openProducts())
        {
            notifier.Warning(Localiser.Text(BatchesStringKeys.WriteOffUnavailable));
        }
    }

    private void Route(StockIntent target)
    {
        // The route delegate reports whether the host could open the target. A false result is
        // surfaced to the operator instead of being ignored.
        if (!route(target))
        {
            notifier.Warning(Localiser.Text(BatchesStringKeys.WriteOffUnavailable));
        }
    }

    private void NotifyDialog()
    {
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(ShowsSettings));
        Notify(nameof(DialogName));
    }

    /// <summary>
    /// Asks whether anything is tracked at all, by reading the unfiltered list one row deep and
    /// checking whether it holds no rows.
    /// </summary>
    private async Task<bool> HoldsNothingAsync(UserActor actor, CancellationToken cancellationToken)
    {
        // The probe asks for one row of the unfiltered, unsearched list, because only TotalRows
        // matters. A refused probe counts as "not empty", so a refusal never shows the "nothing
        // tracked" state.
        var probe = await list.InvokeAsync(actor, Request(string.Empty, ExpiryListFilter.All, 0, 1), cancellationToken).ConfigureAwait(true);
        return probe.Verdict == GuardVerdict.Executed && probe.Result is { TotalRows: 0 };
    }

    private ExpiryListRequest Request(string search, ExpiryListFilter chosen, int page, int size) => new()
    {
        Order = order,
        Filter = chosen,
        Search = search,
        PageIndex = page,
        PageSize = size,
    };

    /// <inheritdoc/>
    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        SearchPlaceholder = Localiser.Text(BatchesStringKeys.Search);
        SearchName = Localiser.Text(BatchesStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(BatchesStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        EscapeKey = Localiser.Text(BatchesStringKeys.KeyEscape);
        ChipsName = Localiser.Text(BatchesStringKeys.Chips);
        ViewsName = Localiser.Text(BatchesStringKeys.Views);
        ExpiredLabel = Localiser.Text(BatchesStringKeys.TileExpired);
        NearLabel = Localiser.Text(BatchesStringKeys.TileNear);
        ColumnProduct = Localiser.Text(BatchesStringKeys.ColumnProduct);
        ColumnBatch = Localiser.Text(BatchesStringKeys.ColumnBatch);
        ColumnExpires = Localiser.Text(BatchesStringKeys.ColumnExpires);
        ColumnTimeLeft = Localiser.Text(BatchesStringKeys.ColumnTimeLeft);
        ColumnLocation = Localiser.Text(BatchesStringKeys.ColumnLocation);
        ColumnOnHand = Localiser.Text(BatchesStringKeys.ColumnOnHand);
        ColumnValue = Localiser.Text(BatchesStringKeys.ColumnValue);
        ColumnStatus = Localiser.Text(BatchesStringKeys.ColumnStatus);
        TraceLabel = Localiser.Text(BatchesStringKeys.RowTrace);
        WriteOffLabel = Localiser.Text(BatchesStringKeys.RowWriteOff);
        NothingHeading = Localiser.Text(BatchesStringKeys.NothingHeading);
        NothingText = Localiser.Text(BatchesStringKeys.NothingText);
        NothingOpenProducts = Localiser.Text(BatchesStringKeys.NothingOpenProducts);
        TraceBackText = Localiser.Text(BatchesStringKeys.TraceBack);
        TraceWriteOffLabel = Localiser.Text(BatchesStringKeys.TraceWriteOff);
        CameFromHeading = Localiser.Text(ReportsStringKeys.BatchTraceCameFrom);
        WentToHeading = Localiser.Text(ReportsStringKeys.BatchTraceWentTo);
        RemainsHeading = Localiser.Text(ReportsStringKeys.BatchTraceRemains);
        OverridesHeading = Localiser.Text(ReportsStringKeys.BatchTraceOverrides);
        OriginUnknownNotice = Localiser.Text(ReportsStringKeys.BatchTraceOriginUnknown);
        NoMovementsNotice = Localiser.Text(ReportsStringKeys.BatchTraceNoMovements);
        NoneLeftNotice = Localiser.Text(ReportsStringKeys.BatchTraceNoneLeft);
        NoOverridesNotice = Localiser.Text(ReportsStringKeys.BatchTraceNoOverrides);
        SupplierLabel = Localiser.Text(ReportsStringKeys.BatchTraceSupplier);
        ReceiptLabel = Localiser.Text(ReportsStringKeys.BatchTraceReceipt);
        ReceivedOnLabel = Localiser.Text(ReportsStringKeys.BatchTraceReceivedOn);
        ExpiresLabel = Localiser.Text(BatchesStringKeys.TraceExpires);
        TraceFootnote = Localiser.Text(BatchesStringKeys.TraceFootnote);
        ColumnWhen = Localiser.Text(BatchesStringKeys.ColumnWhen);
        ColumnWhat = Localiser.Text(BatchesStringKeys.ColumnWhat);
        ColumnWhere = Localiser.Text(BatchesStringKeys.ColumnWhere);
        ColumnDocument = Localiser.Text(BatchesStringKeys.ColumnDocument);
        ColumnCustomer = Localiser.Text(BatchesStringKeys.ColumnCustomer);
        ColumnQuantity = Localiser.Text(BatchesStringKeys.ColumnQuantity);
        ExpirySettingsLabel = Localiser.Text(ExpirySettingsStringKeys.Open);
        expirySettings?.Refresh();
        ResolveWindow();
        ResolveTiles();
        ReconcileChips();
        ReconcileRows();
        ResolveTrace();
        ResolveEmpty();
    }

    private void ResolveWindow()
    {
        // The lead names both thresholds: the near-expiry days for expiry-only stock and for
        // batch-tracked stock.
        WindowLead = Localiser.Text(BatchesStringKeys.WindowLead, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["expiry"] = Formatter.Count(StockListComputation.NearExpiryDaysFor(batchTracked: false)),
            ["batch"] = Formatter.Count(StockListComputation.NearExpiryDaysFor(batchTracked: true)),
        });
        WindowText = Localiser.Text(BatchesStringKeys.WindowText);
    }

    private void ResolveTiles()
    {
        // With no page read, the tiles are blanked rather than showing zero, which would claim
        // there is nothing expired.
        var totals = last?.Tiles;
        if (totals is null)
        {
            NearDescription = NearText = ExpiredDescription = ExpiredText = string.Empty;
            return;
        }

        // Values replace counts only when the page shows cost and both totals carry a value. If
        // either is missing, both tiles fall back to counts so they stay comparable.
        if (last?.ShowsCost == true && totals.ExpiredValue is { } expired && totals.NearExpiryValue is { } nearValue)
        {
            ExpiredText = Formatter.AmountPlain(expired);
            NearText = Formatter.AmountPlain(nearValue);
            ExpiredDescription = Counted(BatchesStringKeys.TileExpiredValue, totals.ExpiredCount);
            NearDescription = Counted(BatchesStringKeys.TileNearValue, totals.NearExpiryCount);
            return;
        }

        ExpiredText = Formatter.Count(totals.ExpiredCount);
        NearText = Formatter.Count(totals.NearExpiryCount);
        ExpiredDescription = Localiser.Text(BatchesStringKeys.TileExpiredCount);
        NearDescription = Localiser.Text(BatchesStringKeys.TileNearCount);
    }

    private void ReconcileChips()
    {
        reconciling = true;
        try
        {
            var totals = last?.Tiles;
            // Chip counts stay blank until a page has been read. This way a refused or unloaded
            // list shows no numbers instead of zeros.
            var expiredCount = totals is null ? string.Empty : Formatter.Count(totals.ExpiredCount);
            var nearCount = totals is null ? string.Empty : Formatter.Count(totals.NearExpiryCount);

            Chips.Clear();
            Chips.Add(new ChipOption(
                KeyOf(ExpiryListFilter.NeedsAction),
                Localiser.Text(BatchesStringKeys.ChipNeeds),
                totals is null ? string.Empty : Formatter.Count(totals.ExpiredCount + totals.NearExpiryCount),
                StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(ExpiryListFilter.Expired), Localiser.Text(BatchesStringKeys.ChipExpired), expiredCount, StatTone.Danger));
            Chips.Add(new ChipOption(KeyOf(ExpiryListFilter.NearExpiry), Localiser.Text(BatchesStringKeys.ChipNear), nearCount, StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(ExpiryListFilter.All), Localiser.Text(BatchesStringKeys.ChipAll), string.Empty, StatTone.Neutral));
            // Every filter value has a chip, so First always finds one. The field is set directly
            // so the setter's reload logic is bypassed.
            selectedChip = Chips.First(chip => FilterOf(chip.Key) == filter);

            Views.Clear();
            Views.Add(new ChipOption(ViewDateKey, Localiser.Text(BatchesStringKeys.ViewDate), string.Empty, StatTone.Neutral));
            Views.Add(new ChipOption(ViewBatchKey, Localiser.Text(BatchesStringKeys.ViewBatch), string.Empty, StatTone.Neutral));
            selectedView = Views.First(view => view.Key == (order == ExpiryListOrder.ByBatch ? ViewBatchKey : ViewDateKey));
        }
        finally
        {
            reconciling = false;
        }

        Notify(nameof(SelectedChip));
        Notify(nameof(SelectedView));
    }

    private void ReconcileRows()
    {
        if (last is null)
        {
            Rows.Clear();
            return;
        }

        KeptPageRefresh.Replace(Rows, [.. last.Rows.Select(ToRow)]);
    }

    private ExpiryRowViewModel ToRow(ExpiryListRow row)
    {
        // The arms are checked in order, so an expired row is never labelled near expiry. A row
        // with no date and neither flag set reads as "no date" rather than "fresh".
        var (status, statusTone) = row switch
        {
            { IsExpired: true } => (BatchesStringKeys.StatusExpired, StatusTone.Danger),
            { IsNearExpiry: true } => (BatchesStringKeys.StatusNear, StatusTone.Warn),
            { ExpiresOn: null } => (BatchesStringKeys.StatusNoDate, StatusTone.Neutral),
            _ => (BatchesStringKeys.StatusFresh, StatusTone.Positive),
        };

        return new ExpiryRowViewModel(
            row.BatchUid,
            row.ProductUid,
            row.ProductName,
            row.Sku.Length > 0 ? row.Sku : Localiser.Text(BatchesStringKeys.NoSku),
            row.BatchNo,
            row.ExpiresOn is { } expires ? Formatter.BusinessDate(expires) : Localiser.Text(BatchesStringKeys.NoDate),
            TimeLeft(row.DaysRemaining),
            row.IsExpired,
            row.LocationName,
            Formatter.Quantity(row.Quantity),
            row.Value is { } cost ? Formatter.AmountPlain(cost) : string.Empty,
            Localiser.Text(status),
            statusTone,
            row.Tracking == TalroVia.Application.Inventory.TrackingKind.Batch
                ? TalroVia.Presentation.Views.TrackingKind.Batch
                : TalroVia.Presentation.Views.TrackingKind.Expiry,
            Localiser.Text(
                row.Tracking == TalroVia.Application.Inventory.TrackingKind.Batch
                    ? StockStringKeys.TrackingBatch
                    : StockStringKeys.TrackingExpiry),
            CanWriteOff: row.IsExpired && canAdjust,
            QuantityPacks: packLabels.SecondaryOf(row.ProductUid, row.Quantity));
    }

    /// <summary>
    /// Negative days read as time ago, so -3 becomes "3 days ago". Zero reads as today, and null
    /// leaves the cell blank.
    /// </summary>
    private string TimeLeft(int? days) => days switch
    {
        null => string.Empty,
        < 0 => Counted(BatchesStringKeys.DaysAgo, -days.Value),
        0 => Localiser.Text(BatchesStringKeys.Today),
        _ => Counted(BatchesStringKeys.DaysLeft, days.Value),
    };

    /// <summary>
    /// Shows the retained movements in the panel's current order (<see cref="movementsNewestFirst"/>),
    /// reusing the rows already built by <see cref="ResolveTrace"/>. Clears first so toggling the
    /// order between the two sorts is a straight reorder, not a duplicate.
    /// </summary>
    private void ShowMovements()
    {
        Movements.Clear();
        // The list is wrapped in AsReadOnly so Reverse resolves to the LINQ extension, which
        // yields a reversed sequence. List<T>.Reverse() would instead reorder traceMovements in
        // place and return nothing.
        System.Collections.Generic.IEnumerable<BatchMovementRowViewModel> ordered = movementsNewestFirst
            ? traceMovements.AsReadOnly().Reverse()
            : traceMovements;
        foreach (var row in ordered)
        {
            Movements.Add(row);
        }
    }

    private void ResolveTrace()
    {
        // Every Resolve, and so every Redraw, rebuilds the movement rows and puts the order back
        // to newest first. Only ToggleMovementOrder changes it between redraws.
        traceMovements.Clear();
        movementsNewestFirst = true;
        Notify(nameof(MovementsNewestFirst));
        Notify(nameof(MovementsOldestFirst));
        Movements.Clear();
        RemainingStock.Clear();
        Overrides.Clear();
        HasOrigin = false;
        TraceBadge = TraceAside = TraceTitle = ExpiresText = ReceivedOnText = OriginReceipt = OriginSupplier = string.Empty;
        CanWriteOffTrace = false;
        MovementsCaption = string.Empty;
        if (trace is not { } open)
        {
            return;
        }

        var now = today();
        var batch = open.Consignment;
        // This is the signed number of whole days from today to the expiry date. It is negative
        // once the date has passed: expiring on day 10 and read on day 12 gives -2. It is null
        // when the batch carries no date.
        var daysLeft = batch.ExpiresOn is { } expires ? expires.DayNumber - now.DayNumber : (int?)null;
        TraceTitle = batch.BatchNo.Length > 0
            ? Localiser.Text(BatchesStringKeys.TraceTitle, new Dictionary<string, string>(StringComparer.Ordinal) { ["batch"] = batch.BatchNo })
            : Localiser.Text(BatchesStringKeys.TraceDated, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["product"] = batch.ProductName,
                ["date"] = batch.ExpiresOn is { } dated ? Formatter.BusinessDate(dated) : Localiser.Text(BatchesStringKeys.NoDate),
            });
        // The expired badge appears only once the date has passed. A batch expiring today has
        // daysLeft 0 and is not marked expired.
        TraceBadge = daysLeft is < 0 ? Localiser.Text(BatchesStringKeys.TraceExpired) : string.Empty;
        TraceAside = Localiser.Text(BatchesStringKeys.TraceMeta, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["product"] = batch.ProductName,
            ["left"] = TimeLeft(daysLeft),
        });
        ExpiresText = batch.ExpiresOn is { } date ? Formatter.BusinessDate(date) : Localiser.Text(BatchesStringKeys.NoDate);
        OriginSupplier = open.Origin.SupplierName;
        OriginReceipt = open.Origin.ReceiptReference;
        // The origin block draws when either the supplier or the receipt is known. The received
        // date alone does not make it draw.
        HasOrigin = OriginSupplier.Length > 0 || OriginReceipt.Length > 0;
        ReceivedOnText = open.Origin.ReceivedOn is { } received ? Formatter.BusinessDate(received) : string.Empty;

        // The most recent movements are the ones a stock-take is about, so a deep batch keeps
        // only its latest ones — and the ordering before the cut is kept, so reading down the
        // list still reads in the order the store recorded it.
        var shown = open.Movements.Count <= MovementLimit
            ? open.Movements
            : ([.. open.Movements.Skip(open.Movements.Count - MovementLimit)]);
        traceMovements.AddRange(shown.Select(each => BatchTraceRows.Movement(each, Localiser, Formatter)));
        ShowMovements();
        foreach (var stock in open.Remaining)
        {
            RemainingStock.Add(BatchTraceRows.Remaining(stock, Formatter));
        }

        foreach (var entry in open.Overrides)
        {
            Overrides.Add(BatchTraceRows.Override(entry, Localiser, Formatter, userName));
        }

        // The caption compares the full count with the kept count. When rows were cut it says
        // "latest 100 of 130", and otherwise it gives the plain count of rows shown.
        MovementsCaption = open.Movements.Count > shown.Count
            ? Localiser.Text(BatchesStringKeys.TraceMovementsLatest, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["shown"] = Formatter.Count(shown.Count),
                ["count"] = Formatter.Count(open.Movements.Count),
            })
            : Counted(BatchesStringKeys.TraceMovements, traceMovements.Count);
        // Writing off from the trace needs all three at once: the date has passed, the actor may
        // adjust stock, and at least one place still holds some of the batch.
        CanWriteOffTrace = daysLeft is < 0 && canAdjust && RemainingStock.Count > 0;
    }

    private void ResolveEmpty()
    {
        // Empty text is shown only after a successful read that returned no rows. A search that
        // caught nothing names the term, and otherwise the message follows the current filter.
        EmptyText = last is null || last.TotalRows > 0
            ? string.Empty
            : searched.Length > 0
                ? Localiser.Text(BatchesStringKeys.EmptySearch, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["term"] = searched,
                })
                : Localiser.Text(filter switch
                {
                    ExpiryListFilter.Expired => BatchesStringKeys.EmptyExpired,
                    ExpiryListFilter.NearExpiry => BatchesStringKeys.EmptyNear,
                    ExpiryListFilter.All => BatchesStringKeys.EmptyAll,
                    _ => BatchesStringKeys.EmptyNeeds,
                });
    }

    /// <summary>Everything reads at once: tiles, chips and rows speak for the current filter as a whole.</summary>
    private void Redraw()
    {
        Resolve();
        // An empty property name tells bindings that every property may have changed. This is
        // needed because Resolve rewrote dozens of labels without notifying each one.
        Notify(string.Empty);
        // Which columns show, against the ones last laid out (the page just read has already replaced
        // the one before it), so the layout is only remeasured when that moved.
        var after = (ShowsBatchColumn, ShowsLocationColumn, ShowsValueColumn);
        if (laidOut != after)
        {
            laidOut = after;
            LayoutChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The count is passed both as the plural selector and as the formatted "count" placeholder, so
    /// the wording and the digits always agree.
    /// </summary>
    private string Counted(ResourceKey key, int count) => Localiser.Plural(
        key,
        count,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(count) });

    /// <summary>
    /// KeyOf and FilterOf must round-trip. Any unknown key falls back to Needs, which is also the
    /// page's default filter.
    /// </summary>
    private static string KeyOf(ExpiryListFilter value) => value switch
    {
        ExpiryListFilter.Expired => "expired",
        ExpiryListFilter.NearExpiry => "near",
        ExpiryListFilter.All => "all",
        _ => "needs",
    };

    private static ExpiryListFilter FilterOf(string key) => key switch
    {
        "expired" => ExpiryListFilter.Expired,
        "near" => ExpiryListFilter.NearExpiry,
        "all" => ExpiryListFilter.All,
        _ => ExpiryListFilter.NeedsAction,
    };
}
