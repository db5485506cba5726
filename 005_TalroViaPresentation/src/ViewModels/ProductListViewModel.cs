using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Views;
using InventoryTracking = TalroVia.Application.Inventory.TrackingKind;
using StockStatus = TalroVia.Application.Inventory.StockStatus;
using TalroVia.Presentation.Theme;

namespace TalroVia.Presentation.ViewModels;

// The product list page: search, worklist chips, filters, paging, selection and export.
public sealed partial class ProductListViewModel : LocalisedViewModel
{
    private static readonly IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap> NoPictures =
        new Dictionary<Guid, Avalonia.Media.Imaging.Bitmap>();

    private static readonly IReadOnlyDictionary<Guid, ProductTidyDecision> NoTidyReasons =
        new Dictionary<Guid, ProductTidyDecision>();

    // The permission this page asks for its export; a role without it finds the button absent.
    public static PermissionKey ExportPermission { get; } = PermissionKey.For("report.export.inventory");

    public const int PageSize = 25;

    // The widest set one best-match find reads before narrowing in memory; a query that matches
    // more than this reports it has, instead of quietly showing the first thousand.
    private const int SearchLimit = 2_000;

    // The most rows one export reads.
    private const int ExportCap = 20_000;

    // The most products Select all marks; a note names the cap when more matched.
    private const int SelectAllCap = 5_000;

    // How long a recorded basis is reused before the next page reads afresh.
    private const long BasisLifetimeMs = 30_000L;

    // The pause before the never-stocked preview is read after the picks change.
    private const int TidyPreviewDelayMs = 150;

    private readonly ViewProductListOperation list;

    // The one search operation Find runs.
    private readonly ProductSearchOperation search;
    private readonly Func<UserActor?> actor;

    private readonly Func<IReadOnlyList<Guid>, IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap>> pictures;

    // What the shelf's search store is doing while the page reads it. A find the store narrowed
    // before it finished mapping can match nothing the operation then withholds, so the page says
    // one is running rather than to search again.
    private readonly ISearchRebuildState? searchRebuild;

    // What the page shows beside a count held as cases and loose singles — null where the edition
    // keeps no pack size.
    private readonly PackStockReader? packStock;
    private ProductListPage? last;

    // True while Sort is Best match and the visible rows are the best-match find this page shows.
    private bool searchGroups;

    // How a count reads as packs, rebuilt beside the page it reads from.
    private PackStockLabels packLabels;
    private ProductListBasis? basis;

    // When the basis was taken, on Environment.TickCount64 — a stale one is dropped rather than reused.
    private long basisTaken;

    // The find's result set, ranked, carried across Next because its order is not the list's sort's.
    private IReadOnlyCollection<Guid>? matching;

    private bool searchTruncated;

    // The newest search operation; a completion whose number lost means another search began since.
    private int searchVersion;

    // The search wait the next keystroke cancels.
    private CancellationTokenSource? pendingSearch;

    private string searchText = string.Empty;

    // What the list is filtering on right now, which is not where the box is while someone types.
    private string searched = string.Empty;

    private ProductWorklist worklist;
    private Guid? categoryUid;
    private Guid? brandUid;
    private ProductStockFilter stock;

    // The screen's own sort, used whenever no find is showing.
    private ProductListSort sort = ProductListSort.Created;
    private bool descending = true;

    // The column the results came back in while a find is showing, if the find has been reordered;
    // null shows the find in the page's own order, by how it matched.
    private (ProductListSort Sort, bool Descending)? searchSort;

    // The stored show choice's read, started once; a choice made before it returns wins.
    private Task? showLoading;
    private bool showChosen;

    // Reads and writes the stored show choice; attached where the save file lives.
    private Func<ProductListShow>? loadShow;
    private Action<ProductListShow>? saveShow;
    private ProductShowChoice? selectedShow;
    private ProductListShow show = ProductListShow.Grouped;

    // Families opened or folded by hand, against the show choice's default.
    private readonly HashSet<Guid> expandedFamilies = [];
    private readonly HashSet<Guid> collapsedFamilies = [];

    // Page index is zero based, as the paging control counts.
    private int pageIndex;
    private bool filtersOpen;
    private bool reconciling;
    private ChipOption? selectedChip;
    private ProductFilterChoice? selectedCategory;
    private ProductFilterChoice? selectedBrand;
    private ProductStockChoice? selectedStock;

    // The ticks the list paints from, rebuilt with every page.
    private Dictionary<Guid, ProductRowMark> marks = new();

    // The variations whose header a tick stands for, each parent's in shelf order.
    private Dictionary<Guid, IReadOnlyList<Guid>> familyOptions = new();

    // What was picked, in press order — the count reads from this, never from the page's total.
    private readonly List<Guid> selectedOrder = [];

    // The same picks as a set, for quick lookups.
    private readonly HashSet<Guid> selectedSet = [];
    private string selectionNote = string.Empty;

    // Why the last load ended without a page; empty on a normal result.
    private string refusal = string.Empty;

    // The outcome of the last export, as one plain sentence; empty when there is nothing to say.
    private string exportMessage = string.Empty;
    private int pendingUnrepresentable;
    private TableExportFormat pendingFormat;
    private int version;

    // Whether writing is switched on for this user, as the host reports it.
    private Func<bool>? writeAllowed;

    // Where each found product matched, for the rows on the page.
    private IReadOnlyDictionary<Guid, ProductHighlight> searchMarks = ProductListMarks.None;

    // The pictures the last read brought, and the cache the next page reuses.
    private IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap> drawnPictures = NoPictures;
    private Dictionary<Guid, Avalonia.Media.Imaging.Bitmap> pictureCache = new();

    // The import the list is narrowed to, and the products it added once read.
    private Guid? importRecordUid;
    private IReadOnlySet<Guid>? importProducts;
    private Func<Guid, CancellationToken, Task<ProductImportFilter?>>? readImport;
    private string importNumber = string.Empty;
    private string importNote = string.Empty;

    // The never-stocked tidy: its services, the preview for the current picks and the dialog state.
    private ProductTidyServices? tidy;
    private ProductTidyPreview? tidyPreview;
    private CancellationTokenSource? tidyPreviewPending;
    private int tidyPreviewVersion;
    private bool tidyOpen;
    private bool tidyBusy;
    private bool warmingTidy;
    private int selectionStamp;
    private (int Stamp, ProductWorklist Worklist)? tidyScheduledFor;
    private IReadOnlyDictionary<Guid, ProductTidyDecision> tidyReasons = NoTidyReasons;

    public ProductListViewModel(ILocaliser localiser, IValueFormatter formatter, ViewProductListOperation list, ProductSearchOperation search, Func<UserActor?> actor, Func<IReadOnlyList<Guid>, IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap>> pictures, ISearchRebuildState? searchRebuild = null, PackStockReader? packStock = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(pictures);
        Localiser = localiser;
        Formatter = formatter;
        this.list = list;
        this.search = search;
        this.actor = actor;
        this.pictures = pictures;
        this.searchRebuild = searchRebuild;
        this.packStock = packStock;
        packLabels = PackStockLabels.Plain(formatter);
        // The page's two keys are focusing the search and creating a product. Their labels are
        // read in Resolve.
        PageKeys = new PageKeys(localiser, "products", [SalesCommand.PageFind, SalesCommand.PageNew]);
        // Resolve runs once here so every label and choice exists before the first load.
        Resolve();
    }

    public event EventHandler<Guid>? OpenRequested;
    public event EventHandler? NewRequested;

    public ILocaliser Localiser { get; }
    public string SearchPlaceholder { get; private set; } = string.Empty;
    public string SearchName { get; private set; } = string.Empty;
    public string SearchClearLabel { get; private set; } = string.Empty;
    public string FindKey { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public PageKeys PageKeys { get; }
    public string FiltersLabel { get; private set; } = string.Empty;
    public string NewLabel { get; private set; } = string.Empty;

    // The pause before a typed search runs; tests set TimeSpan.Zero and await QueueSearchAsync.
    public TimeSpan SearchDelay { get; set; } = TimeSpan.FromMilliseconds(SalesEntryTiming.Shipped.SearchDebounceMs);
    public string ChipsName { get; private set; } = string.Empty;
    public ObservableCollection<ChipOption> Chips { get; } = [];
    public string CategoryFilterLabel { get; private set; } = string.Empty;
    public string BrandFilterLabel { get; private set; } = string.Empty;
    public string StockFilterLabel { get; private set; } = string.Empty;
    public string ClearFiltersLabel { get; private set; } = string.Empty;
    public ObservableCollection<ProductFilterChoice> CategoryChoices { get; } = [];
    public ObservableCollection<ProductFilterChoice> BrandChoices { get; } = [];
    public ObservableCollection<ProductStockChoice> StockChoices { get; } = [];
    public string ShowLabel { get; private set; } = string.Empty;
    public ObservableCollection<ProductShowChoice> ShowChoices { get; } = [];
    public BatchCollection<ProductListRowViewModel> Rows { get; } = [];
    public string RowsCaption { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;

    // The shop-wide empty state: its heading, sentence, counter note and the one action it offers.
    public string EmptyHeading { get; private set; } = string.Empty;
    public string EmptyStateText { get; private set; } = string.Empty;
    public string EmptyStateCounter { get; private set; } = string.Empty;
    public string EmptyAction { get; private set; } = string.Empty;
    public string SearchTruncatedText { get; private set; } = string.Empty;
    public string SearchRebuildNotice { get; private set; } = string.Empty;
    public string ColumnCreated { get; private set; } = string.Empty;
    public string ColumnProduct { get; private set; } = string.Empty;
    public string ColumnCategory { get; private set; } = string.Empty;
    public string ColumnUnit { get; private set; } = string.Empty;
    public string ColumnPrice { get; private set; } = string.Empty;
    public string ColumnOnHand { get; private set; } = string.Empty;
    public string ColumnStatus { get; private set; } = string.Empty;

    /// <summary>
    /// The list's columns in order; the last-activity column stays the eighth, which the view shows only while
    /// <see cref="ShowsLastActivity"/> is on. Sortable columns name the raw Sort member that <see cref="SortBy"/> reads.
    /// </summary>
    public static IReadOnlyList<ChromeColumn> Columns { get; } =
    [
        new(nameof(ColumnCreated), nameof(ProductListRowViewModel.Created), 110, Views.TableCellKind.Date, nameof(ProductListRowViewModel.CreatedSort)),
        new(nameof(ColumnProduct), nameof(ProductListRowViewModel.Name), 0, Views.TableCellKind.Text, nameof(ProductListRowViewModel.Name)),
        new(nameof(ColumnCategory), nameof(ProductListRowViewModel.Category), 160),
        new(nameof(ColumnUnit), nameof(ProductListRowViewModel.Unit), 80),
        new(nameof(ColumnPrice), nameof(ProductListRowViewModel.Price), 110, Views.TableCellKind.Tabular, nameof(ProductListRowViewModel.PriceSort)),
        new(nameof(ColumnOnHand), nameof(ProductListRowViewModel.OnHand), 110, Views.TableCellKind.Tabular, nameof(ProductListRowViewModel.OnHandSort)),
        new(nameof(ColumnStatusShown), nameof(ProductListRowViewModel.Status), 140),
        new(nameof(ColumnLastActivity), nameof(ProductListRowViewModel.LastActivity), 140),
    ];

    public string ExportSaveAnywayLabel { get; private set; } = string.Empty;
    public string ExportCancelLabel { get; private set; } = string.Empty;
    public TableChromeText TableChrome { get; private set; } = null!;
    public IValueFormatter Formatter { get; }

    // Whether the host lets this user stage a write at all.
    public bool IsWriteAllowed => writeAllowed?.Invoke() ?? true;

    // Whether the edition's catalogue is at its ceiling — the page stages no new product.
    public bool IsAtProductLimit => productLimit is { } limit && last is { } shown && shown.CatalogueSize >= limit;

    // The new-product button's switch: its enabled state and the reason it is off.
    public bool CanStartNew => !IsAtProductLimit;
    /// <summary>
    /// The product ceiling is only known after AttachProductLimit. Until then the button stays
    /// live.
    /// </summary>
    public string NewDisabledReason => IsAtProductLimit ? Localiser.Text(ProductsStringKeys.RefusedProductLimit) : string.Empty;

    // Null while the button is live, so no tip shows.
    public string? NewDisabledTip => IsAtProductLimit ? NewDisabledReason : null;

    // Attached once the host has read the edition's ceiling — the page starts before that read
    // returns, so the refusal the button shows joins it here.
    public void AttachProductLimit(int limit)
    {
        productLimit = limit;
        Notify(nameof(IsAtProductLimit));
        Notify(nameof(CanStartNew));
        Notify(nameof(NewDisabledReason));
        Notify(nameof(NewDisabledTip));
    }

    // The edition's product ceiling; null until the host has read it, so the button stays live.
    private int? productLimit;

    public void AttachWriteAllowed(Func<bool> allowed)
    {
        ArgumentNullException.ThrowIfNull(allowed);
        writeAllowed = allowed;
        Notify(nameof(IsWriteAllowed));
    }

    // The label-printing entry's text and route, attached by the host; without them the entry stays hidden.
    private Func<string>? printLabelsLabel;
    private Func<IReadOnlyList<Guid>, bool>? printLabels;

    /// <summary>
    /// Label printing is offered even with nothing ticked, because PrintLabels then falls back to
    /// every product row on the page.
    /// </summary>
    public bool CanPrintLabels => printLabels != null && (selectedOrder.Count > 0 || Rows.Count > 0);
    public string PrintLabelsLabel => printLabelsLabel?.Invoke() ?? string.Empty;

    public void AttachPrintLabels(Func<string> label, Func<IReadOnlyList<Guid>, bool> route)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(route);
        printLabelsLabel = label;
        printLabels = route;
        Notify(nameof(CanPrintLabels));
        Notify(nameof(PrintLabelsLabel));

        // Selection opens for printing as well.
        Notify(nameof(CanSelectProducts));
        Notify(nameof(RowSelection));
        Notify(nameof(ShowsSelectionBar));
        Notify(nameof(ShowsSelectionActions));
        Notify(nameof(ColumnSelect));
    }

    // Prints labels for the ticked products, or for every product row the page shows.
    public void PrintLabels()
    {
        if (printLabels is not { } hand)
        {
            return;
        }

        if (selectedOrder.Count > 0)
        {
            hand([.. selectedOrder]);

            return;
        }

        // With nothing ticked, every product row on the page, a parent standing for its options.
        if (Rows.Count > 0)
        {
            // Without a page, the visible rows are used. With one, a parent header is replaced by
            // its options, and show-all links and dividers are left out.
            IEnumerable<Guid> all = last is null
                ? Rows.Select(row => row.ProductUid)
                : last.Rows.Where(row => row.Kind == ProductListRowKind.Product)
                      .SelectMany(row => row.IsParent ? row.Options : [row.ProductUid]);
            // A product reachable both as its own row and through its parent is printed only once.
            hand([.. all.Distinct()]);
        }
    }

    // Bulk edit works on the ticked products, or on every product the filters leave.
    public bool CanEditInBulk => editInBulk is not null && (selectedOrder.Count > 0 || Rows.Count > 0);
    public bool CanEditInBulkSelection => editInBulk is not null && selectedOrder.Count > 0;
    public string EditInBulkLabel => editInBulkLabel?.Invoke() ?? string.Empty;

    // Attached once, where the save file lives — without it the page opens no dialog.
    private Func<string>? editInBulkLabel;
    private Func<IReadOnlyList<Guid>, bool>? editInBulk;

    public void AttachEditInBulk(Func<string> label, Func<IReadOnlyList<Guid>, bool> route)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(route);
        editInBulkLabel = label;
        editInBulk = route;
        Notify(nameof(CanEditInBulk));
        Notify(nameof(CanEditInBulkSelection));
        Notify(nameof(ShowsSelectionActions));
        Notify(nameof(EditInBulkLabel));
        Notify(nameof(CanSelectProducts));
        Notify(nameof(RowSelection));
        Notify(nameof(ShowsSelectionBar));
        Notify(nameof(ColumnSelect));
    }

