/*
 * Runs the suppliers page. LoadAsync reads the supplier directory off the UI thread, together with
 * the coordinator standing, then each supplier's activity and either the money overview or the
 * shop facts. It turns them into allRows, and Rebuild slices the chip-filtered rows into Rows one
 * page at a time. Opening a supplier replaces the list in place: ReadSupplierAsync reads the
 * supplier, its money page, receipts and products and builds the tabs, and the account tab is read
 * only when it is first selected. Two counters, generation for the list and supplierGeneration for
 * the open supplier, let only the newest request's answer change state. Editor events feed back
 * into reloading the list and reopening the supplier.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Suppliers;

/// <summary>
/// The suppliers page: who sells to the shop, and what the shop owes them.
///
/// The list is one view: stat tiles, the All / Owed / Clear chips, the search box
/// and the table, in pages of 20. A supplier opens into the same page, in its
/// place: a money line, the order, pay and receive actions, tabs for what was
/// bought, what they sell and their account, and Edit and Archive.
///
/// A terminal that does not originate writes gets the coordinator's notice at the
/// top and cannot add, edit or archive suppliers.
///
/// [OpenOnLoad] opens a supplier once the list has loaded. Coming back to the page
/// reads the list again, and the open supplier with it.
/// </summary>
public sealed partial class SuppliersPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDraftSource, IDisposable
{
    /// <summary>
    /// Rows per table page. PageCount rounds up, so 41 filtered rows make (41 + 19) / 20 = 3 pages,
    /// and the last page holds one row.
    /// </summary>
    public const int PageSize = 20;

    /// <summary>
    /// Caps every directory read, including the one in CountActiveAsync, so the rows, the chip
    /// counts and the active count are all taken from at most 500 suppliers.
    /// </summary>
    private const int DirectoryLimit = 500;

    /// <summary>
    /// Chip keys, compared by value in FilteredRows and when LoadAsync carries the chosen chip
    /// across a reload. Any key other than owed or clear falls through to the whole list.
    /// </summary>
    private const string ChipAllKey = "all";
    private const string ChipOwedKey = "owed";
    private const string ChipClearKey = "clear";
    /// <summary>
    /// The key of the tab that is read lazily. SelectedTabIndex looks for this key with a null
    /// table before it starts LoadAccountAsync.
    /// </summary>
    private const string AccountKey = "account";

    /// <summary>
    /// The debounce pause. DebouncedAsync waits this long after the last keystroke before it runs
    /// the find.
    /// </summary>
    private static readonly TimeSpan TypingPause = TimeSpan.FromMilliseconds(350);

    private readonly SupplierAdministration administration;
    private readonly ISuppliersPageSources sources;
    private readonly ISupplierMoneySlice? money;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    /// <summary>
    /// Called on each use instead of being captured once, so the permission checks and the reads go
    /// by whoever is signed in at that moment. A null result means no user.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// Hands a purchases intent to the navigation. False means nothing took it, and Order, Pay,
    /// Receive and OpenRow pass that result on.
    /// </summary>
    private readonly Func<PurchasesIntent, bool> route;
    /// <summary>
    /// Tells whether a destination may be opened. It gates CanOrder, CanPay and CanReceive, and
    /// OpenIf uses it to decide whether a receipt row gets a link.
    /// </summary>
    private readonly Func<NavigationDestination, bool> canOpen;
    private readonly Func<DateOnly> today;

    /// <summary>
    /// Optional. Passed to OffThreadStanding for every load and to the editor. With it absent,
    /// standing comes from whatever OffThreadStanding returns for null.
    /// </summary>
    private readonly IWriteOwnershipQuery? writeOwnership;
    private readonly DraftLeaveGuard? draftLeave;
    /// <summary>
    /// Held while the page is shown, so the draft guard can ask the editor before leaving. OnShown
    /// sets it at most once, and OnHidden and Dispose release it.
    /// </summary>
    private IDisposable? draftRegistration;

    /// <summary>
    /// The full, unpaged rows of the last successful load. The chips, FilteredRows and the paging
    /// all work from this list, so changing a chip or a page needs no new read.
    /// </summary>
    private readonly List<SupplierListRow> allRows = [];
    /// <summary>
    /// The token source for the pending debounce. Each keystroke cancels and disposes the old one
    /// before it makes a new one.
    /// </summary>
    private CancellationTokenSource? typing;

    /// <summary>
    /// Stays Solo until the first standing read is adopted. CanAdd and MayArchive read
    /// ThisTerminalOriginates from it.
    /// </summary>
    private CoordinatorStanding standing = CoordinatorStanding.Solo;
    private IReadOnlyList<SummaryTileItem> tiles = [];
    private IReadOnlyList<ChipOption> chips = [];
    private ChipOption? selectedChip;
    private string searchText = string.Empty;
    /// <summary>
    /// The trimmed term the table was last loaded with, as opposed to searchText, which holds every
    /// keystroke. Only SearchAsync and the end of the typing pause copy one into the other.
    /// </summary>
    private string searched = string.Empty;
    private bool showArchived;
    private bool showsOwed;
    /// <summary>
    /// The active supplier count shown on the suppliers tile and handed to the money overview. It
    /// is kept across finds so that the tile does not shrink to a find's results.
    /// </summary>
    private int totalSuppliers;
    private int pageIndex;
    /// <summary>
    /// Numbers list loads. LoadAsync takes a new number, Debounce and Dispose bump it, and a load
    /// writes its results only while its number is still the current one.
    /// </summary>
    private int generation;
    private string refusal = string.Empty;
    private string emptyText = string.Empty;
    private bool disposed;
    private bool isBusy;
    /// <summary>
    /// Becomes true after the first successful load. IsEmptyShop waits on it, and while it is false
    /// a find triggers a separate unfiltered count.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// A supplier waiting to be opened. The next successful load consumes it and clears it, so it
    /// opens only once.
    /// </summary>
    private Guid? openOnLoad;

    // The supplier open on the page, its money reading and the tab it is on. Only
    // the last request's answer lands; supplierGeneration numbers the requests.
    private Supplier? current;
    private SupplierMoneyPage? moneyPage;
    private int selectedTabIndex;
    /// <summary>
    /// Numbers supplier reads. ReadSupplierAsync takes a new number, BackToList bumps it to drop
    /// reads still in flight, and LoadAccountAsync checks the number it began with.
    /// </summary>
    private int supplierGeneration;

    public SuppliersPageViewModel(
        SupplierAdministration administration,
        ISuppliersPageSources sources,
        ISupplierMoneySlice? money,
        ILocaliser localiser,
        IValueFormatter formatter,
        Currency currency,
        INotifier notifier,
        Func<UserActor?> actor,
        Func<PurchasesIntent, bool> route,
        Func<NavigationDestination, bool> canOpen,
        Func<DateOnly> today,
        Func<DateTimeOffset> now,
        IWriteOwnershipQuery? writeOwnership = null,
        DraftLeaveGuard? draftLeave = null)
    {
        // `now` is checked here but is only passed on to the editor.
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(canOpen);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(now);

        this.administration = administration;
        this.sources = sources;
        this.money = money;
        this.localiser = localiser;
        this.formatter = formatter;
        this.notifier = notifier;
        this.actor = actor;
        this.route = route;
        this.canOpen = canOpen;
        this.today = today;
        this.writeOwnership = writeOwnership;
        this.draftLeave = draftLeave;

        PageKeys = new PageKeys(localiser, null, SalesCommand.PageFind, SalesCommand.PageNew);

        // The editor shares the services and the write ownership query with the page. Its events
        // are the only way its outcomes reach the list.
        Editor = new SupplierEditorViewModel(administration, money, localiser, formatter, currency,
            actor, now, notifier, writeOwnership);
        // All three handlers run without being awaited. A new supplier reloads the list and then
        // opens; a save reopens the saved supplier; choosing an existing match opens that
        // supplier.
        Editor.Created += (_, created) => _ = OnCreatedAsync(created);
        Editor.Saved += (_, saved) => _ = OnSavedAsync(saved);
        Editor.ExistingChosen += (_, uid) => _ = OpenSupplierAsync(uid);
        // Closing the editor refreshes every binding and gives focus back to the find box. Opening
        // it only refreshes the bindings.
        Editor.Closed += (_, _) => { Notify(string.Empty); FindFocusRequested?.Invoke(this, EventArgs.Empty); };
        Editor.Opened += (_, _) => Notify(string.Empty);

        // Fills the words before the first binding. Editor is already set, so its Refresh runs,
        // and current is null, so no supplier is read yet.
        Resolve();
    }

    /// Raised when the find box should take focus: the editor closed, or the page
    /// went back to the list.
    public event EventHandler? FindFocusRequested;

    // The words the page paints in, resolved from the localiser.
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public string KeyEscape { get; private set; } = string.Empty;
    public string KeyNew { get; private set; } = string.Empty;
    public string KeyFind { get; private set; } = string.Empty;

    public BatchCollection<SupplierListRow> Rows { get; } = new BatchCollection<SupplierListRow>();

    public PageKeys PageKeys { get; }

    /// The form that creates and edits a supplier.
    public SupplierEditorViewModel Editor { get; }

    /// <summary>The table's headings and chrome text for this screen.</summary>
    public TableChromeText TableChrome { get; private set; }

    /// The formatter the page's figures are written with.
    public IValueFormatter Formatter => formatter;

    /// The money's two sides, spelt out beside every figure rather than left to a
    /// colour.
    public MoneyAffix Mark => MoneyAffix.From(formatter);

    /// A debounced find box. Every keystroke restarts the pause; the request that
    /// started last is the one that paints.
    public string SearchText
    {
        get => searchText;
        set
        {
            // Null is stored as empty. The ordinal comparison means that setting the same text
            // again starts no new pause or read.
            var next = value ?? string.Empty;
            if (string.Equals(searchText, next, StringComparison.Ordinal)) return;
            searchText = next;
            Debounce();
        }
    }

    /// Whether the table is showing a find.
    public bool IsSearching => searched.Length > 0;

    public bool ShowArchived
    {
        get => showArchived;
        set
        {
            // Switching archived suppliers on or off goes back to the first page and reads the
            // directory again, because the query itself changes.
            if (showArchived == value) return;
            showArchived = value;
            pageIndex = 0;
            Notify();
            _ = LoadAsync();
        }
    }

    public IReadOnlyList<SummaryTileItem> Tiles => tiles;
    /// <summary>
    /// Tiles hide on a refusal even if a list is kept, and hide while a supplier is open. Chips
    /// further need the money overview and a shop that has suppliers.
    /// </summary>
    public bool HasTiles => tiles.Count > 0 && !IsRefused;
    public bool ShowsTiles => HasTiles && !IsSupplierOpen;
    public IReadOnlyList<ChipOption> Chips => chips;
    public bool ShowsChips => showsOwed && !IsRefused && !IsEmptyShop && !IsSupplierOpen;

    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // A null chip or the chip already chosen is ignored. Otherwise the rows are filtered
            // again from allRows with no new read, starting at page one.
            if (value is null || selectedChip?.Key == value.Key) return;
            selectedChip = value;
            pageIndex = 0;
            Rebuild();
            NotifyState();
        }
    }

    /// Whether the money overview was read, so the rows carry what is owed and the
    /// chips apply.
    public bool ShowsOwed => showsOwed;

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Clamped to the pages that exist. With 3 pages, 7 becomes 2 and -1 becomes 0, and
            // with no rows at all every value becomes 0.
            var next = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (pageIndex == next) return;
            pageIndex = next;
            RebuildPage();
            Notify(nameof(PageIndex));
        }
    }

    /// <summary>
    /// Runs the chip filter on each read, so it always matches the current chip and allRows.
    /// </summary>
    public int TotalRows => FilteredRows().Count();
    /// <summary>
    /// Never below 1, so an empty table still has page index 0, and Rebuild's clamp to PageCount -
    /// 1 stays valid.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalRows + PageSize - 1) / PageSize);

    public string EmptyText => emptyText;

    public bool IsBusy => isBusy;

    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    /// The shop that has never taken a supplier in.
    public bool IsEmptyShop => loaded
        && totalSuppliers == 0
        && allRows.Count == 0
        && searched.Length == 0
        && !showArchived
        && !IsRefused;

    /// Whether the table has anything to paint: not while a supplier is open over
    /// it, not on the empty shop, not on a refusal.
    public bool ShowsList => !IsSupplierOpen && !IsEmptyShop && !IsRefused;

    /// Whether the find bar shows: not while a supplier is open, not on a refusal.
    public bool ShowsFindBar => !IsSupplierOpen && !IsRefused;

    /// Whether this terminal can take a supplier in: it must originate writes and
    /// the user must hold the permission.
    public bool CanAdd => standing.ThisTerminalOriginates
        && (actor()?.Permissions.Has(Permissions.SupplierCreate) ?? false);

    /// <summary>
    /// Rewritten by AdoptStanding on every load, including the loads that end in a refusal.
    /// </summary>
    public string CoordinatorNotice { get; private set; } = string.Empty;
    public bool HasCoordinatorNotice => CoordinatorNotice.Length > 0;
    public bool IsAnyDialogOpen => Editor.IsOpen;

    /// Asks to open a supplier once the list has loaded.
    public void OpenOnLoad(Guid supplierUid) => openOnLoad = supplierUid;

    /// <summary>
    /// Loads may overlap. Each one takes a generation number, and after every await it stops if the
    /// page was disposed or a newer load began, so only the latest load changes rows, tiles or
    /// chips.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed) return;
        // Started before the generation bump and awaited later, so the standing read runs while
        // the directory is being read.
        var standingRead = OffThreadStanding.ReadAsync(writeOwnership, cancellationToken);

        var mine = ++generation;
        isBusy = true;
        NotifyState();
        try
        {
            var who = actor();
            // With no signed-in user, the standing is still adopted, so the coordinator notice
            // shows, and the page is refused as permission denied.
            if (who is null)
            {
                AdoptStanding(await standingRead.ConfigureAwait(true));
                Refuse(GuardVerdict.PermissionDenied);
                return;
            }

            // The term and the archived flag are captured now, so a change made during the awaits
            // cannot mix into this load's results.
            var term = searched;
            var includeArchived = showArchived;

            // The coordinator standing is read alongside the directory.
            var found = await Task.Run(
                () => administration.Directory.InvokeAsync(
                    who, new SupplierDirectoryQuery(term, includeArchived, DirectoryLimit), cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // Awaited after the directory read, which runs in Task.Run. ConfigureAwait(true)
            // brings each continuation back to the captured context before page state is touched.
            var directory = await standingRead.ConfigureAwait(true);

            if (disposed || mine != generation) return;

            // The standing is adopted before the verdict check, so a refused list still gets the
            // right notice and the right CanAdd.
            AdoptStanding(directory);

            if (found.Verdict != GuardVerdict.Executed)
            {
                Refuse(found.Verdict);
                return;
            }

            var suppliers = found.Result.Items;
            // Without a find, the full list is at hand, so only its active suppliers are counted.
            // With a find before the first load, a separate unfiltered read supplies the count.
            // With a find after a load, the earlier count is kept, so the tiles do not
            // shrink to the find's results.
            if (term.Length == 0)
            {
                // Archived suppliers, which come back when ShowArchived is on, are left out of the
                // count.
                totalSuppliers = suppliers.Count(s => s.Status == SupplierStatus.Active);
            }
            else if (!loaded)
            {
                totalSuppliers = await CountActiveAsync(who, cancellationToken).ConfigureAwait(true);
            }

            // Activity is read once for the whole list and keyed by supplier Uid. RowOf looks each
            // supplier up in it.
            var activity = await Task.Run(
                () => sources.Activity(suppliers.Select(s => s.Uid).ToList()),
                cancellationToken).ConfigureAwait(true);

            SupplierMoneyOverview? overview = null;
            // The overview is read only where a money slice exists and this user can see it. It
            // also receives the active count for its own tiles.
            if (money is not null && money.CanSee(who))
            {
                overview = await money.ReadOverviewAsync(who, totalSuppliers, cancellationToken).ConfigureAwait(true);
            }

            // Shop facts are read only when there is no overview, because the tiles come from one
            // or the other and never both.
            SupplierShopFacts? shop = overview is null
                ? await sources.ShopFactsAsync(who, today(), cancellationToken).ConfigureAwait(true)
                : null;

            // Checked again because several awaits have passed since the last check.
            if (disposed || mine != generation) return;

            // A successful load clears any earlier refusal, so a page that was refused recovers on
            // the next load that succeeds.
            refusal = string.Empty;
            showsOwed = overview is not null;

            allRows.Clear();
            foreach (var supplier in suppliers)
            {
                allRows.Add(RowOf(supplier, activity, overview));
            }

            tiles = overview is null ? NonMoneyTiles(shop) : overview.Tiles;
            chips = showsOwed ? ChipsOf() : [];
            // Keeps the chosen chip by key across reloads, and otherwise falls back to the first
            // chip, All. Without the overview there are no chips, and the selection becomes null,
            // so FilteredRows shows every row.
            selectedChip = chips.Count > 0
                ? chips.FirstOrDefault(c => c.Key == selectedChip?.Key) ?? chips[0]
                : null;

            loaded = true;
            Rebuild();

            if (openOnLoad is { } opening)
            {
                openOnLoad = null;

                // The list is painted first; the supplier then opens over it.
                isBusy = false;
                // The finally block below sets isBusy to false again and notifies, but only if no
                // newer load began while the supplier was being read.
                await OpenSupplierAsync(opening).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // a newer request has taken over
        }
        catch (Exception ask) when (ask is not OutOfMemoryException)
        {
            if (disposed || mine != generation) return;
            // A failure keeps the rows, tiles and chips of the previous load and only warns. A
            // cancelled load warns about nothing.
            notifier.Warning(localiser.Text(SuppliersPageStringKeys.Failed));
            NotifyState();
        }
        finally
        {
            // Only the current load may clear the busy flag. A stale load that finishes late
            // leaves the newer load's busy state alone.
            if (!disposed && mine == generation)
            {
                isBusy = false;
                NotifyState();
            }
        }
    }

    private void AdoptStanding(CoordinatorStanding read)
    {
        standing = read;
        // The notice is derived again from each standing that is read, and HasCoordinatorNotice
        // follows its length.
        CoordinatorNotice = CoordinatorSentence.For(standing, localiser);
    }

    /// <summary>
    /// Reads the list again and, when a supplier is open and the editor is not,
    /// that supplier's page too.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (disposed) return;
        // The list load is started but not awaited here, so it overlaps the supplier read. Both
        // are awaited before RefreshAsync completes.
        var list = LoadAsync(cancellationToken);
        // The open supplier is read again only while the editor is closed. With the form open, the
        // supplier on the page is left as it is.
        if (current is { } open && !Editor.IsOpen)
        {
            await RefreshSupplierAsync(open.Uid).ConfigureAwait(true);
        }
        await list.ConfigureAwait(true);
    }

    NavigationDestination IDraftSource.Destination => NavigationDestination.PurchasesSuppliers;

    bool IDraftSource.IsDirty => Editor.IsDirty;

    void IDraftSource.AskToLeave(Action proceed) => Editor.AskToLeave(proceed);

    void IPageLifecycle.OnShown(bool firstTime)
    {
        // ??= registers the page once per showing, even if OnShown runs twice. OnHidden disposes
        // the registration and clears it for the next showing.
        draftRegistration ??= draftLeave?.Register(this);
        // Only a return to the page refreshes here. The first showing does not call RefreshAsync.
        if (!firstTime) KeptPageRefresh.RunAsync(() => RefreshAsync());
    }

    void IPageLifecycle.OnHidden()
    {
        draftRegistration?.Dispose();
        draftRegistration = null;
    }

    /// Searches now, on the Return key and the button.
    public Task SearchAsync()
    {
        // Cancels a pending pause so the typed text is not loaded a second time after this search.
        typing?.Cancel();
        searched = searchText.Trim();
        pageIndex = 0;
        return LoadAsync();
    }

    /// Opens an empty card; seeds it from the find box when the box holds a name.
    public void BeginNew()
    {
        if (!CanAdd) return;

        var typed = searchText.Trim();
        // The typed text seeds the name only if it holds no ASCII digit. "Bakery" is passed on,
        // while "0712" or "Unit 4" pass null and the card opens blank.
        Editor.BeginNew(typed.Length > 0 && !typed.Any(char.IsAsciiDigit) ? typed : null);
    }

    public void Dispose()
    {
        // Bumping generation makes every load in flight drop its results. Supplier reads check
        // disposed themselves.
        disposed = true;
        ++generation;
        draftRegistration?.Dispose();
        draftRegistration = null;
        typing?.Cancel();
        typing?.Dispose();
    }

    protected override void Resolve()
    {
        // Rebuilds every localised string. The open supplier is read again so its badge and tabs
        // take the new text, and Rebuild renders the empty text and the rows again.
        Words = SuppliersPageStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, formatter);
        KeyEscape = localiser.Text(StringKeys.SalesKeyEscape);
        KeyNew    = PageKeys.Label(SalesCommand.PageNew);
        KeyFind   = PageKeys.Label(SalesCommand.PageFind);

        Editor?.Refresh();
        ResolveSupplier();
        Rebuild();
    }

    private async Task<int> CountActiveAsync(UserActor who, CancellationToken cancellationToken)
    {
        var all = await Task.Run(
            () => administration.Directory.InvokeAsync(
                who, new SupplierDirectoryQuery(string.Empty, IncludeArchived: false, DirectoryLimit), cancellationToken),
            cancellationToken).ConfigureAwait(true);

        // A refused count reads as 0. Archived suppliers are excluded by the query, so every item
        // counted is active.
        return all.Verdict == GuardVerdict.Executed ? all.Result.Items.Count : 0;
    }

    private SupplierListRow RowOf(
        Supplier supplier,
        IReadOnlyDictionary<Guid, SupplierActivity> activity,
        SupplierMoneyOverview? overview)
    {
        var noField = localiser.Text(SuppliersPageStringKeys.Dash);
        // The supplier's activity, looked up by Uid in the map that LoadAsync read for the whole
        // list.
        activity.TryGetValue(supplier.Uid, out var doneWith);

        // Joins only the parts that are not empty. Phone and city give "phone · city", and a
        // missing phone leaves the city alone with no separator.
        var detail = string.Join(" · ", new[] { supplier.PrimaryPhone.Typed, supplier.City }
            .Where(part => part.Length > 0));

        var whatTheySell = doneWith.Sells.Count > 0
            ? string.Join(", ", doneWith.Sells)
            : noField;

        var lastAction = doneWith.LastBoughtAtUtc is { } last
            ? formatter.DateAndTime(last)
            : noField;

        // Without the money overview, or with nothing owed, the owed cells stay
        // empty.
        var owedAmount = string.Empty;
        var owedLate = string.Empty;
        var shopOwes = false;
        // A supplier absent from the overview's Owed map keeps empty owed cells and counts as
        // clear for the chips.
        if (overview is not null && overview.Owed.TryGetValue(supplier.Uid, out var owed))
        {
            owedAmount = owed.Amount;
            owedLate = owed.Late;
            shopOwes = owed.ShopOwes;
        }

        return new SupplierListRow(
            supplier.Uid,
            supplier.DisplayName,
            detail,
            whatTheySell,
            TermsOf(supplier.PaymentTermsDays),
            owedAmount,
            owedLate,
            lastAction,
            supplier.Status == SupplierStatus.Archived,
            localiser.Text(SuppliersPageStringKeys.Archived),
            shopOwes);
    }

    /// <summary>
    /// Zero days means paid on delivery. Any other number uses the plural text, so 30 gives the
    /// days form with count "30".
    /// </summary>
    private string TermsOf(int days) => days == 0
        ? localiser.Text(SuppliersPageStringKeys.TermsDelivery)
        : localiser.Plural(SuppliersPageStringKeys.TermsDays, days, CountArg(days));

    /// <summary>Each chip counts the rows its list shows.</summary>
    private IReadOnlyList<ChipOption> ChipsOf()
    {
        // Clear is computed as all minus owed, so the three chips always agree. For example, 12
        // rows with 5 owing give 12, 5 and 7.
        var owing = allRows.Count(row => row.ShopOwes);
        return
        [
            new ChipOption(
                ChipAllKey,
                localiser.Text(SuppliersPageStringKeys.ChipAll),
                formatter.Count(allRows.Count),
                StatTone.Neutral),
            new ChipOption(
                ChipOwedKey,
                localiser.Text(SuppliersPageStringKeys.ChipOwed),
                formatter.Count(owing),
                StatTone.Warn),
            new ChipOption(
                ChipClearKey,
                localiser.Text(SuppliersPageStringKeys.ChipClear),
                formatter.Count(allRows.Count - owing),
                StatTone.Neutral)
        ];
    }

    private List<SummaryTileItem> NonMoneyTiles(SupplierShopFacts? facts)
    {
        // The suppliers tile always shows. The orders and last-delivery tiles need the shop facts,
        // so the list holds one tile or three.
        var tiles = new List<SummaryTileItem>(3)
        {
            new("suppliers", localiser.Text(SuppliersPageStringKeys.TileSuppliersLabel), formatter.Count(totalSuppliers),
                localiser.Text(SuppliersPageStringKeys.TileSuppliersLine), StatTone.Neutral)
        };

        if (facts is not null)
        {
            // The line names late orders and turns the tile to Warn only when at least one order
            // is late. Otherwise it shows the no-late text in a neutral tone.
            tiles.Add(new SummaryTileItem(
                "orders",
                localiser.Text(SuppliersPageStringKeys.TileOrdersLabel),
                formatter.Count(facts.OrdersWaiting),
                facts.OrdersLate > 0
                    ? localiser.Plural(SuppliersPageStringKeys.TileOrdersLate, facts.OrdersLate, CountArg(facts.OrdersLate))
                    : localiser.Text(SuppliersPageStringKeys.TileOrdersNone),
                facts.OrdersLate > 0 ? StatTone.Warn : StatTone.Neutral));

            // With no recorded delivery, the figure is a dash and the line is the no-delivery
            // text, not a supplier name.
            tiles.Add(new SummaryTileItem(
                "last",
                localiser.Text(SuppliersPageStringKeys.TileLastLabel),
                facts.LastDeliveryAtUtc is { } when
                    ? formatter.DateOf(when)
                    : localiser.Text(SuppliersPageStringKeys.Dash),
                facts.LastDeliveryAtUtc is not null
                    ? facts.LastDeliverySupplier
                    : localiser.Text(SuppliersPageStringKeys.TileLastNone),
                StatTone.Neutral));
        }

        return tiles;
    }

    /// <summary>
    /// A null chip, as when there is no money overview, matches the default arm and shows every
    /// row.
    /// </summary>
    private IEnumerable<SupplierListRow> FilteredRows() => selectedChip?.Key switch
    {
        ChipOwedKey => allRows.Where(row => row.ShopOwes),
        ChipClearKey => allRows.Where(row => !row.ShopOwes),
        _ => allRows
    };

    private void Rebuild()
    {
        // Re-clamps after the filter or the rows change. For example, being on page 3 of 3 and
        // then picking Owed with 4 matches lands on page 1.
        pageIndex = Math.Clamp(pageIndex, 0, PageCount - 1);
        RebuildPage();

        // The empty text shows only when the page has no rows and there is no refusal or
        // empty-shop message. A find shows the find-specific text with the term, and otherwise the
        // archived text shows.
        emptyText = Rows.Count > 0 || IsRefused || IsEmptyShop
            ? string.Empty
            : searched.Length > 0
                ? localiser.Text(SuppliersPageStringKeys.EmptySearch, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["term"] = searched
                })
                : localiser.Text(SuppliersPageStringKeys.EmptyArchived);

        NotifyState();
    }

    private void RebuildPage()
    {
        // Takes the page's slice of the filtered rows. Index 1 skips 20 rows and takes rows 20 to
        // 39.
        KeptPageRefresh.Replace(Rows, FilteredRows().Skip(pageIndex * PageSize).Take(PageSize).ToList());

        Notify(nameof(TotalRows));
        Notify(nameof(PageCount));
    }

    private void Refuse(GuardVerdict verdict)
    {
        // A refusal drops all list state, including the chips and the money flag, so nothing from
        // an earlier load stays on screen beside the refusal text.
        allRows.Clear();
        Rows.Clear();
        tiles = [];
        chips = [];
        showsOwed = false;
        // A locked licence gets the back-office lock text. Every other verdict gets the general
        // refusal.
        refusal = verdict == GuardVerdict.LicenceLocked
            ? localiser.Text(AccessStringKeys.LockedBackOffice)
            : localiser.Text(SuppliersPageStringKeys.Refused);
        NotifyState();
    }

    private void Debounce()
    {
        // The old pause is cancelled and disposed before the next one starts, so only the last
        // keystroke's pause can finish.
        typing?.Cancel();
        typing?.Dispose();
        typing = new CancellationTokenSource();
        // The bump makes any load started by earlier typing stale, even before the new pause ends.
        ++generation;
        _ = DebouncedAsync(typing.Token);
    }

    private async Task DebouncedAsync(CancellationToken token)
    {
        try
        {
            // Cancellation throws here while waiting, and the same token is passed into LoadAsync,
            // so a keystroke that arrives mid-load also cancels that load.
            await Task.Delay(TypingPause, token).ConfigureAwait(true);
            searched = searchText.Trim();
            pageIndex = 0;
            await LoadAsync(token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // a newer keystroke owns the pause
        }
    }

    /// <summary>
    /// Not being the coordinator reuses the standing's own sentence, a locked licence uses the lock
    /// text, and every other verdict falls back to the key the caller gives.
    /// </summary>
    private string RefusedText(GuardVerdict verdict, ResourceKey otherwise) => verdict switch
    {
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(standing, localiser),
        GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => localiser.Text(otherwise)
    };

    /// <summary>
    /// The count is written with the page's formatter, so plural texts show the number in the same
    /// form as the rest of the page's figures.
    /// </summary>
    private Dictionary<string, string> CountArg(int count) => new(StringComparer.Ordinal)
    {
        ["count"] = formatter.Count(count)
    };

    /// <summary>
    /// Used after changes that touch many properties at once.
    /// </summary>
    private void NotifyState() => Notify(string.Empty);

    // — a supplier open on the page, in place ————————————————————————————————————

    /// Raised once an opened supplier is on the page.
    public event EventHandler? SupplierShown;

    /// <summary>
    /// Open means a supplier read has completed. That read hides the list, the tiles, the chips and
    /// the find bar.
    /// </summary>
    public bool IsSupplierOpen => current is not null;

    /// <summary>True while the open supplier is archived: nothing new is ordered from or received for it.</summary>
    public bool IsSupplierArchived => current?.Status == SupplierStatus.Archived;
    public Guid? CurrentSupplierUid => current?.Uid;

    public string SupplierTitle => current?.DisplayName ?? string.Empty;
    public string TermsBadge => termsBadge;
    public string SupplierAside => aside;
    private string termsBadge = string.Empty;
    private string aside = string.Empty;
    public string ArchivedText => localiser.Text(SuppliersPageStringKeys.Archived);

    /// The tab strip's own heading, which names the supplier it is showing.
    public string TabsName => localiser.Text(
        SuppliersPageStringKeys.TabsName,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = SupplierTitle
        });

    /// <summary>
    /// The money header and its figure exist only when the money page was read for this user.
    /// </summary>
    public bool HasMoneyHeader => moneyPage is not null;
    public string Sentence => moneyPage?.Sentence ?? string.Empty;
    public string Figure => moneyPage?.Figure ?? string.Empty;
    public bool HasFigure => Figure.Length > 0;
    public BalanceDirection FigureDirection => moneyPage?.Direction ?? BalanceDirection.Clear;
    public string FigureCaption => moneyPage?.Caption ?? string.Empty;
    public bool HasFigureCaption => FigureCaption.Length > 0;

    public ObservableCollection<SupplierTab> Tabs { get; } = [];

    /// <summary>
    /// Ordering and receiving are blocked for archived suppliers. Paying is not, so a debt to an
    /// archived supplier can still be settled.
    /// </summary>
    public bool CanOrder => IsSupplierOpen
        && !IsSupplierArchived
        && canOpen(NavigationDestination.PurchasesOrders);

    public bool CanPay => IsSupplierOpen
        && canOpen(NavigationDestination.PurchasesPayments);

    public bool CanReceive => IsSupplierOpen
        && !IsSupplierArchived
        && canOpen(NavigationDestination.PurchasesReceipts);

    /// The one grey card that holds the money line and the quick actions, so the
    /// header reads as a single place rather than three islands in space.
    public bool HasHeaderCard => HasMoneyHeader || CanOrder || CanPay || CanReceive;

    /// <summary>
    /// Editing needs the same standing and permission as adding a supplier.
    /// </summary>
    public bool CanEdit => IsSupplierOpen && CanAdd;

    /// <summary>
    /// Archive and restore share MayArchive, and exactly one of them applies to an open supplier,
    /// decided by its status.
    /// </summary>
    public bool CanArchive => IsSupplierOpen && !IsSupplierArchived && MayArchive();

    public bool CanRestore => IsSupplierOpen && IsSupplierArchived && MayArchive();

    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set
        {
            // Clamped to the tabs that exist, so with no tabs every value becomes 0.
            var next = Math.Clamp(value, 0, Math.Max(0, Tabs.Count - 1));
            if (selectedTabIndex == next) return;
            selectedTabIndex = next;
            Notify();

            // A null Table means the account has not been read yet. Once LoadAccountAsync sets it,
            // selecting the tab again does not read it again.
            if (Tabs.Count > next && Tabs[next] is { Key: AccountKey, Table: null } account)
            {
                _ = LoadAccountAsync(account);
            }
        }
    }

    /// Opens a supplier on this page, in place: its money page, what was received
    /// from them and what they sell.
    public Task OpenSupplierAsync(Guid supplierUid) => ReadSupplierAsync(supplierUid, announce: true);

    /// Re-reads the supplier already on the page without announcing it.
    private async Task RefreshSupplierAsync(Guid supplierUid)
    {
        // Also guarded here, so a refresh that arrives after Dispose does nothing, even before
        // ReadSupplierAsync runs its own check.
        if (disposed) return;

        await ReadSupplierAsync(supplierUid, announce: false).ConfigureAwait(true);
    }

    private async Task ReadSupplierAsync(Guid supplierUid, bool announce)
    {
        if (disposed) return;
        // With no signed-in user, nothing is read and the page stays as it is.
        var who = actor();
        if (who is null) return;

        // Each read takes a number. A slower earlier read that finishes later finds its number
        // outdated and drops its results.
        var mine = ++supplierGeneration;
        // The tab is kept by key, and only when the same supplier is read again. Tabs may come and
        // go, so an index could point at a different tab.
        var keepTab = selectedTabIndex >= 0 && selectedTabIndex < Tabs.Count
            && current?.Uid == supplierUid
                ? Tabs[selectedTabIndex].Key
                : string.Empty;
        try
        {
            // Asks for this one supplier by Uid with a limit of 1 and archived included, so
            // archived suppliers open too. No cancellation token is passed.
            var found = await Task.Run(
                () => administration.Directory.InvokeAsync(
                    who, new SupplierDirectoryQuery(string.Empty, IncludeArchived: true, 1, supplierUid)))
                .ConfigureAwait(true);

            if (disposed || mine != supplierGeneration) return;
            // A refusal warns and keeps whatever supplier was already on the page.
            if (found.Verdict != GuardVerdict.Executed)
            {
                notifier.Warning(RefusedText(found.Verdict, SuppliersPageStringKeys.Refused));
                NotifyState();
                return;
            }

            // The first item, or null when the directory returned none. Both cases lead to the
            // not-found warning below.
            var supplier = found.Result.Items.Count > 0
                ? found.Result.Items[0] ?? null
                : null;
            if (supplier is null)
            {
                notifier.Warning(localiser.Text(SuppliersPageStringKeys.NotFound));
                NotifyState();
                return;
            }

            // Money is read only where this terminal may see it.
            SupplierMoneyPage? page = money is not null && money.CanSee(who)
                ? await money.ReadPageAsync(who, supplierUid, supplier.DisplayName, CancellationToken.None).ConfigureAwait(true)
                : null;

            // Receipts and products are read one after the other, and after the money page. Either
            // may be null, and its tab is then left out.
            var receipts = await sources.ReceiptsAsync(who, supplierUid, CancellationToken.None).ConfigureAwait(true);
            var products = await sources.ProductsAsync(who, supplierUid, CancellationToken.None).ConfigureAwait(true);

            // Checked again after all the reads, so a later open or BackToList wins.
            if (disposed || mine != supplierGeneration) return;

            // Nothing on the page changes until every read has succeeded, so a failure part way
            // leaves the previous supplier intact.
            current = supplier;
            moneyPage = page;
            // The header badge follows the same zero-means-on-delivery rule as the list's terms
            // column, using its own badge texts.
            termsBadge = supplier.PaymentTermsDays == 0
                ? localiser.Text(SuppliersPageStringKeys.TermsBadgeDelivery)
                : localiser.Plural(SuppliersPageStringKeys.TermsBadge, supplier.PaymentTermsDays,
                    CountArg(supplier.PaymentTermsDays));
            aside = string.Join(" · ", new[] { supplier.PrimaryPhone.Typed, supplier.City }
                .Where(part => part.Length > 0));

            BuildTabs(who, page, receipts, products, keepTab);
            NotifyState();
            // Only OpenSupplierAsync announces the supplier. Refreshes and reopenings from Resolve
            // update the page quietly.
            if (announce) SupplierShown?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // a newer drill-in has taken over
        }
        catch (Exception fell) when (fell is not OutOfMemoryException)
        {
            // A read that fails after a newer one began is ignored. The current one warns and
            // keeps the page as it was.
            if (disposed || mine != supplierGeneration) return;
            notifier.Warning(localiser.Text(SuppliersPageStringKeys.Failed));
            NotifyState();
        }
    }

    /// Back to the list, which is read again.
    public void BackToList()
    {
        if (current is null) return;

        // The bump drops any supplier read still in flight, so it cannot reopen the supplier after
        // the page returned to the list.
        ++supplierGeneration;
        current = null;
        moneyPage = null;
        Tabs.Clear();
        selectedTabIndex = 0;
        NotifyState();
        FindFocusRequested?.Invoke(this, EventArgs.Empty);
        // The list reloads without being awaited, so rows changed while the supplier was open show
        // up.
        _ = LoadAsync();
    }

    /// Order from this supplier. `false` when nothing took the route.
    public bool Order()
    {
        // current is read once, so the check and the Uid refer to the same supplier.
        var supplier = current;
        return supplier is not null
            && route(PurchasesIntent.NewOrder(supplier.Uid));
    }

    /// Pay this supplier.
    public bool Pay()
    {
        var supplier = current;
        return supplier is not null
            && route(PurchasesIntent.Pay(supplier.Uid, null));
    }

    /// Receive a delivery that is not against an order.
    public bool Receive()
    {
        var supplier = current;
        return supplier is not null
            && route(PurchasesIntent.NewReceipt(supplier.Uid, null));
    }

    /// Routes a row onward. False when the row has nowhere to go or the route is
    /// refused.
    public bool OpenRow(SupplierTableRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row's Open is null when OpenIf found its destination closed. Such a row returns false
        // without routing.
        return row.Open is { } intent && route(intent);
    }

    public void BeginEdit()
    {
        var supplier = current;
        // Does nothing unless a supplier is open and this terminal and user may edit it.
        if (supplier is not null && CanEdit) Editor.BeginEdit(supplier);
    }

    /// Archives the open supplier, or puts it back: the button is one toggle so the
    /// header stays one line wide.
    public async Task ToggleArchiveAsync()
    {
        if (current is not { } supplier || actor() is not { } who) return;
        // The same button archives an active supplier and restores an archived one, depending on
        // the status when it is pressed.
        var archive = supplier.Status != SupplierStatus.Archived;

        // Runs off the UI thread. The supplier and user are the ones captured above, even if the
        // page changes in the meantime.
        var outcome = await Task.Run(
            () => administration.Archive.InvokeAsync(who, (supplier.Uid, archive)))
            .ConfigureAwait(true);

        if (disposed) return;

        // Both the guard and the archive result must succeed. A guard that runs while the archive
        // itself is not applied still warns, falling back to the permission text.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result.Verdict != SupplierVerdict.Applied)
        {
            notifier.Warning(RefusedText(outcome.Verdict, SuppliersPageStringKeys.ErrorPermission));
            return;
        }

        notifier.Info(localiser.Text(
            archive ? SuppliersPageStringKeys.ToastArchived : SuppliersPageStringKeys.ToastRestored,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = supplier.DisplayName
            }));

        // The supplier is reopened so the header, the buttons and CanOrder or CanReceive reflect
        // the new status. The list behind it reloads on BackToList.
        await OpenSupplierAsync(supplier.Uid).ConfigureAwait(true);
    }

    /// <summary>
    /// The same two-part rule as CanAdd, using the archive permission in place of the create
    /// permission.
    /// </summary>
    private bool MayArchive() => standing.ThisTerminalOriginates
        && (actor()?.Permissions.Has(Permissions.SupplierArchive) ?? false);

    private void ResolveSupplier()
    {
        // Read again after the language changes, so the supplier's badge, aside and tabs take the
        // new text.
        if (current is { } open && !disposed) _ = OpenSupplierAsync(open.Uid);
    }

    private async Task OnCreatedAsync(SupplierCreated created)
    {
        // The list reloads first, so the new supplier is already among the rows when the page goes
        // back to the list.
        await LoadAsync().ConfigureAwait(true);
        await OpenSupplierAsync(created.SupplierUid).ConfigureAwait(true);
    }

    /// <summary>
    /// A save reopens the supplier to show the saved values. The list is read again when the page
    /// goes back to it.
    /// </summary>
    private Task OnSavedAsync(SupplierCreated saved) => OpenSupplierAsync(saved.SupplierUid);

    /// The account tab, read only when it is first selected.
    private async Task LoadAccountAsync(SupplierTab tab)
    {
        // With no money slice, no open supplier or no user, the tab stays unread and selecting it
        // again retries.
        if (money is null || current is not { } supplier || actor() is not { } who) return;

        // The number is taken without a bump, so this read is dropped if another supplier opened
        // or the page went back to the list, but a read it started does not cancel others.
        var mine = supplierGeneration;
        var table = await money.ReadAccountAsync(who, supplier.Uid, CancellationToken.None).ConfigureAwait(true);
        if (disposed || mine != supplierGeneration) return;

        // A null answer becomes an empty table that carries the refusal message, which also keeps
        // the tab from being read again.
        tab.Table = table ?? new SupplierTable(
            [], [], localiser.Text(SuppliersPageStringKeys.AccountRefused), string.Empty);
    }

    private void BuildTabs(
        UserActor who,
        SupplierMoneyPage? page,
        GoodsReceiptListPage? receipts,
        IReadOnlyList<SupplierProduct>? products,
        string keepTab)
    {
        // The tab order is bills, payments, received, products, then account. Without a money page
        // only received and products remain. For example, a terminal with no money slice shows two
        // tabs.
        Tabs.Clear();

        if (page is not null)
        {
            Tabs.Add(page.Bills);
            Tabs.Add(page.Payments);
        }

        if (receipts is not null)
        {
            Tabs.Add(new SupplierTab(
                "received",
                localiser.Text(SuppliersPageStringKeys.TabReceived),
                formatter.Count(receipts.TotalCount),
                ReceivedTable(who, receipts)));
        }

        if (products is not null)
        {
            Tabs.Add(new SupplierTab(
                "products",
                localiser.Text(SuppliersPageStringKeys.TabProducts),
                formatter.Count(products.Count),
                ProductsTable(products)));
        }

        // The account tab is read when it is selected.
        if (page is not null)
        {
            Tabs.Add(new SupplierTab(AccountKey, localiser.Text(SuppliersPageStringKeys.TabAccount), string.Empty, null));
        }

        // A key that is empty or no longer present gives -1, which becomes the first tab.
        var keep = keepTab.Length == 0
            ? -1
            : Tabs.ToList().FindIndex(tab => tab.Key == keepTab);
        selectedTabIndex = Math.Max(0, keep);
        Notify(nameof(SelectedTabIndex));
    }

    private SupplierTable ReceivedTable(UserActor who, GoodsReceiptListPage receipts)
    {
        // The worth column needs the cost permission. The bill column needs the money slice.
        var seesWorth = who.Permissions.Has(Permissions.ProductViewCost);
        // The bill column shows only where the money slice is there.
        var hasBills = money is not null;

        var columns = new List<SupplierTableColumn>
        {
            new(localiser.Text(SuppliersPageStringKeys.ReceivedColDelivery), 210, false, false),
            new(localiser.Text(SuppliersPageStringKeys.ReceivedColDate), 120, false, true),
            new(localiser.Text(SuppliersPageStringKeys.ReceivedColCame), 190, false, false)
        };
        // Worth takes a width of 130 when the bill column follows it, and 0 when it is the last
        // column, as the bill and stock columns are.
        if (seesWorth) columns.Add(new SupplierTableColumn(
            localiser.Text(SuppliersPageStringKeys.ReceivedColWorth), hasBills ? 130 : 0d, true, false));
        if (hasBills) columns.Add(new SupplierTableColumn(
            localiser.Text(SuppliersPageStringKeys.ReceivedColBill), 0, false, false));

        var noField = localiser.Text(SuppliersPageStringKeys.Dash);
        var rows = new List<SupplierTableRow>(receipts.Items.Count);
        // Newest receipts first, whatever order the source returns.
        foreach (var receipt in receipts.Items.OrderByDescending(each => each.ReceivedAtUtc))
        {
            // A voided receipt shows the voided note in the late tone. Otherwise the note names
            // the order it came from, or says it had none.
            var cells = new List<SupplierTableCell>
            {
                receipt.IsVoided
                    ? new SupplierTableCell(receipt.DocumentNumber, localiser.Text(SuppliersPageStringKeys.ReceivedVoided), SupplierCellTone.Link, SupplierCellTone.Late)
                    : new SupplierTableCell(receipt.DocumentNumber,
                        receipt.OrderNumber.Length > 0
                            ? localiser.Text(SuppliersPageStringKeys.ReceivedFromOrder, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = receipt.OrderNumber })
                            : localiser.Text(SuppliersPageStringKeys.ReceivedNoOrder),
                        SupplierCellTone.Link, SupplierCellTone.Muted),
                new SupplierTableCell(formatter.DateAndTime(receipt.ReceivedAtUtc), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted),
                new SupplierTableCell(localiser.Plural(SuppliersPageStringKeys.ReceivedProducts, receipt.LineCount, CountArg(receipt.LineCount)), string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted)
            };
            if (seesWorth)
            {
                cells.Add(new SupplierTableCell(formatter.AmountPlain(receipt.Total), string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted));
            }
            if (hasBills)
            {
                // The bill cell has three cases: a bill number, which is a link; waiting for a
                // bill, which shows a warning tone; or a dash.
                cells.Add(receipt.BillNumber.Length > 0
                    ? new SupplierTableCell(receipt.BillNumber, string.Empty, SupplierCellTone.Link, SupplierCellTone.Muted)
                    : receipt.WaitingForBill
                        ? new SupplierTableCell(localiser.Text(SuppliersPageStringKeys.ReceivedWaiting), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted, StatusTone.Warn)
                        : new SupplierTableCell(noField, string.Empty, SupplierCellTone.Muted, SupplierCellTone.Muted));
            }
            rows.Add(new SupplierTableRow(
                cells,
                OpenIf(NavigationDestination.PurchasesReceipts, PurchasesIntent.Receipt(receipt.ReceiptUid)),
                receipt.ReceivedAtUtc));
        }

        return new SupplierTable(columns, rows,
            localiser.Text(SuppliersPageStringKeys.ReceivedEmpty),
            localiser.Text(hasBills
                ? SuppliersPageStringKeys.ReceivedNoteBilled
                : SuppliersPageStringKeys.ReceivedNote));
    }

    private SupplierTable ProductsTable(IReadOnlyList<SupplierProduct> products)
    {
        // The edition decides whether the code and agreed-price columns exist. Without them, the
        // product column widens from 240 to 300.
        var agreedAvailable = EditionFeatures.Has(Feature.PurchasingSuppliers);

        List<SupplierTableColumn> columns =
        [
            new(localiser.Text(SuppliersPageStringKeys.ProductsColProduct), agreedAvailable ? 240 : 300, false, false)
        ];
        if (agreedAvailable)
        {
            columns.Add(new SupplierTableColumn(localiser.Text(SuppliersPageStringKeys.ProductsColCode), 120, false, false));
            columns.Add(new SupplierTableColumn(localiser.Text(SuppliersPageStringKeys.ProductsColAgreed), 130, true, false));
        }
        columns.Add(new SupplierTableColumn(localiser.Text(SuppliersPageStringKeys.ProductsColCost), 190, true, false));
        columns.Add(new SupplierTableColumn(localiser.Text(SuppliersPageStringKeys.ProductsColBought), 140, false, false));
        columns.Add(new SupplierTableColumn(localiser.Text(SuppliersPageStringKeys.ProductsColStock), 0, true, false));

        var rows = new List<SupplierTableRow>(products.Count);
        foreach (var product in products)
        {
            var cells = new List<SupplierTableCell>
            {
                product.IsPreferred
                    ? new SupplierTableCell(product.ProductName, localiser.Text(SuppliersPageStringKeys.ProductsPreferred), SupplierCellTone.Strong, SupplierCellTone.Muted)
                    : new SupplierTableCell(product.ProductName, string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted)
            };
            if (agreedAvailable)
            {
                cells.Add(new SupplierTableCell(product.SupplierCode, string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted));
                // The agreed price is given per base unit, with the day it took effect as the
                // note. A product with no agreement gets an empty cell.
                cells.Add(product.Agreed is { } agreed
                    ? new SupplierTableCell(
                        formatter.AmountPlain(agreed.PerBaseUnit),
                        localiser.Text(SuppliersPageStringKeys.ProductsAgreedFrom,
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["date"] = formatter.BusinessDate(agreed.EffectiveDay)
                            }),
                        SupplierCellTone.Strong, SupplierCellTone.Muted)
                    : SupplierTableCell.Empty);
            }
            cells.Add(CostCell(product));
            cells.Add(product.LastBoughtAtUtc is { } when
                ? new SupplierTableCell(formatter.DateAndTime(when), string.Empty, SupplierCellTone.Plain, SupplierCellTone.Muted)
                : new SupplierTableCell(localiser.Text(SuppliersPageStringKeys.ProductsNeverBought), string.Empty, SupplierCellTone.Muted, SupplierCellTone.Muted));
            cells.Add(new SupplierTableCell(
                formatter.Quantity(product.StockNow),
                string.Empty, SupplierCellTone.Strong, SupplierCellTone.Muted));

            // Product rows carry no intent, so OpenRow returns false for them.
            rows.Add(new SupplierTableRow(cells));
        }

        return new SupplierTable(columns, rows,
            localiser.Text(SuppliersPageStringKeys.ProductsEmpty),
            localiser.Text(SuppliersPageStringKeys.ProductsNote));
    }

    private SupplierTableCell CostCell(SupplierProduct product)
    {
        // The cost cell has four cases: no cost at all gives an empty cell, one cost reads as the
        // first, an unchanged cost reads as the same, and otherwise the change is shown.
        if (product.LastCost is not { } last) return SupplierTableCell.Empty;

        var sayLast = formatter.AmountPlain(last);
        if (product.PreviousCost is not { } before)
        {
            return new SupplierTableCell(sayLast,
                localiser.Text(SuppliersPageStringKeys.CostFirst), SupplierCellTone.Strong, SupplierCellTone.Muted);
        }

        if (before == last)
        {
            return new SupplierTableCell(sayLast,
                localiser.Text(SuppliersPageStringKeys.CostSame), SupplierCellTone.Strong, SupplierCellTone.Muted);
        }

        // The change against the previous cost.
        var rose = last > before;
        // The change is always positive, and the text picks up or down. From 10.00 to 12.50 it
        // rose by 2.50 and shows in the late tone; from 12.50 to 10.00 it fell by 2.50 and shows
        // as plain.
        var amount = rose ? last - before : before - last;
        return new SupplierTableCell(sayLast,
            localiser.Text(rose ? SuppliersPageStringKeys.CostUp : SuppliersPageStringKeys.CostDown,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["change"] = formatter.Amount(amount),
                    ["before"] = formatter.AmountPlain(before)
                }),
            SupplierCellTone.Strong,
            rose ? SupplierCellTone.Late : SupplierCellTone.Plain);
    }

    /// <summary>
    /// Gives a row its link only where the destination may be opened now. Otherwise the row has no
    /// intent.
    /// </summary>
    private PurchasesIntent? OpenIf(NavigationDestination target, PurchasesIntent intent) =>
        canOpen(target) ? intent : null;
}