    // The ticked products when there are any, otherwise every product the filters match.
    public async Task EditInBulkAsync(CancellationToken cancellationToken = default)
    {
        if (editInBulk is not { } route)
        {
            return;
        }

        if (selectedOrder.Count > 0)
        {
            route([.. selectedOrder]);

            return;
        }

        UserActor? who = actor();
        if (who is null)
        {
            return;
        }

        // A one-row page is enough here. IncludeMatchingUids brings the ids of every product the
        // filters match, not just the page.
        ProductListRequest request = Request(0, 1) with { IncludeMatchingUids = true };
        GuardedOutcome<ProductListPage> result = await Task.Run(() => list.InvokeAsync(who, request, cancellationToken), cancellationToken).ConfigureAwait(true);
        // An empty match set sends nothing to bulk edit.
        if (result is { Verdict: GuardVerdict.Executed, Result.MatchingUids: { Count: > 0 } matching })
        {
            route([.. matching]);
        }
    }

    // The button face's count, and the template's row-selection adapter.
    public int SelectedCount => selectedOrder.Count;

    public ITableSelection? RowSelection
    {
        get
        {
            if (!CanSelectProducts)
            {
                return null;
            }

            // The grid's selection adapter, built once selection is possible.
            return rowSelection ??= new TableSelection(
                () => selectedOrder.Count,
                () => !selectingAll,
                SelectPage,
                () => ViewTasks.Observe(SelectAllAsync()),
                ClearSelection);
        }
    }

    private TableSelection? rowSelection;

    // Selection opens once any action that works on picks is attached.
    public bool CanSelectProducts => printLabels != null || editInBulk != null || tidy != null;

    public bool ShowsSelectionBar => CanSelectProducts && IsList;
    public string SelectionNote => selectionNote;
    public bool HasSelectionNote => selectionNote.Length > 0;

    // Ticks every selectable row on the page; with all rows shown a family header is left to its
    // option rows.
    public void SelectPage()
    {
        foreach (var (productUid, mark) in marks)
        {
            if (!mark.CanSelect)
            {
                continue;
            }

            // In AllRows the option rows are shown separately, so a tick on the header is left
            // out. Otherwise the same options would be counted once from the header and once from
            // their own rows.
            if (!familyOptions.ContainsKey(productUid) || show != ProductListShow.AllRows)
            {
                mark.IsSelected = true;
            }
        }
    }

    // True while Select all reads the matching set, so a second press waits.
    private bool selectingAll;

    // Ticks every product the filters match, up to SelectAllCap; a note says when more matched.
    public async Task SelectAllAsync(CancellationToken cancellationToken = default)
    {
        UserActor? who = actor();
        // The check on selectingAll makes a second press return at once while the first read is
        // still in flight.
        if (who is null || selectingAll)
        {
            return;
        }

        selectingAll = true;
        // Changed tells the selection adapter that Select all is unavailable until the read
        // returns.
        rowSelection?.Changed();

        GuardedOutcome<ProductListPage> result;
        try
        {
            ProductListRequest request = Request(0, 1) with { IncludeMatchingUids = true };

            result = await Task.Run(
                        () => list.InvokeAsync(who, request, cancellationToken),
                        cancellationToken)
                .ConfigureAwait(true);
        }
        finally
        {
            // The flag is cleared in finally, so a failed or cancelled read does not leave Select
            // all switched off.
            selectingAll = false;
            rowSelection?.Changed();
        }

        if (result is { Verdict: GuardVerdict.Executed, Result.MatchingUids: { } uids })
        {
            // Only the first SelectAllCap ids, 5,000, are added. Ids already picked keep their
            // first place in the press order.
            foreach (Guid uid in uids.Take(SelectAllCap))
            {
                if (selectedSet.Add(uid))
                {
                    selectedOrder.Add(uid);
                }
            }

            // The note names the cap, not how many matched. For example, 7,200 matches ticks 5,000
            // products and tells the user that 5,000 were picked.
            selectionNote = uids.Count > SelectAllCap
                ? Localiser.Text(ProductsPageStringKeys.SelectAllCapped, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(SelectAllCap) })
                : string.Empty;
            ShowMarks();
            NotifySelection();
        }
    }

    public void ClearSelection()
    {
        selectedOrder.Clear();
        selectedSet.Clear();
        selectionNote = string.Empty;

        // Show changes only the drawn tick, so clearing does not call back into Tick for every
        // row.
        foreach (ProductRowMark mark in marks.Values)
        {
            mark.Show(false);
        }

        NotifySelection();
    }

    // Headers show ticked when all their options are; other rows by their own pick.
    private void ShowMarks()
    {
        foreach (var (productUid, mark) in marks)
        {
            // A header reads as ticked only when every one of its options is picked. One option
            // left out shows the header unticked.
            mark.Show(familyOptions.TryGetValue(productUid, out IReadOnlyList<Guid>? inside)
                ? inside.All(selectedSet.Contains)
                : selectedSet.Contains(productUid));
        }
    }

    // A header takes its options with it, both ways; a child takes only itself. The order list
    // keeps the first press's place.
    private void Tick(Guid productUid, bool on)
    {
        // A header with options stands for them. Its own id never enters the picks, so the count
        // and the actions see only the options.
        if (familyOptions.TryGetValue(productUid, out IReadOnlyList<Guid>? options))
        {
            foreach (Guid uid in options)
            {
                if (on)
                {
                    if (selectedSet.Add(uid))
                    {
                        selectedOrder.Add(uid);
                    }
                }
                else if (selectedSet.Remove(uid))
                {
                    // Removing from the list is a linear search. The set is checked first, so the
                    // list is only searched for an id that is really present.
                    selectedOrder.Remove(uid);
                }
            }

            ShowMarks();
            NotifySelection();

            return;
        }

        if (on)
        {
            if (selectedSet.Add(productUid))
            {
                selectedOrder.Add(productUid);
            }
        }
        else if (selectedSet.Remove(productUid))
        {
            selectedOrder.Remove(productUid);
        }

        ShowMarks();
        NotifySelection();
    }

    // Tells the bindings the picks moved; a real move also restarts the tidy preview.
    private void NotifySelection(bool selectionMoved = true)
    {
        if (selectionMoved)
        {
            // Only a real change bumps the stamp. Resolve notifies with false, so a language
            // change does not start a new tidy preview.
            selectionStamp++;
        }

        Notify(nameof(SelectedCount));
        rowSelection?.Changed();
        Notify(nameof(SelectionNote));
        Notify(nameof(HasSelectionNote));
        Notify(nameof(CanPrintLabels));
        Notify(nameof(CanEditInBulk));
        Notify(nameof(CanEditInBulkSelection));
        // The preview is only re-read when the stamp or the worklist differs from the last one
        // scheduled.
        ScheduleTidyPreview();
        NotifyTidy();
    }

    public string SearchText
    {
        get => searchText;
        set => searchText = value ?? string.Empty;
    }

    public bool IsSearching => searched.Length > 0;

    public bool IsLiveSearchAvailable => actor()?.Permissions.Has(Permissions.CatalogView) ?? false;

    // Runs a search after the typing pause; a newer keystroke cancels the wait.
    public async Task QueueSearchAsync()
    {
        CancelPendingSearch();
        string text = searchText.Trim();
        if (text.Length == 0)
        {
            // An emptied box only triggers a run when a term is still being filtered on. Clearing
            // an already empty box does not reload the page.
            if (searched.Length > 0)
            {
                // No token is passed, so the return to the plain list cannot be cancelled by the
                // next keystroke's cancellation.
                await RunSearchAsync(string.Empty, CancellationToken.None).ConfigureAwait(true);
            }

            return;
        }

        // A term that normalises to nothing, such as pure punctuation, would match on no field. It
        // is dropped here rather than sent as a find.
        if (!IsLiveSearchAvailable || SearchNormaliser.Normalise(text).Trim().Length == 0)
        {
            return;
        }

        CancellationTokenSource pending = new();
        CancellationToken token = pending.Token;
        pendingSearch = pending;
        // Each queued search takes a fresh number before its pause. If another keystroke or search
        // takes a newer one during the pause, this one stands down without reading anything.
        int mine = ++searchVersion;
        try
        {
            if (SearchDelay > TimeSpan.Zero)
            {
                await Task.Delay(SearchDelay, token).ConfigureAwait(true);
            }

            // The check after the pause catches a newer search that began when cancellation alone
            // would not have caught it, for example one started by SearchAsync.
            if (mine == searchVersion)
            {
                // The number was already taken above, so the run reuses it rather than taking
                // another. A second increment would make this run's own check at the end of the
                // find fail against itself.
                await RunSearchAsync(text, token, takeVersion: false).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public string? SortColumn => EffectiveSort.Sort switch { ProductListSort.Name => nameof(ProductListRowViewModel.Name), ProductListSort.Created => nameof(ProductListRowViewModel.CreatedSort), ProductListSort.Price => nameof(ProductListRowViewModel.PriceSort), ProductListSort.OnHand => nameof(ProductListRowViewModel.OnHandSort), _ => null };
    public ListSortDirection SortDirection => EffectiveSort.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;

    // Best match has no column — the note under the grid says so.
    public bool IsBestMatchSort => EffectiveSort.Sort == ProductListSort.BestMatch;
    public string SortNote => IsBestMatchSort ? Localiser.Text(ProductsPageStringKeys.SortedBestMatch) : string.Empty;
    public bool HasSortNote => SortNote.Length > 0;

    // Shop-wide, so it is always the sentence rather than a table's filtered nothing.
    public string Refusal => refusal;
    public bool IsRefused => refusal.Length > 0;

    // A store that has never held an item is not a table with an empty filter: the source is
    // named, the one action offered, and the filtered empty state behind both stands down.
    public bool IsEmptyShop
    {
        get
        {
            ProductListPage? page = last;

            return page is not null && page.CatalogueSize == 0 && !IsRefused;
        }
    }

    // The grid and its toolbar — neither the refusal nor the empty store draws a grid.
    public bool IsList => last is not null && !IsRefused && !IsEmptyShop;

    public bool HasSearchTruncated => SearchTruncatedText.Length > 0;

    public bool HasSearchRebuildNotice => SearchRebuildNotice.Length > 0;
    public string ColumnSelect => CanSelectProducts ? Localiser.Text(ProductsPageStringKeys.ColumnSelect) : string.Empty;

    public bool IsExportAvailable => export is not null && (actor()?.Permissions.Has(ExportPermission) ?? false);
    public string ExportMessage => exportMessage;
    public bool HasExportMessage => exportMessage.Length > 0;

    // True while the page asks whether to save a file that cannot hold every character.
    public bool IsExportConfirming => pendingUnrepresentable > 0;
    public string ExportConfirmText => pendingUnrepresentable == 0
        ? string.Empty
        : Localiser.Plural(StockOnHandStringKeys.ExportUnrepresentable, pendingUnrepresentable, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(pendingUnrepresentable) });
    public TableExportFormat PendingExportFormat => pendingFormat;
    public string ExportFileStem => Localiser.Text(ProductsPageStringKeys.ExportTitle);

    // Attached by the host once the file picker exists; without it the page offers no export.
    private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>>? export;

    public void AttachExport(Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool, CancellationToken, Task<RecordExportOutcome>> exporter)
    {
        ArgumentNullException.ThrowIfNull(exporter);
        export = exporter;
        Notify(nameof(IsExportAvailable));
    }

    public void Narrow(ProductWorklist chosen, Guid? category, Guid? brand)
    {
        worklist = chosen;
        categoryUid = category;
        brandUid = brand;
        pageIndex = 0;
    }

    public Task LoadAsync(CancellationToken cancellationToken = default) => LoadPageAsync(reread: true, cancellationToken);

    // Reads one page; paging reuses the recorded basis until it goes stale or a fresh read drops it.
    private async Task LoadPageAsync(bool reread, CancellationToken cancellationToken = default)
    {
        // Every load takes a number. Only the newest load may draw, so an older page that returns
        // late never paints over a newer one.
        int mine = ++version;
        UserActor? who = actor();
        if (who is null)
        {
            Refuse(Localiser.Text(ProductsPageStringKeys.ListRefused));

            return;
        }

        // The stored show choice is awaited before the first request is built. Without that, the
        // first page could be read in the default Grouped shape and then read again.
        await LoadShowPreferenceAsync().ConfigureAwait(true);

        // A fresh read, or a stale basis, drops the basis and the picture cache.
        if (reread || FreshBasis() is null)
        {
            basis = null;
            pictureCache = new();
        }

        // The import filter's worklist rides on this load, so the resolve precedes the read and
        // the request the page sends carries the resolved set.
        await ResolveImportFilterAsync(cancellationToken).ConfigureAwait(true);
        // The import read is awaited, so a load that started in the meantime may already own the
        // page.
        if (mine != version)
        {
            return;
        }

        // The request is built only after the import set is resolved, so AddedByImport carries the
        // set rather than null.
        ProductListRequest request = Request(pageIndex, PageSize);
        // The cache dictionary is captured before the background work starts. The worker reads
        // this snapshot even if the field is replaced while it runs.
        Dictionary<Guid, Avalonia.Media.Imaging.Bitmap> cached = pictureCache;

        // The search this read matched is pinned beside it — a search that began while the read was
        // in flight would otherwise be compared against a result it never produced.
        string forTerm = searched;

        // Never-stocked decisions are read only on that list, and only for someone who may archive.
        ProductTidyServices? tidyAsked = worklist == ProductWorklist.NeverStocked && CanArchive ? tidy : null;
        (GuardedOutcome<ProductListPage> read, IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap> pictureSet, PackStockView levels, IReadOnlyDictionary<Guid, ProductHighlight> found, IReadOnlyDictionary<Guid, ProductTidyDecision> reasons) = await Task.Run(async () =>
        {
            GuardedOutcome<ProductListPage> work = await list.InvokeAsync(who, request, cancellationToken).ConfigureAwait(false);

            IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap> pictureBitmaps = NoPictures;
            if (work is { Verdict: GuardVerdict.Executed, Result: { } page })
            {
                // Only rows that report a picture are considered, and a product appearing twice on
                // a page is fetched once.
                List<Guid> withPicture = [.. page.Rows.Where(row => row.HasPicture).Select(row => row.ProductUid).Distinct()];
                // Pictures already in the cache are reused, so paging back and forth only asks for
                // the ones not yet drawn.
                List<Guid> drawn = [.. withPicture.Where(uid => !cached.ContainsKey(uid))];
                // The pictures call is skipped entirely when every picture is already cached.
                IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap> fresh = drawn.Count == 0 ? NoPictures : pictures(drawn);
                // A product whose picture could not be produced is left out of the set rather than
                // mapped to null. The row then draws without a picture.
                pictureBitmaps = withPicture
                    .Where(uid => cached.ContainsKey(uid) || fresh.ContainsKey(uid))
                    .ToDictionary(
                        uid => uid,
                        uid => cached.TryGetValue(uid, out Avalonia.Media.Imaging.Bitmap? kept) ? kept : fresh[uid]);
            }

            // Pack counts for the rows that hold stock.
            PackStockView fromShelf = packStock is not null && work is { Verdict: GuardVerdict.Executed, Result: { } counted }
                ? packStock.Read(counted.Rows.Where(row => row.OnHand is { ScaledUnits: > 0 }).Select(row => row.ProductUid))
                : PackStockView.None;

            // Where each found product matched, for the rows this page carries.
            IReadOnlyDictionary<Guid, ProductHighlight> marks = forTerm.Length > 0 && request.Matching is not null && work is { Verdict: GuardVerdict.Executed, Result: { } ranked }
                ? ProductListMarks.Compute(forTerm, ranked.Rows)
                : ProductListMarks.None;

            // The never-stocked decisions for the page's own rows.
            IReadOnlyDictionary<Guid, ProductTidyDecision> whats = tidyAsked is not null && work is { Verdict: GuardVerdict.Executed, Result: { } asked }
                ? await ReadTidyReasonsAsync(tidyAsked, asked.Rows, cancellationToken).ConfigureAwait(false)
                : NoTidyReasons;

            return (work: work, pictures: pictureBitmaps, levels: fromShelf, highlights: marks, whats: whats);
        }, cancellationToken).ConfigureAwait(true);

        // A search that began while this read was in flight has a newer page coming; drawing this
        // one first would paint the wrong rows. So would a result that arrives after the box was
        // edited away, or a key that emptied it, which left nothing in flight of its own.
        if (mine != version || !string.Equals(forTerm, searched, StringComparison.Ordinal))
        {
            return;
        }

        if (read is not { Verdict: GuardVerdict.Executed, Result: { } loaded })
        {
            // A Forbidden verdict gets the locked back-office sentence. Any other failure gets the
            // general refusal.
            Refuse(read.Verdict == GuardVerdict.LicenceLocked ? Localiser.Text(AccessStringKeys.LockedBackOffice) : Localiser.Text(ProductsPageStringKeys.ListRefused));

            return;
        }

        refusal = string.Empty;
        last = loaded;
        searchMarks = found;
        tidyReasons = reasons;
        NotifyTidyReasons();
        // The divider for products found elsewhere is only drawn in best-match order. Once the
        // find is reordered by a column, its ranking no longer groups those products.
        searchGroups = forTerm.Length > 0 && request.Matching is not null && request.Sort == ProductListSort.BestMatch;
        // When the server hands back the same basis object, basisTaken is kept. A reused basis
        // therefore still expires BasisLifetimeMs after it was first taken, not after each page.
        if (!ReferenceEquals(basis, loaded.Basis))
        {
            basis = loaded.Basis;
            basisTaken = Environment.TickCount64;
        }

        // Clamped by the page's own arithmetic, so a store that shrank under the user lands on
        // its last page and the caption names the page the rows are on.
        pageIndex = loaded.PageIndex;

        // Exactly the pictures this read brought; the cache keeps them for the next page.
        drawnPictures = pictureSet;
        // The cache is a copy, so it only holds pictures for the products on the page just drawn.
        // Pictures from earlier pages are not kept.
        pictureCache = new Dictionary<Guid, Avalonia.Media.Imaging.Bitmap>(pictureSet);
        packLabels = new PackStockLabels(levels, Formatter);
        Refresh();
    }

    // The box's own button and its Enter share this; it cancels a search still waiting so a stale
    // keystroke cannot race the click.
    public async Task SearchAsync(CancellationToken cancellationToken = default)
    {
        CancelPendingSearch();
        await RunSearchAsync(searchText.Trim(), cancellationToken, takeVersion: true).ConfigureAwait(true);
    }

    private async Task RunSearchAsync(string term, CancellationToken cancellationToken, bool takeVersion = true)
    {
        // A call that does not own a fresh number still checks the current one, so a stream of
        // ownerless runs cannot starve a waiting search.
        int mine = takeVersion ? ++searchVersion : searchVersion;

        // A term that changed is a new find — its order replaces the old screen's and its choices
        // cannot survive it. The same term paging through its pages keeps both, because the
        // matching set is the set's identity and Next carries it.
        if (!string.Equals(term, searched, StringComparison.Ordinal))
        {
            searchSort = null;
            expandedFamilies.Clear();
            collapsedFamilies.Clear();
        }

        searched = term;
        // Every new find, and every cleared box, starts on the first page, whatever page the old
        // result was on.
        pageIndex = 0;
        searchTruncated = false;

        // Clearing the box hands the order back to the screen's own sort.
        if (term.Length == 0)
        {
            // With no matching set, EffectiveSort falls back to the screen's own sort and column.
            matching = null;
            await LoadPageAsync(reread: false, cancellationToken).ConfigureAwait(true);

            return;
        }

        UserActor? who = actor();
        if (who is null)
        {
            Refuse(Localiser.Text(ProductsPageStringKeys.ListRefused));

            return;
        }

        // The find asks only for products in stock, and it reads at most SearchLimit hits before
        // the list narrows further.
        GuardedOutcome<ProductSearchResult> found = await Task.Run(() => search.InvokeAsync(who, new ProductSearchRequest(term, Limit: SearchLimit, Scope: ProductSearchScope.StockTracked), cancellationToken), cancellationToken).ConfigureAwait(true);
        // Another search began while this find was reading, so its hits would be ranked for a term
        // no longer in the box.
        if (mine != searchVersion)
        {
            return;
        }

        if (found.Verdict != GuardVerdict.Executed)
        {
            Refuse(Localiser.Text(ProductsPageStringKeys.ListRefused));

            return;
        }

        // The ranked ids become the Matching set that every later page request carries. Paging
        // therefore does not repeat the find.
        matching = [.. found.Result!.Hits.Select(hit => hit.Uid)];
        // When the find reached SearchLimit, Resolve shows the truncated note rather than
        // presenting a partial set as complete.
        searchTruncated = found.Result.Truncated;
        await LoadPageAsync(reread: false, cancellationToken).ConfigureAwait(true);
    }

    // The next stroke inside the wait supersedes it.
    private void CancelPendingSearch()
    {
        CancellationTokenSource? pending = pendingSearch;
        pendingSearch = null;
        pending?.Cancel();
    }

    public void ToggleFilters()
    {
        // The toggle flips what the panel shows. With a filter in force it reads as open, so the
        // first press sets the flag to false.
        filtersOpen = !IsFiltersOpen;
        Notify(nameof(IsFiltersOpen));
    }

    public void ClearFilters()
    {
        categoryUid = null;
        brandUid = null;
        stock = ProductStockFilter.Any;
        pageIndex = 0;
        // Clearing keeps the worklist and the search. Only the category, brand and stock filters
        // are reset.
        _ = LoadPageAsync(reread: false);
    }

    // A header click: while a find is showing it reorders the find, otherwise the screen's own sort.
    public void SortBy(string memberPath, ListSortDirection direction)
    {
        ProductListSort chosen = memberPath switch
        {
            nameof(ProductListRowViewModel.CreatedSort) => ProductListSort.Created,
            nameof(ProductListRowViewModel.PriceSort) => ProductListSort.Price,
            nameof(ProductListRowViewModel.OnHandSort) => ProductListSort.OnHand,
            _ => ProductListSort.Name,
        };
        bool descend = direction == ListSortDirection.Descending;
        // While a find is showing, a header click reorders only the find. The screen's own sort is
        // left as it was for when the box is cleared.
        if (searched.Length > 0 && matching is not null)
        {
            searchSort = (chosen, descend);
        }
        else
        {
            sort = chosen;
            descending = descend;
        }

        pageIndex = 0;
        _ = LoadPageAsync(reread: false);
    }

    public void Open(ProductListRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsGroupLine)
        {
            return;
        }

        if (row.IsShowAllLink)
        {
            // The show-all link opens the whole family instead of opening a product.
            _ = ShowAllOptionsAsync(row.ProductUid);

            return;
        }

        OpenRequested?.Invoke(this, row.ProductUid);
    }

    public void New()
    {
        // At the ceiling, New does nothing, even when it is invoked by key rather than by the
        // button.
        if (IsAtProductLimit)
        {
            return;
        }

        NewRequested?.Invoke(this, EventArgs.Empty);
    }

    // Reads every row the filters leave, page by page up to ExportCap, and hands them to the exporter.
    public async Task ExportAsync(TableExportFormat format, Func<byte[], CancellationToken, Task<bool>> save, bool acceptUnrepresentable = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        if (export is null || actor() is not { } who)
        {
            return;
        }

        // The export reads in the AllRows shape, so options appear as their own lines however the
        // page is folded.
        List<ProductListRow> all = [];
        int page = 0;
        int total;
        do
        {
            // Pages of 200 rows are read until the total is covered or ExportCap is reached. For
            // example, 450 matching rows take 3 reads, and at the cap 100 reads return 20,000
            // rows.
            GuardedOutcome<ProductListPage> read = await list.InvokeAsync(who, Request(page, 200) with { Show = ProductListShow.AllRows }, cancellationToken).ConfigureAwait(true);
            if (read is not { Verdict: GuardVerdict.Executed, Result: { } shown })
            {
                // One failed page refuses the whole export rather than writing a partial file.
                SetExportMessage(Localiser.Text(StockOnHandStringKeys.ExportRefused));

                return;
            }

            all.AddRange(shown.Rows);
            total = shown.TotalRows;
            page++;
        }
        while (page * 200 < total && all.Count < ExportCap);

        // The export is not null here, because the entry check returned when it was.
        RecordExportOutcome outcome = await export!(format, ExportData(all), save, acceptUnrepresentable, cancellationToken).ConfigureAwait(true);
        switch (outcome.Kind)
        {
            case RecordExportKind.Done:
                pendingUnrepresentable = 0;
                SetExportMessage(Localiser.Plural(StockOnHandStringKeys.ExportDone, outcome.Rows, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(outcome.Rows) }));

                break;

            case RecordExportKind.Unrepresentable:
                // The format is kept so the Save anyway button can repeat this export in the same
                // format with acceptUnrepresentable set.
                pendingUnrepresentable = outcome.UnrepresentableCharacters;
                pendingFormat = format;
                SetExportMessage(string.Empty);

                break;

            case RecordExportKind.Refused:
                SetExportMessage(Localiser.Text(StockOnHandStringKeys.ExportRefused));

                break;

            case RecordExportKind.FileFailed:
                SetExportMessage(Localiser.Text(StockOnHandStringKeys.ExportFileFailed));

                break;

            default:
                // Any other outcome clears the pending confirmation and says nothing.
                pendingUnrepresentable = 0;
                SetExportMessage(string.Empty);

                break;
        }

        Notify(nameof(IsExportConfirming));
        Notify(nameof(ExportConfirmText));
    }

    public void CancelExport()
    {
        pendingUnrepresentable = 0;
        Notify(nameof(IsExportConfirming));
        Notify(nameof(ExportConfirmText));
    }

    public string ExportFormatName(TableExportFormat format) => format switch
    {
        TableExportFormat.Pdf => TableChrome.ExportPdf,
        TableExportFormat.Xlsx => TableChrome.ExportExcel,
        _ => TableChrome.ExportCsv,
    };

    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            // Writes that arrive while the choices are being reconciled are ignored. Refilling the
            // collections makes the bindings write back, and those writes must not start loads.
            if (value is null || reconciling || Equals(value, selectedChip))
            {
                return;
            }

            selectedChip = value;
            // Chip keys are built from the worklist's ToString, so parsing a key always gives a
            // known worklist back.
            ProductWorklist chosen = Enum.Parse<ProductWorklist>(value.Key);
            // Clicking the chip that is already in force does not reload the page.
            if (chosen != worklist)
            {
                worklist = chosen;
                pageIndex = 0;
                _ = LoadPageAsync(reread: false);
            }
        }
    }

    public ProductWorklist Worklist => worklist;
    /// <summary>
    /// The filter panel stays open whenever a filter is in force, even if the user toggled it
    /// closed.
    /// </summary>
    public bool IsFiltersOpen => filtersOpen || categoryUid is not null || brandUid is not null || stock != ProductStockFilter.Any;

    public ProductFilterChoice? SelectedCategory
    {
        get => selectedCategory;
        set
        {
            if (value is null || reconciling || Equals(value, selectedCategory))
            {
                return;
            }

            selectedCategory = value;
            categoryUid = value.Uid;
            pageIndex = 0;
            _ = LoadPageAsync(reread: false);
        }
    }

    public ProductFilterChoice? SelectedBrand
    {
        get => selectedBrand;
        set
        {
            if (value is null || reconciling || Equals(value, selectedBrand))
            {
                return;
            }

            selectedBrand = value;
            brandUid = value.Uid;
            pageIndex = 0;
            _ = LoadPageAsync(reread: false);
        }
    }

    public ProductStockChoice? SelectedStock
    {
        get => selectedStock;
        set
        {
            if (value is null || reconciling || Equals(value, selectedStock))
            {
                return;
            }

            selectedStock = value;
            stock = value.Filter;
            pageIndex = 0;
            _ = LoadPageAsync(reread: false);
        }
    }

    public ProductListShow Show => show;
    public ProductShowChoice? SelectedShow
    {
        get => selectedShow;
        set
        {
            if (value is null || reconciling || Equals(value, selectedShow))
            {
                return;
            }

            selectedShow = value;
            show = value.Show;
            showChosen = true;
            // Any change of show starts again from the first page, because the new shape pages its
            // rows differently.
            pageIndex = 0;

            // Folding by hand belongs to the show it was made under, so a new choice starts clean.
            expandedFamilies.Clear();
            collapsedFamilies.Clear();
            if (saveShow is { } save)
            {
                // The choice is copied before the save is queued, so the save writes this choice
                // even if another is made before it runs.
                ProductListShow kept = show;
                _ = Task.Run(() => save(kept));
            }

            _ = LoadPageAsync(reread: false);
        }
    }

    // Attached once, where the save file lives.
    public void AttachShowPreference(Func<ProductListShow> load, Action<ProductListShow> save)
    {
        ArgumentNullException.ThrowIfNull(load);
        ArgumentNullException.ThrowIfNull(save);
        loadShow = load;
        saveShow = save;
        // Clearing the cached read means the next load reads from the newly attached store.
        showLoading = null;
    }

    /// <summary>
    /// The read starts once. Every later load awaits the same task, so the stored choice is loaded
    /// a single time.
    /// </summary>
    private Task LoadShowPreferenceAsync() => showLoading ??= ReadShowPreferenceAsync();

    private async Task ReadShowPreferenceAsync()
    {
        if (loadShow is not { } load)
        {
            return;
        }

        // The load delegate runs on the thread pool, and the result returns to the calling context
        // to set the show.
        ProductListShow stored = await Task.Run(load).ConfigureAwait(true);
        // A choice the user made while the stored one was still being read takes priority over it.
        if (!showChosen)
        {
            show = stored;
            ReconcileShow();
        }
    }

    // Opens a collapsed family or folds an expanded one, then rereads the page.
    public Task ToggleFamilyAsync(ProductListRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        switch (row.Family)
        {
            case ProductListFamily.Collapsed:
                collapsedFamilies.Remove(row.ProductUid);
                expandedFamilies.Add(row.ProductUid);

                break;

            case ProductListFamily.Expanded:
                expandedFamilies.Remove(row.ProductUid);
                collapsedFamilies.Add(row.ProductUid);

                break;

            default:
                // A row with no options to fold returns without reading the page again.
                return Task.CompletedTask; // a row with no options to fold
        }

        return LoadPageAsync(reread: false);
    }

    // Opens a family whose options were cut short on the page.
    public Task ShowAllOptionsAsync(Guid parentUid)
    {
        collapsedFamilies.Remove(parentUid);
        expandedFamilies.Add(parentUid);

        return LoadPageAsync(reread: false);
    }

    // Clamped to the pages there are; a move reloads the page.
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // The upper bound is never below zero, so a list with no pages still accepts index 0.
            int clamped = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            // While the choices are being reconciled, a binding that writes back the index does
            // not start a load.
            if (clamped == pageIndex || reconciling)
            {
                return;
            }

            pageIndex = clamped;
            _ = LoadPageAsync(reread: false);
        }
    }
    /// <summary>
    /// The page count rounds up. For example, 51 rows at 25 a page makes 3 pages, and no rows makes
    /// 0 pages.
    /// </summary>
    public int PageCount => last is null ? 0 : (int)Math.Ceiling(last.TotalRows / (double)PageSize);
    public int TotalRows => last?.TotalRows ?? 0;

    protected override void Resolve()
    {
        TableChrome = TableChromeText.From(Localiser, Formatter);
        SearchPlaceholder = Localiser.Text(ProductsPageStringKeys.SearchPlaceholder);
        SearchName = Localiser.Text(ProductsPageStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(StockOnHandStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        FiltersLabel = Localiser.Text(ProductsPageStringKeys.Filters);
        NewLabel = Localiser.Text(ProductsPageStringKeys.NewProduct);
        Notify(nameof(PrintLabelsLabel));
        Notify(nameof(EditInBulkLabel));
        ChipsName = Localiser.Text(ProductsPageStringKeys.ChipsName);
        CategoryFilterLabel = Localiser.Text(ProductsPageStringKeys.FilterCategory);
        BrandFilterLabel = Localiser.Text(ProductsPageStringKeys.FilterBrand);
        StockFilterLabel = Localiser.Text(ProductsPageStringKeys.FilterStock);
        ClearFiltersLabel = Localiser.Text(ProductsPageStringKeys.FilterClearAll);
        ColumnCreated = Localiser.Text(ProductsPageStringKeys.ColumnCreated);
        ColumnProduct = Localiser.Text(ProductsPageStringKeys.ColumnProduct);
        ColumnCategory = Localiser.Text(ProductsPageStringKeys.ColumnCategory);
        ColumnUnit = Localiser.Text(ProductsPageStringKeys.ColumnUnit);
        ColumnPrice = Localiser.Text(ProductsPageStringKeys.ColumnPrice);
        ColumnOnHand = Localiser.Text(ProductsPageStringKeys.ColumnOnHand);
        ColumnStatus = Localiser.Text(ProductsPageStringKeys.ColumnStatus);
        EmptyHeading = Localiser.Text(ProductsPageStringKeys.EmptyHeading);
        EmptyStateText = Localiser.Text(ProductsPageStringKeys.EmptyText);
        EmptyStateCounter = Localiser.Text(ProductsPageStringKeys.EmptyCounter);
        EmptyAction = Localiser.Text(ProductsPageStringKeys.EmptyAction);
        ExportSaveAnywayLabel = Localiser.Text(StockOnHandStringKeys.ExportSaveAnyway);
        ExportCancelLabel = Localiser.Text(StockOnHandStringKeys.ExportCancel);
        SearchTruncatedText = searchTruncated ? Localiser.Text(ProductsPageStringKeys.SearchTruncated) : string.Empty;
        // While the search store is rebuilding, the notice gives done and total and is pluralised
        // on the total. After a failed rebuild it gives the failure sentence instead.
        SearchRebuildNotice = searchRebuild is { IsRunning: true } running
            ? Localiser.Plural(SearchRebuildStringKeys.Disclosure, running.Progress.Total, new Dictionary<string, string>(StringComparer.Ordinal) { ["done"] = Formatter.Count(running.Progress.Done), ["total"] = Formatter.Count(running.Progress.Total) })
            : searchRebuild is { Failed: true } ? Localiser.Text(SearchRebuildStringKeys.Failed) : string.Empty;
        ShowLabel = Localiser.Text(ProductsPageStringKeys.ShowLabel);
        ReconcileChips();
        ReconcileFilters();
        ReconcileShow();
        ReconcileRows();
        NotifySelection(selectionMoved: false);
        RowsCaption = last is not { } page
            ? string.Empty
            : Localiser.Plural(ProductsPageStringKeys.RowsCaption, page.ProductCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(page.ProductCount) });
        if (IsAtProductLimit)
        {
            // At the product ceiling, the refusal is joined onto the row count, so the reason the
            // new button is off is visible without hovering over it.
            RowsCaption = RowsCaption.Length == 0 ? NewDisabledReason : RowsCaption + " " + NewDisabledReason;
        }

        Notify(nameof(IsAtProductLimit));
        Notify(nameof(CanStartNew));
        Notify(nameof(NewDisabledReason));
        Notify(nameof(NewDisabledTip));
        // The filtered empty sentence is only set when a page arrived with no rows at all. A
        // refusal, with no page, shows none.
        EmptyText = last is null || last.TotalRows > 0
            ? string.Empty
            : Localiser.Text(ProductsPageStringKeys.EmptyFiltered, new Dictionary<string, string>(StringComparer.Ordinal) { ["filters"] = FiltersText() });
    }

    // The order the page reads in: the find's own while one is showing, else the screen's sort.
    private (ProductListSort Sort, bool Descending) EffectiveSort =>
        searched.Length <= 0 || matching is null
            ? (sort, descending)
            : searchSort ?? (ProductListSort.BestMatch, false);

    private ProductListRequest Request(int page, int size)
    {
        (ProductListSort sortBy, bool descend) = EffectiveSort;

        return new ProductListRequest
        {
            Matching = matching,
            Worklist = worklist,
            CategoryUid = categoryUid,
            BrandUid = brandUid,
            Stock = stock,
            Sort = sortBy,
            Descending = descend,
            Show = show,
            AddedByImport = importProducts,
            ExpandedFamilies = new HashSet<Guid>(expandedFamilies),
            CollapsedFamilies = new HashSet<Guid>(collapsedFamilies),
            PageIndex = page,
            PageSize = size,
            Basis = FreshBasis(),
        };
    }

    /// <summary>
    /// A basis older than BasisLifetimeMs, 30,000 ms, counts as none. The next request then reads
    /// afresh and the caller drops the picture cache with it.
    /// </summary>
    private ProductListBasis? FreshBasis() =>
        basis is null || Environment.TickCount64 - basisTaken > BasisLifetimeMs ? null : basis;

    private void Refuse(string sentence)
    {
        refusal = sentence;
        last = null;
        basis = null;
        Refresh();
    }

    private void SetExportMessage(string message)
    {
        exportMessage = message;
        Notify(nameof(ExportMessage));
        Notify(nameof(HasExportMessage));
    }

    private void ReconcileChips()
    {
        string CountOf(int? n) => n is { } count ? Formatter.Count(count) : string.Empty;

        reconciling = true;
        try
        {
            ProductWorklistCounts? counts = last?.Counts;
            List<ChipOption> chips =
            [
                Chip(ProductWorklist.All, ProductsPageStringKeys.ChipAll, CountOf(counts?.All), StatTone.Neutral),
                Chip(ProductWorklist.Incomplete, ProductsPageStringKeys.ChipIncomplete, CountOf(counts?.Incomplete), StatTone.Warn),
                Chip(ProductWorklist.NoBarcode, ProductsPageStringKeys.ChipNoBarcode, CountOf(counts?.NoBarcode), StatTone.Neutral),
                Chip(ProductWorklist.NoCategory, ProductsPageStringKeys.ChipNoCategory, CountOf(counts?.NoCategory), StatTone.Neutral),
                Chip(ProductWorklist.NotSold, ProductsPageStringKeys.ChipNotSold, CountOf(counts?.NotSold), StatTone.Neutral),
                Chip(ProductWorklist.Archived, ProductsPageStringKeys.ChipArchived, CountOf(counts?.Archived), StatTone.Neutral),
            ];
            if (tidy is not null)
            {
                chips.Add(Chip(ProductWorklist.NeverStocked, ProductsTidyStringKeys.ChipNeverStocked, CountOf(counts?.NeverStocked), StatTone.Neutral));
            }

            Refill(Chips, chips);
            // When the chosen worklist has no chip, for example NeverStocked before the tidy
            // services are attached, the first chip is selected instead. The worklist then falls
            // back to All.
            selectedChip = Chips.FirstOrDefault(option => option.Key == worklist.ToString()) ?? Chips[0];
            if (selectedChip.Key != worklist.ToString())
            {
                worklist = ProductWorklist.All;
            }
        }
        finally
        {
            reconciling = false;
        }

        Notify(nameof(SelectedChip));
    }

    private static void Refill<T>(ObservableCollection<T> target, List<T> next)
    {
        // When the contents are unchanged, the collection is not cleared. This stops the pickers
        // from losing their selection and flickering on every reload.
        if (target.SequenceEqual(next))
        {
            return;
        }

        target.Clear();
        foreach (T item in next)
        {
            target.Add(item);
        }
    }

    private ChipOption Chip(ProductWorklist key, ResourceKey label, string count, StatTone tone) =>
        new(key.ToString(), Localiser.Text(label), count, tone);

    // The filter choices: top categories with their children beneath, brands, and the stock states
    // the edition offers. An archived entry stays only while it is the one chosen.
    private void ReconcileFilters()
    {
        reconciling = true;
        try
        {
            List<ProductFilterChoice> categories = [new ProductFilterChoice(null, Localiser.Text(ProductsPageStringKeys.FilterAnyCategory))];
            List<ProductFilterChoice> brands = [new ProductFilterChoice(null, Localiser.Text(ProductsPageStringKeys.FilterAnyBrand))];
            if (last is { } page)
            {
                // Archived categories and brands are hidden unless they are the one currently
                // chosen. A filter in force is never left without an entry to show it.
                foreach (ProductListCategory top in page.Categories
                             .Where(category => category.ParentUid is null && (!category.IsArchived || category.Uid == categoryUid))
                             .OrderBy(category => category.Name, StringComparer.OrdinalIgnoreCase))
                {
                    categories.Add(new ProductFilterChoice(top.Uid, top.Name));
                    // Children are listed under their top category. A child whose parent is
                    // missing from the page's categories has nowhere to appear.
                    foreach (ProductListCategory child in page.Categories
                                 .Where(category => category.ParentUid == top.Uid && (!category.IsArchived || category.Uid == categoryUid))
                                 .OrderBy(category => category.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        categories.Add(new ProductFilterChoice(child.Uid, CategoryPath(top.Name, child.Name)));
                    }
                }

                foreach (ProductListBrand brand in page.Brands
                             .Where(brand => !brand.IsArchived || brand.Uid == brandUid)
                             .OrderBy(brand => brand.Name, StringComparer.OrdinalIgnoreCase))
                {
                    brands.Add(new ProductFilterChoice(brand.Uid, brand.Name));
                }
            }

            List<ProductStockChoice> stocks =
            [
                new ProductStockChoice(ProductStockFilter.Any, Localiser.Text(ProductsPageStringKeys.StockAny)),
                new ProductStockChoice(ProductStockFilter.InStock, Localiser.Text(ProductsPageStringKeys.StockInStock)),
            ];
            // The Low stock state is offered only in editions that track low stock. The other
            // three states are always offered.
            if (EditionFeatures.Has(Feature.LowStock))
            {
                stocks.Add(new ProductStockChoice(ProductStockFilter.Low, Localiser.Text(ProductsPageStringKeys.StockLow)));
            }

            stocks.Add(new ProductStockChoice(ProductStockFilter.Out, Localiser.Text(ProductsPageStringKeys.StockOut)));
            Refill(CategoryChoices, categories);
            Refill(BrandChoices, brands);
            Refill(StockChoices, stocks);
            // A filter that no longer has a choice shows the first entry, Any. The filter field
            // itself keeps its value.
            selectedCategory = CategoryChoices.FirstOrDefault(choice => choice.Uid == categoryUid) ?? CategoryChoices[0];
            selectedBrand = BrandChoices.FirstOrDefault(choice => choice.Uid == brandUid) ?? BrandChoices[0];
            selectedStock = StockChoices.FirstOrDefault(choice => choice.Filter == stock) ?? StockChoices[0];
        }
        finally
        {
            reconciling = false;
        }

        Notify(nameof(SelectedCategory));
        Notify(nameof(SelectedBrand));
        Notify(nameof(SelectedStock));
        Notify(nameof(IsFiltersOpen));
    }

    private void ReconcileShow()
    {
        reconciling = true;
        try
        {
            List<ProductShowChoice> choices =
            [
                new ProductShowChoice(ProductListShow.Grouped, Localiser.Text(ProductsPageStringKeys.ShowGrouped)),
                new ProductShowChoice(ProductListShow.AllRows, Localiser.Text(ProductsPageStringKeys.ShowAllRows)),
                new ProductShowChoice(ProductListShow.MainProductsOnly, Localiser.Text(ProductsPageStringKeys.ShowMainOnly)),
            ];
            Refill(ShowChoices, choices);
            // The show in force must be one of the three choices built here, or First finds no
            // entry.
            selectedShow = ShowChoices.First(choice => choice.Show == show);
        }
        finally
        {
            reconciling = false;
        }

        Notify(nameof(SelectedShow));
        Notify(nameof(Show));
    }

    // Rebuilds the visible rows and their ticks from the last page.
    private void ReconcileRows()
    {
        List<ProductListRowViewModel> built = [];
        marks = new Dictionary<Guid, ProductRowMark>();
        familyOptions = new Dictionary<Guid, IReadOnlyList<Guid>>();
        ProductListPage? page = last;
        if (page is null || IsRefused)
        {
            Rows.ReplaceAll(built);

            return;
        }

        IReadOnlyDictionary<Guid, Avalonia.Media.Imaging.Bitmap> pictureSet = drawnPictures;
        string nothing = Localiser.Text(StockOnHandStringKeys.Nothing);
        string noSku = Localiser.Text(ProductsPageStringKeys.NoSku);
        string noCategory = Localiser.Text(ProductsPageStringKeys.NoCategory);
        HashSet<Guid> onPage = [.. page.Rows.Select(row => row.ProductUid)];

        // The parents whose options sit beneath them on this page.
        HashSet<Guid> parentsShown =
        [
            .. page.Rows
                .Where(row => row.ParentUid is { } parent && onPage.Contains(parent) && row.Words.Count > 0)
                .Select(row => row.ParentUid!.Value)
        ];
        bool grouped = false;
        foreach (ProductListRow row in page.Rows)
        {
            if (row.Kind == ProductListRowKind.ShowAllOptions)
            {
                built.Add(ShowAllLink(row, nothing));

                continue;
            }

            TrackingKind tracking = Shown(row.Tracking);
            // In Grouped, an option is drawn under its parent even when the parent row is not on
            // this page. In the other shows it needs the parent row present.
            bool underParent = row.ParentUid is { } parentUid
                && (onPage.Contains(parentUid) || show == ProductListShow.Grouped)
                && row.Words.Count > 0;
            string sku = row.Sku.Length > 0 ? row.Sku : noSku;
            (string status, StatusTone tone) = TidyStatusOf(row.ProductUid) ?? StatusOf(row);
            // A parent with an empty option list is not a header. It cannot be ticked, because it
            // has nothing to stand for.
            bool header = row.IsParent && row.Options.Count > 0;
            // A header's tick comes from its options, so it stays in step with picks made on other
            // pages or through Select all.
            bool ticked = header ? row.Options.All(selectedSet.Contains) : selectedSet.Contains(row.ProductUid);
            ProductRowMark mark = new(row.ProductUid, CanSelectProducts && (!row.IsParent || header), ticked, Tick);
            marks[row.ProductUid] = mark;
            if (header)
            {
                familyOptions[row.ProductUid] = row.Options;
            }

            string separator = Localiser.Text(SalesEntryStringKeys.VariantSeparator);
            // Under its parent, an option is named by its variant words alone, for example "Red"
            // and "Large" joined by the separator, because the parent's name is already shown
            // above it.
            string name = underParent ? string.Join(separator, row.Words) : row.Name;
            string detail = row.IsParent && row.MatchedOptions > 0
                ? Localiser.Plural(ProductsPageStringKeys.OptionsMatch, row.OptionCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["sku"] = sku, ["matched"] = Formatter.Count(row.MatchedOptions), ["count"] = Formatter.Count(row.OptionCount) })
                : row.IsParent
                    ? Localiser.Plural(ProductsPageStringKeys.ParentDetail, row.OptionCount, new Dictionary<string, string>(StringComparer.Ordinal) { ["sku"] = sku, ["count"] = Formatter.Count(row.OptionCount) })
                    : sku;
            ProductHighlight? found = searchMarks.GetValueOrDefault(row.ProductUid);
            IReadOnlyList<TextSegment>? nameSegments = null;
            IReadOnlyList<TextSegment>? detailSegments = null;
            string foundLabel = string.Empty;
            if (found is not null)
            {
                (nameSegments, detailSegments, foundLabel) = Marked(row, found, underParent, name, detail, row.Sku.Length > 0 ? row.Sku : null, separator);
            }

            // The first product found through another field opens the divider that names those fields.
            if (searchGroups && !underParent && built.Count > 0 && found is { FoundElsewhere: true } && !grouped)
            {
                grouped = true;
                built.Add(GroupLine(page.Rows, row));
            }

            // An option is indented by the expander slot plus 24. For example, 32 + 24 = 56 in
            // Grouped and 24 in the other shows. A row that folds keeps no indent, because its
            // expander fills the slot.
            Avalonia.Thickness indent = underParent
                ? new Avalonia.Thickness(ExpanderSlot(show) + 24, 0, 0, 0)
                : row.Family != ProductListFamily.None
                    ? default
                    : new Avalonia.Thickness(ExpanderSlot(show), 0, 0, 0);
            string category = row.CategoryName.Length == 0
                ? noCategory
                : row.ParentCategoryName.Length > 0 ? CategoryPath(row.ParentCategoryName, row.CategoryName) : row.CategoryName;
            BrarivanTableRowGroup group = underParent
                ? BrarivanTableRowGroup.Member
                : parentsShown.Contains(row.ProductUid) || row.Family == ProductListFamily.Expanded
                    ? BrarivanTableRowGroup.Head
                    : BrarivanTableRowGroup.None;
            string familyLabel = row.Family == ProductListFamily.None
                ? string.Empty
                : Localiser.Text(row.Family == ProductListFamily.Expanded ? ProductsPageStringKeys.OptionsHide : ProductsPageStringKeys.OptionsShow, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = row.Name });

            built.Add(new ProductListRowViewModel(
                row.ProductUid,
                name,
                detail,
                indent,
                pictureSet.GetValueOrDefault(row.ProductUid),
                underParent ? string.Empty : ProductTileColours.BrushKeyFor(row.TileColour),
                tracking,
                StockOnHandViewModel.TrackingTextOf(tracking, Localiser),
                category,
                row.CategoryName.Length > 0,
                row.UnitCode,
                PriceText(row),
                row.OnHand is { } onHand ? Formatter.Quantity(onHand) : nothing,
                row.Stock is StockStatus.Low or StockStatus.Out,
                row.Stock == StockStatus.BelowZero,
                status,
                tone,
                row.Price?.ToDecimal() ?? 0m,
                row.OnHand?.ToDecimal() ?? 0m,
                row.OnHand is { } held ? packLabels.SecondaryOf(row.ProductUid, held) : string.Empty,
                row.CreatedAtUtc == default ? nothing : Formatter.DateAndTime(row.CreatedAtUtc),
                row.CreatedAtUtc,
                mark,
                group,
                row.Family,
                false,
                familyLabel,
                nameSegments,
                detailSegments,
                foundLabel,
                false,
                TidyActivityOf(row.ProductUid, row.CreatedAtUtc)));
        }

        Rows.ReplaceAll(built);
    }

    // The highlighted name, the highlighted detail and the label of the field that led the match.
    private (IReadOnlyList<TextSegment>? Name, IReadOnlyList<TextSegment>? Detail, string Label) Marked(ProductListRow row, ProductHighlight found, bool underParent, string shownName, string detail, string? sku, string variantSeparator)
    {
        IReadOnlyList<TextSegment>? name = null;
        IReadOnlyList<TextSegment>? detailed = null;
        string label = string.Empty;
        if (underParent)
        {
            name = ViewModels.SearchText.Join(
                row.Words.Select(word => ViewModels.SearchText.Of(
                    word,
                    found.Fields.FirstOrDefault(each => each.Field == HighlightField.Options && string.Equals(each.Text, word, StringComparison.Ordinal))?.Spans)),
                variantSeparator);
        }
        else if (found.Name is { } named && string.Equals(named.Text, shownName, StringComparison.Ordinal))
        {
            name = ViewModels.SearchText.Of(shownName, named.Spans);
        }

        if (sku is not null && found.Of(HighlightField.Sku) is { } skuMatch && string.Equals(skuMatch.Text, sku, StringComparison.Ordinal))
        {
            // SKU spans are measured within the SKU, so each one is shifted by where the SKU sits
            // in the detail. For example, a SKU at index 6 turns a span at 0 into a span at 6.
            int at = detail.IndexOf(sku, StringComparison.Ordinal);
            if (at >= 0)
            {
                detailed = ViewModels.SearchText.Of(detail, [.. skuMatch.Spans.Select(span => new HighlightSpan(span.Start + at, span.Length))]);
            }
        }

        // Option rows get no lead label. Their parent's line already carries the family's match.
        if (!underParent && found.Lead is { } lead)
        {
            IReadOnlyList<TextSegment> leading;
            if (lead.Field == HighlightField.CloseMatch)
            {
                string sentence = Localiser.Text(FindProductStringKeys.CloseMatchSentence, new Dictionary<string, string>(StringComparer.Ordinal) { ["word"] = lead.Text });
                // If the translated sentence does not contain the word verbatim, the sentence is
                // shown unhighlighted rather than with a span in the wrong place.
                int at = sentence.IndexOf(lead.Text, StringComparison.Ordinal);
                leading = at < 0
                    ? ViewModels.SearchText.Plain(sentence)
                    : ViewModels.SearchText.Of(sentence, [new HighlightSpan(at, lead.Text.Length)]);
            }
            else
            {
                leading = ViewModels.SearchText.Of(lead.Text, lead.Spans);
            }

            label = Localiser.Text(LabelOf(lead.Field));
            // The lead comes first, then the detail, which is highlighted when the SKU matched and
            // plain otherwise.
            detailed = ViewModels.SearchText.Join([leading, detailed ?? ViewModels.SearchText.Plain(detail)], Localiser.Text(FindProductStringKeys.DetailSeparator));
        }

        return (name, detailed, label);
    }

    private static ResourceKey LabelOf(HighlightField field) => field switch
    {
        HighlightField.Brand => FindProductStringKeys.LabelBrand,
        HighlightField.Category => FindProductStringKeys.LabelCategory,
        HighlightField.GenericName => FindProductStringKeys.LabelGenericName,
        HighlightField.SaltComposition => FindProductStringKeys.LabelSalt,
        HighlightField.Tag => FindProductStringKeys.LabelTag,
        HighlightField.Barcode => FindProductStringKeys.LabelBarcode,
        _ => FindProductStringKeys.LabelCloseMatch,
    };

    private static ResourceKey FoundByOf(HighlightField field) => field switch
    {
        HighlightField.Brand => FindProductStringKeys.FoundByBrand,
        HighlightField.Category => FindProductStringKeys.FoundByCategory,
        HighlightField.GenericName => FindProductStringKeys.FoundByGenericName,
        HighlightField.SaltComposition => FindProductStringKeys.FoundBySalt,
        HighlightField.Tag => FindProductStringKeys.FoundByTag,
        HighlightField.Barcode => FindProductStringKeys.FoundByBarcode,
        _ => FindProductStringKeys.FoundByCloseMatch,
    };

    // The divider above the products found through another field, naming those fields.
    private ProductListRowViewModel GroupLine(IReadOnlyList<ProductListRow> page, ProductListRow first)
    {
        List<HighlightField> fields = [];
        bool reached = false;
        foreach (ProductListRow row in page)
        {
            // Fields are gathered from the first grouped product down to the end of the page, each
            // field once, in the order they first appear.
            reached |= row.ProductUid == first.ProductUid && row.Kind == ProductListRowKind.Product;
            if (reached
                && row.Kind == ProductListRowKind.Product
                && searchMarks.GetValueOrDefault(row.ProductUid) is { FoundElsewhere: true, Lead: { } lead }
                && !fields.Contains(lead.Field))
            {
                fields.Add(lead.Field);
            }
        }

        string[] names = [.. fields.Select(field => Localiser.Text(FoundByOf(field)))];
        // Two fields read "brand" + last joiner + "tag". Three read "brand" + separator + "tag" +
        // last joiner + "barcode".
        string joined = names.Length switch
        {
            0 => string.Empty,
            1 => names[0],
            _ => string.Join(Localiser.Text(FindProductStringKeys.ListSeparator), names[..^1]) + Localiser.Text(FindProductStringKeys.ListLast) + names[^1],
        };
        string divider = Localiser.Text(FindProductStringKeys.Divider, new Dictionary<string, string>(StringComparer.Ordinal) { ["fields"] = joined });

        // The divider uses an empty id and is flagged as a group line, so Open ignores it and it
        // carries no tick.
        return new ProductListRowViewModel(Guid.Empty, divider, string.Empty, new Avalonia.Thickness(ExpanderSlot(show), 0, 0, 0), null, string.Empty, TrackingKind.None, string.Empty, string.Empty, false, string.Empty, string.Empty, string.Empty, false, false, string.Empty, StatusTone.Neutral, 0m, 0m, string.Empty, string.Empty, default, null, BrarivanTableRowGroup.None, ProductListFamily.None, false, string.Empty, null, null, string.Empty, true, string.Empty);
    }

    private static double ExpanderSlot(ProductListShow shown) => shown == ProductListShow.Grouped ? 32 : 0;

    private ProductListRowViewModel ShowAllLink(ProductListRow row, string dash)
    {
        string text = Localiser.Plural(ProductsPageStringKeys.ShowAllOptions, row.Options.Count, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(row.Options.Count) });

        // The show-all link carries its parent's id, so opening it expands that family rather than
        // opening a product.
        return new ProductListRowViewModel(row.ProductUid, text, string.Empty, new Avalonia.Thickness(ExpanderSlot(show) + 24, 0, 0, 0), null, string.Empty, TrackingKind.None, string.Empty, string.Empty, false, string.Empty, string.Empty, dash, false, false, string.Empty, StatusTone.Neutral, 0m, 0m, string.Empty, string.Empty, default, null, BrarivanTableRowGroup.Member, ProductListFamily.None, true, string.Empty, null, null, string.Empty, false, string.Empty);
    }

    private string CategoryPath(string parent, string child) =>
        Localiser.Text(ProductsPageStringKeys.CategoryPath, new Dictionary<string, string>(StringComparer.Ordinal) { ["parent"] = parent, ["child"] = child });

    /// <summary>
    /// Both ends of the price range must be present for the range text. A price with no upper value
    /// shows as a single amount.
    /// </summary>
    private string PriceText(ProductListRow row) => row switch
    {
        { Price: null } => Localiser.Text(ProductsPageStringKeys.NoPrice),
        { Price: { } low, PriceHigh: { } high } => Localiser.Text(ProductsPageStringKeys.PriceRange, new Dictionary<string, string>(StringComparer.Ordinal) { ["low"] = Formatter.AmountPlain(low), ["high"] = Formatter.AmountPlain(high) }),
        { Price: { } only } => Formatter.AmountPlain(only),
    };

    /// <summary>
    /// The arms are checked in order, so an archived product reads as archived even when it is
    /// incomplete or out of stock.
    /// </summary>
    /// <summary>The status a tidy-up decision gives the row — to be moved or archived — or null where it leaves the
    /// product alone or there is none.</summary>
    private (string Text, StatusTone Tone)? TidyStatusOf(Guid productUid) =>
        tidyReasons.TryGetValue(productUid, out var decision) && decision.Action != ProductTidyAction.LeaveAlone
            ? (Localiser.Text(decision.Action == ProductTidyAction.Move ? ProductsTidyStringKeys.MovePlain : ProductsTidyStringKeys.ArchivePlain),
                StatusTone.Warn)
            : null;

    private (string Text, StatusTone Tone) StatusOf(ProductListRow row) => row switch
    {
        { State: ProductState.Archived } => (Localiser.Text(ProductsPageStringKeys.StatusArchived), StatusTone.Neutral),
        { IsIncomplete: true } => (Localiser.Text(ProductsPageStringKeys.StatusIncomplete), StatusTone.Warn),
        { Stock: StockStatus.BelowZero } => (Localiser.Text(ProductsPageStringKeys.StatusBelowZero), StatusTone.Danger),
        { Stock: StockStatus.Out } => (Localiser.Text(ProductsPageStringKeys.StatusOut), StatusTone.Warn),
        { Stock: StockStatus.Low } => (Localiser.Text(ProductsPageStringKeys.StatusLow), StatusTone.Warn),
        { IsParent: true } => (Localiser.Text(ProductsPageStringKeys.StatusHasOptions), StatusTone.Info),
        _ => (Localiser.Text(ProductsPageStringKeys.StatusActive), StatusTone.Positive),
    };

    // The filters in force, as one phrase for the empty state and the export heading.
    private string FiltersText()
    {
        // The chip label always comes first. Parts that are empty are dropped before the separator
        // joins them.
        List<string> parts = [selectedChip?.Label ?? string.Empty];
        if (searched.Length > 0)
        {
            parts.Add(Localiser.Text(ProductsPageStringKeys.FilterSearched, new Dictionary<string, string>(StringComparer.Ordinal) { ["text"] = searched }));
        }

        // A filter with no matching choice on the page is left out of the phrase rather than named
        // by its id.
        if (categoryUid is not null && selectedCategory is { } category)
        {
            parts.Add(category.Name);
        }

        if (brandUid is not null && selectedBrand is { } brand)
        {
            parts.Add(brand.Name);
        }

        if (stock != ProductStockFilter.Any && selectedStock is { } stockChoice)
        {
            parts.Add(stockChoice.Name);
        }

        return string.Join(Localiser.Text(ProductsPageStringKeys.FilterSeparator), parts.Where(part => part.Length > 0));
    }

    private RecordExportData ExportData(IReadOnlyList<ProductListRow> rows)
    {
        string nothing = Localiser.Text(StockOnHandStringKeys.Nothing);
        List<RecordExportColumn> columns =
        [
            new RecordExportColumn(ColumnProduct, false),
            new RecordExportColumn(Localiser.Text(ProductsPageStringKeys.ColumnSku), false),
            new RecordExportColumn(ColumnCategory, false),
            new RecordExportColumn(ColumnUnit, false),
            new RecordExportColumn(ColumnPrice, true),
            new RecordExportColumn(ColumnOnHand, false),
            new RecordExportColumn(ColumnStatus, false),
        ];
        List<IReadOnlyList<RecordExportCell>> cells = [];
        foreach (ProductListRow row in rows)
        {
            string category = row.CategoryName.Length == 0
                ? string.Empty
                : row.ParentCategoryName.Length > 0 ? CategoryPath(row.ParentCategoryName, row.CategoryName) : row.CategoryName;

            // A single price exports as a number; a range or no price as its text.
            RecordExportCell price = row is { Price: { } only, PriceHigh: null }
                ? new RecordExportCell(Formatter.AmountPlain(only), only.ToDecimal())
                : new RecordExportCell(PriceText(row), null);
            RecordExportCell onHand = row.OnHand is { } held
                ? new RecordExportCell(Formatter.Quantity(held), held.ToDecimal())
                : new RecordExportCell(nothing, null);
            cells.Add(
            [
                new RecordExportCell(row.Name, null),
                new RecordExportCell(row.Sku, null),
                new RecordExportCell(category, null),
                new RecordExportCell(row.UnitCode, null),
                price,
                onHand,
                new RecordExportCell(StatusOf(row).Text, null),
            ]);
        }

        return new RecordExportData(
            Localiser.Text(ProductsPageStringKeys.ExportTitle),
            Localiser.Text(StockOnHandStringKeys.ExportFilters, new Dictionary<string, string>(StringComparer.Ordinal) { ["filters"] = FiltersText() }),
            columns,
            cells);
    }

    private static TrackingKind Shown(InventoryTracking tracking) => tracking switch
    {
        InventoryTracking.Expiry => TrackingKind.Expiry,
        InventoryTracking.Batch => TrackingKind.Batch,
        InventoryTracking.Serial => TrackingKind.Serial,
        _ => TrackingKind.None,
    };

    // Attached by the host; without it a narrowing to an import is dropped on the next load.
    public void AttachImportFilter(Func<Guid, CancellationToken, Task<ProductImportFilter?>> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        readImport = read;
    }

    // Narrows the list to the products one import added; the set is read on the next load.
    public void NarrowToImport(Guid recordUid)
    {
        importRecordUid = recordUid;
        importProducts = null;
        // The import number is cleared until it is read again, so the chip shows the
        // unknown-import text in the meantime.
        importNumber = string.Empty;
        importNote = string.Empty;
        pageIndex = 0;
    }

    /// <summary>
    /// The narrowing is only shown while there is a reader to resolve it.
    /// </summary>
    public bool HasImportFilter => importRecordUid is not null && readImport != null;

    public string ImportFilterText => importNumber.Length != 0
        ? Localiser.Text(ProductsTidyStringKeys.AddedBy, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = importNumber })
        : Localiser.Text(ProductsTidyStringKeys.AddedByUnknown);

    public string ImportFilterRemoveName =>
        Localiser.Text(ProductsTidyStringKeys.AddedByRemove, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = importNumber.Length == 0 ? ImportFilterText : importNumber });

    public string ImportFilterNote => importNote;
    public bool HasImportFilterNote => importNote.Length > 0;

    public void RemoveImportFilter()
    {
        if (importRecordUid is null)
        {
            return;
        }

        ForgetImportFilter();
        pageIndex = 0;
        _ = LoadPageAsync(reread: false);
    }

    private void ForgetImportFilter()
    {
        importRecordUid = null;
        importProducts = null;
        importNumber = string.Empty;
        NotifyImportFilter();
    }

    private async Task ResolveImportFilterAsync(CancellationToken cancellationToken)
    {
        // An import set that was already read is reused. The import is only read again after
        // NarrowToImport clears it.
        if (importRecordUid is not { } recordUid || importProducts is not null)
        {
            return;
        }

        if (readImport is not { } read)
        {
            // Without a reader the narrowing cannot be resolved, so it is dropped and the list
            // loads without it.
            ForgetImportFilter();

            return;
        }

        ProductImportFilter? filter = await Task.Run(() => read(recordUid, cancellationToken), cancellationToken).ConfigureAwait(true);

        // A different narrowing began while this one was read.
        if (importRecordUid != recordUid)
        {
            return;
        }

        if (filter is null)
        {
            // An import that cannot be read is dropped, with a note, rather than narrowing the
            // list to nothing.
            ForgetImportFilter();
            importNote = Localiser.Text(ProductsTidyStringKeys.AddedByUnavailable);
            NotifyImportFilter();

            return;
        }

        importProducts = filter.ProductUids;
        importNumber = filter.Number;
        importNote = string.Empty;
        NotifyImportFilter();
    }

    private void NotifyImportFilter()
    {
        Notify(nameof(HasImportFilter));
        Notify(nameof(ImportFilterText));
        Notify(nameof(ImportFilterRemoveName));
        Notify(nameof(ImportFilterNote));
        Notify(nameof(HasImportFilterNote));
    }

    // The tidy decisions for the page's product rows; nothing when the read fails or this is not
    // the main computer.
    private static async Task<IReadOnlyDictionary<Guid, ProductTidyDecision>> ReadTidyReasonsAsync(ProductTidyServices services, IReadOnlyList<ProductListRow> rows, CancellationToken cancellationToken)
    {
        // Only product rows are asked about. Each product is asked once, and a page with no
        // products makes no call.
        IReadOnlyList<Guid> uids = [.. rows.Where(row => row.Kind == ProductListRowKind.Product).Select(row => row.ProductUid).Distinct()];
        if (uids.Count == 0)
        {
            return NoTidyReasons;
        }

        try
        {
            ProductTidyPreview? preview = await services.Preview(uids, cancellationToken).ConfigureAwait(false);

            // A preview made on a computer other than the main one gives no reasons. This leaves
            // the Status column in place of the activity column.
            return preview is { NotMainComputer: false, Decisions: { Count: > 0 } decisions }
                ? decisions.ToDictionary(each => each.ProductUid)
                : NoTidyReasons;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            return NoTidyReasons;
        }
    }

    public string ColumnStatusShown => ShowsLastActivity ? Localiser.Text(ProductsTidyStringKeys.WhatHeader) : ColumnStatus;

    public bool ShowsLastActivity => IsNeverStockedList && tidyReasons.Count > 0;

    public string ColumnLastActivity => Localiser.Text(ProductsTidyStringKeys.ActivityHeader);

    private void NotifyTidyReasons()
    {
        Notify(nameof(ColumnStatusShown));
        Notify(nameof(ShowsLastActivity));
    }

    // What a never-stocked product was last used for, or when it was created.
    private string TidyActivityOf(Guid productUid, DateTimeOffset createdAtUtc)
    {
        if (!tidyReasons.TryGetValue(productUid, out var decision))
        {
            return string.Empty;
        }

        // A product that will be moved, or that has no recorded uses, is shown by its creation
        // date. With no creation time it shows nothing.
        if (decision.Action == ProductTidyAction.Move || decision.Uses == 0)
        {
            return createdAtUtc == default
                ? string.Empty
                : Localiser.Text(ProductsTidyStringKeys.ActivityCreated, new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.DateOf(createdAtUtc) });
        }

        List<string> parts = new(4);
        // Uses are listed in a fixed order: history, edited, price list, promotion. The order does
        // not depend on how the flags are combined.
        AddUse(parts, decision.Uses, ProductTidyUse.History, ProductsTidyStringKeys.ActivityHistory);
        AddUse(parts, decision.Uses, ProductTidyUse.Edited, ProductsTidyStringKeys.ActivityEdited);
        AddUse(parts, decision.Uses, ProductTidyUse.OnPriceList, ProductsTidyStringKeys.ActivityPriceList);
        AddUse(parts, decision.Uses, ProductTidyUse.InPromotion, ProductsTidyStringKeys.ActivityPromotion);

        return string.Join(Localiser.Text(ProductsTidyStringKeys.ActivitySeparator), parts);
    }

    private void AddUse(List<string> parts, ProductTidyUse uses, ProductTidyUse wanted, ResourceKey key)
    {
        if (uses.HasFlag(wanted))
        {
            parts.Add(Localiser.Text(key));
        }
    }

    // Attached once; the never-stocked chip and the tidy actions appear with it.
    public void AttachTidy(ProductTidyServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        tidy = services;
        Notify(nameof(CanSelectProducts));
        Notify(nameof(RowSelection));
        Notify(nameof(ShowsSelectionBar));
        Notify(nameof(ColumnSelect));
        ReconcileChips();
        NotifyTidy();
    }

    public bool OffersNeverStocked => tidy is not null;

    /// <summary>
    /// The never-stocked list only counts as such while tidy services are attached, because the
    /// chip appears only with them.
    /// </summary>
    public bool IsNeverStockedList => tidy is not null && worklist == ProductWorklist.NeverStocked;

    public string NeverStockedNote => Localiser.Text(ProductsTidyStringKeys.Note);

    public bool ShowsTidyActions =>
        IsNeverStockedList && selectedOrder.Count > 0 && CanArchive && tidyPreview is not { NotMainComputer: true };

    public bool ShowsTidyClientNote =>
        IsNeverStockedList && selectedOrder.Count > 0 && tidyPreview is { NotMainComputer: true };

    public string TidyClientNote => Localiser.Text(ProductsTidyStringKeys.ClientNote);

    private bool CanArchive => actor()?.Permissions.Has(Permissions.ProductArchive) ?? false;

    public string TidyMoveLabel => tidyPreview is { } preview
        ? Localiser.Text(ProductsTidyStringKeys.Move, Count(preview.Moving))
        : Localiser.Text(ProductsTidyStringKeys.MovePlain);

    public string TidyArchiveLabel => tidyPreview is { } preview
        ? Localiser.Text(ProductsTidyStringKeys.Archive, Count(preview.Archiving))
        : Localiser.Text(ProductsTidyStringKeys.ArchivePlain);

    public bool CanConfirmTidy =>
        tidyPreview is { NotMainComputer: false } preview && !tidyBusy && preview.Moving + preview.Archiving > 0;

    public string TidyBarNote => tidyPreview is { Archiving: > 0 } preview
        ? Localiser.Text(ProductsTidyStringKeys.BarNote, Count(preview.Archiving))
        : string.Empty;

    public bool HasTidyBarNote => TidyBarNote.Length > 0;

    public bool ShowsSelectionActions =>
        (ShowsSelectionBar && CanEditInBulkSelection)
        || (IsNeverStockedList && (ShowsTidyActions || ShowsTidyClientNote || HasTidyBarNote));

    public bool IsTidyOpen => tidyOpen;

    public bool ShowsTidyDialog => tidyOpen || warmingTidy;

    // Shows the dialog's shell ahead of its first use; false when there is nothing to warm.
    public bool BeginWarmTidy()
    {
        // Warming is refused while the dialog is open or already warming, so the shell is never
        // built twice.
        if (tidy is null || tidyOpen || warmingTidy)
        {
            return false;
        }

        warmingTidy = true;
        Notify(nameof(ShowsTidyDialog));

        return true;
    }

    public void EndWarmTidy()
    {
        if (!warmingTidy)
        {
            return;
        }

        warmingTidy = false;
        Notify(nameof(ShowsTidyDialog));
    }

    public string TidyDialogName => Localiser.Text(ProductsTidyStringKeys.DialogName);

    /// <summary>
    /// The title and intro count both the products to move and the products to archive, and are
    /// pluralised on that total.
    /// </summary>
    public string TidyTitle => Localiser.Plural(ProductsTidyStringKeys.Title, TidyTotal, Count(TidyTotal));

    public string TidyIntro => Localiser.Plural(ProductsTidyStringKeys.Intro, TidyTotal, Count(TidyTotal));

    public string TidyMovingFigure => Formatter.Count(tidyPreview?.Moving ?? 0);

    public string TidyArchivingFigure => Formatter.Count(tidyPreview?.Archiving ?? 0);

    public string TidyConfirmLabel
    {
        get
        {
            int moving = tidyPreview?.Moving ?? 0;
            int archiving = tidyPreview?.Archiving ?? 0;
            Dictionary<string, string> values = new(StringComparer.Ordinal) { ["moving"] = Formatter.Count(moving), ["archiving"] = Formatter.Count(archiving) };

            return Localiser.Text(
                archiving == 0 ? ProductsTidyStringKeys.ConfirmMove
                : moving == 0 ? ProductsTidyStringKeys.ConfirmArchive
                : ProductsTidyStringKeys.ConfirmBoth,
                values);
        }
    }

    public string TidyMoveCardTitle => Localiser.Text(ProductsTidyStringKeys.MoveCardTitle);

    public string TidyMoveCardText => Localiser.Text(ProductsTidyStringKeys.MoveCardText);

    public string TidyArchiveCardTitle => Localiser.Text(ProductsTidyStringKeys.ArchiveCardTitle);

    public string TidyArchiveCardText => Localiser.Text(ProductsTidyStringKeys.ArchiveCardText);

    public string TidyCheckNothingDeleted => Localiser.Text(ProductsTidyStringKeys.CheckNothingDeleted);

    public string TidyCheckAudited => Localiser.Text(ProductsTidyStringKeys.CheckAudited);

    public string TidyCancelLabel => Localiser.Text(ProductsTidyStringKeys.Cancel);

    private int TidyTotal => (tidyPreview?.Moving ?? 0) + (tidyPreview?.Archiving ?? 0);

    private Dictionary<string, string> Count(int value) =>
        new(StringComparer.Ordinal) { ["count"] = Formatter.Count(value) };

    public void OpenTidy()
    {
        // The dialog only opens when Confirm would be possible, so it never offers an empty tidy.
        if (tidyOpen || !CanConfirmTidy)
        {
            return;
        }

        tidyOpen = true;
        NotifyTidy();
    }

    public void CancelTidy()
    {
        // Cancel is ignored while the tidy is applying, so the dialog stays up until the outcome
        // is known.
        if (!tidyOpen || tidyBusy)
        {
            return;
        }

        tidyOpen = false;
        NotifyTidy();
    }

    // Applies the tidy to the picks, says what happened, and reloads.
    public async Task ConfirmTidyAsync(CancellationToken cancellationToken = default)
    {
        if (tidy is not { } services || !tidyOpen || !CanConfirmTidy)
        {
            return;
        }

        // The picks are copied before the await, so ticks changed while the tidy runs do not alter
        // which products it applies to.
        IReadOnlyList<Guid> uids = [.. selectedOrder];
        tidyBusy = true;
        NotifyTidy();
        try
        {
            ProductTidyResult result = await Task.Run(() => services.Apply(uids, cancellationToken), cancellationToken).ConfigureAwait(true);
            tidyOpen = false;
            SayTidyResult(services, result);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            tidyOpen = false;
            services.Notifier.Danger(Localiser.Text(ProductsTidyStringKeys.ResultFailed));
        }
        finally
        {
            tidyBusy = false;
            NotifyTidy();
        }

        // The picks are cleared and the page reread after success, failure and cancel alike,
        // because the products may have moved or been archived.
        ClearSelection();
        await LoadAsync(cancellationToken).ConfigureAwait(true);
    }

    // One outcome, one sentence: what moved, what was archived, and what was left alone or refused.
    private void SayTidyResult(ProductTidyServices services, ProductTidyResult result)
    {
        if (result.NotMainComputer)
        {
            services.Notifier.Warning(Localiser.Text(ProductsTidyStringKeys.ResultNotMain));

            return;
        }

        if (!result.Done)
        {
            services.Notifier.Danger(Localiser.Text(ProductsTidyStringKeys.ResultFailed));

            return;
        }

        List<string> parts =
        [
            Localiser.Text(ProductsTidyStringKeys.Result, new Dictionary<string, string>(StringComparer.Ordinal) { ["moved"] = Formatter.Count(result.Moved), ["archived"] = Formatter.Count(result.Archived) })
        ];
        if (result.LeftAlone > 0)
        {
            parts.Add(Localiser.Text(ProductsTidyStringKeys.ResultLeftAlone, Count(result.LeftAlone)));
        }

        if (result.Refused > 0)
        {
            parts.Add(Localiser.Text(ProductsTidyStringKeys.ResultRefused, Count(result.Refused)));
        }

        // The parts are joined with a plain space. For example, "3 moved, 2 archived." followed by
        // "1 left alone."
        string sentence = string.Join(' ', parts);
        // Any refusal raises the message to a warning, even when other products were moved or
        // archived.
        if (result.Refused > 0)
        {
            services.Notifier.Warning(sentence);
        }
        else
        {
            services.Notifier.Info(sentence);
        }
    }

    // Reads a fresh preview once the picks or the list change; only on the never-stocked list with
    // something picked.
    private void ScheduleTidyPreview()
    {
        // When the picks and the worklist are the same as the last scheduled preview, nothing is
        // re-read. Repeated notifications therefore do not restart the pause.
        if (tidyScheduledFor is { } done && done == (selectionStamp, worklist))
        {
            return;
        }

        tidyScheduledFor = (selectionStamp, worklist);
        // Any pending preview is cancelled before deciding. Leaving the list, or clearing the
        // picks, drops it.
        tidyPreviewPending?.Cancel();
        tidyPreviewPending = null;
        if (tidy is not { } services || worklist != ProductWorklist.NeverStocked || selectedOrder.Count == 0)
        {
            if (tidyPreview is not null)
            {
                tidyPreview = null;
                NotifyTidy();
            }

            return;
        }

        IReadOnlyList<Guid> uids = [.. selectedOrder];
        int mine = ++tidyPreviewVersion;
        CancellationTokenSource cancel = new();
        tidyPreviewPending = cancel;
        // The old preview is cleared as soon as the picks change. Until the new one returns,
        // Confirm is off and the labels show their plain form.
        tidyPreview = null;
        _ = PreviewTidyAsync(services, uids, mine, cancel.Token);
    }

    private async Task PreviewTidyAsync(ProductTidyServices services, IReadOnlyList<Guid> uids, int mine, CancellationToken cancellationToken)
    {
        try
        {
            // The TidyPreviewDelayMs pause, 150 ms, lets a run of quick ticks end in one preview
            // read.
            await Task.Delay(TidyPreviewDelayMs, cancellationToken).ConfigureAwait(true);
            ProductTidyPreview page = await Task.Run(() => services.Preview(uids, cancellationToken), cancellationToken).ConfigureAwait(true);
            // A preview for picks that have since changed is discarded, even though it finished.
            if (mine == tidyPreviewVersion)
            {
                tidyPreview = page;
                NotifyTidy();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }
    }

    private void NotifyTidy()
    {
        Notify(nameof(OffersNeverStocked));
        Notify(nameof(ColumnStatusShown));
        Notify(nameof(IsNeverStockedList));
        Notify(nameof(NeverStockedNote));
        Notify(nameof(ShowsTidyActions));
        Notify(nameof(ShowsTidyClientNote));
        Notify(nameof(TidyClientNote));
        Notify(nameof(TidyMoveLabel));
        Notify(nameof(TidyArchiveLabel));
        Notify(nameof(CanConfirmTidy));
        Notify(nameof(TidyBarNote));
        Notify(nameof(HasTidyBarNote));
        Notify(nameof(ShowsSelectionActions));
        Notify(nameof(IsTidyOpen));
        Notify(nameof(ShowsTidyDialog));
        Notify(nameof(TidyDialogName));
        Notify(nameof(TidyTitle));
        Notify(nameof(TidyIntro));
        Notify(nameof(TidyMovingFigure));
        Notify(nameof(TidyArchivingFigure));
        Notify(nameof(TidyConfirmLabel));
        Notify(nameof(TidyCancelLabel));
        Notify(nameof(TidyMoveCardTitle));
        Notify(nameof(TidyMoveCardText));
        Notify(nameof(TidyArchiveCardTitle));
        Notify(nameof(TidyArchiveCardText));
        Notify(nameof(TidyCheckNothingDeleted));
        Notify(nameof(TidyCheckAudited));
    }
}
