/*
 * Backs the stock-on-hand screen: it holds the filter state (location, chip, search, sort, page),
 * turns it into one list request per load, and rebuilds every bound collection and label from the
 * returned page. Each load reads the stock list, the below-zero report when that chip is active,
 * and pack quantities for the listed products. A version counter drops stale loads, and a
 * reconciling flag stops selection setters from starting new loads while chips and locations are
 * rebuilt. Export walks the same request in larger pages up to a cap, then hands the rows to an
 * attached exporter. Opening a row swaps the list surface for a product movements page until it
 * asks to go back.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Interchange;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

using StockSourceType = TalroVia.Domain.Inventory.StockSourceType;
using TrackingKind = TalroVia.Presentation.Views.TrackingKind;

/// <summary>
/// The screen where the shop checks what it owns.
/// The list reads out stock levels; the below-zero report sits beside it. Counting and adjusting hand
/// off to their own pages.
/// </summary>
public sealed class StockOnHandViewModel : LocalisedViewModel, IKeyboardScreen
{
    /// <summary>
    /// Rows per list page. It is sent as the request's page size and divides TotalRows in
    /// PageCount.
    /// </summary>
    public const int PageSize = 25;

    /// <summary>The most rows one export may carry.</summary>
    private const int ExportCap = 20000;

    /// <summary>The rows one export read asks for at a time.</summary>
    private const int ExportPageSize = 200;

    /// <summary>Without it the export action does not render.</summary>
    public static PermissionKey ExportPermission { get; } = PermissionKey.For("report.export.inventory");

    /// <summary>
    /// Reads one page of the stock list. It backs both LoadAsync and the paged walk in ExportAsync.
    /// </summary>
    private readonly ViewStockListOperation list;
    private readonly ViewProductMovementsOperation movements;
    /// <summary>
    /// Reads the below-zero report, asked for only while the below-zero chip is selected.
    /// </summary>
    private readonly ViewBelowZeroOperation belowZero;
    /// <summary>
    /// Called again on each load, export and permission check, so the current user is read each
    /// time and never cached. A null result refuses the page.
    /// </summary>
    private readonly Func<UserActor?> actor;
    private readonly Func<DateOnly> today;
    private readonly Func<DayOfWeek> firstDayOfWeek;
    private readonly StockPageLinks links;
    private readonly Func<Guid, StockProductName?> productName;
    /// <summary>
    /// Optional. Without it every row gets PackStockView.None and shows no secondary pack quantity.
    /// </summary>
    private readonly PackStockReader? packStock;
    private readonly INotifier notifier;
    /// <summary>
    /// Set only through AttachExport. While it is null, IsExportAvailable is false and ExportAsync
    /// returns at once.
    /// </summary>
    private Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>, bool,
        CancellationToken, Task<RecordExportOutcome>>? export;
    /// <summary>
    /// The last page that was read successfully. Refuse clears it, and every Is*, tile, chip and
    /// row derivation reads from it.
    /// </summary>
    private StockListPage? last;
    private PackStockLabels packLabels;
    private BelowZeroView? below;
    private StockListChip chip;
    private StockListSort sort;
    private bool descending;
    private int pageIndex;
    private Guid? locationUid;
    /// <summary>
    /// The text as typed. Only SearchAsync copies it, trimmed, into searched, which is the value
    /// sent to the read.
    /// </summary>
    private string searchText = string.Empty;
    private string searched = string.Empty;
    private ChipOption? selectedChip;
    private StockFilterChoice? selectedLocation;
    /// <summary>
    /// True while chips or locations are being rebuilt. The selection setters ignore writes during
    /// that time so a rebuild never starts another load.
    /// </summary>
    private bool reconciling;
    private readonly PagedRows<StockBelowZeroRowViewModel> belowRows = new();
    /// <summary>
    /// The location and search that last filtered the below-zero rows. ReconcileBelow compares
    /// against it to tell belowRows whether the narrowing changed.
    /// </summary>
    private (Guid? Location, string Search) belowNarrowedBy;
    private string refusal = string.Empty;
    /// <summary>
    /// Count of characters the chosen format could not hold on the last export attempt. A value
    /// above zero puts the screen into the save-anyway confirmation.
    /// </summary>
    private int pendingUnrepresentable;
    private TableExportFormat pendingFormat;
    private StockMovementsPageViewModel? movementsPage;
    /// <summary>
    /// Raised by each LoadAsync. A load whose number no longer matches on return discards its
    /// result.
    /// </summary>
    private int version;

    public StockOnHandViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewStockListOperation list,
        ViewProductMovementsOperation movements,
        ViewBelowZeroOperation belowZero,
        Func<UserActor?> actor,
        Func<DateOnly> today,
        Func<DayOfWeek> firstDayOfWeek,
        StockPageLinks links,
        Func<Guid, StockProductName?> productName,
        PackStockReader? packStock = null,
        INotifier? notifier = null)
    {
        // Only localiser through productName are checked; packStock and notifier may be null by
        // design.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(belowZero);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(firstDayOfWeek);
        ArgumentNullException.ThrowIfNull(links);
        ArgumentNullException.ThrowIfNull(productName);

        Localiser = localiser;
        Formatter = formatter;
        this.list = list;
        this.movements = movements;
        this.belowZero = belowZero;
        this.actor = actor;
        this.today = today;
        this.firstDayOfWeek = firstDayOfWeek;
        this.links = links;
        this.productName = productName;
        this.packStock = packStock;
        // Falls back to a notifier that drops messages, so SayExport never has to check for null.
        this.notifier = notifier ?? NullNotifier.Instance;
        // Plain labels stand in until the first load supplies a real pack view.
        packLabels = PackStockLabels.Plain(formatter);
        Affix = MoneyAffix.From(formatter);
        PageKeys = new PageKeys(localiser,
            null,
            SalesCommand.PageFind,
            SalesCommand.PageNew);

        // Fills every label before the first binding. last is still null here, so tiles, rows and
        // chips come out empty, and the chip counts are blank.
        Resolve();
    }

    public PageKeys PageKeys { get; }
    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public MoneyAffix Affix { get; }

    /// <summary>The one phrasing of filter, export and empty-state that every grid agrees on.</summary>
    public TableChromeText TableChrome { get; private set; }

    public string Title { get; private set; } = string.Empty;
    public string SearchPlaceholder { get; private set; } = string.Empty;
    public string SearchName { get; private set; } = string.Empty;
    public string SearchClearLabel { get; private set; } = string.Empty;
    public string FindKey { get; private set; } = string.Empty;
    public string NewKey { get; private set; } = string.Empty;
    public string CountStockLabel { get; private set; } = string.Empty;
    public string AdjustStockLabel { get; private set; } = string.Empty;
    public string LocationName { get; private set; } = string.Empty;
    public string ChipsName { get; private set; } = string.Empty;
    public ObservableCollection<StockFilterChoice> Locations { get; } = [];
    public ObservableCollection<StockTileViewModel> Tiles { get; } = [];
    public ObservableCollection<ChipOption> Chips { get; } = [];
    public BatchCollection<StockOnHandRowViewModel> Rows { get; } = [];
    public string RowsCaption { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;
    public string BelowEmptyText { get; private set; } = string.Empty;
    public string EmptyHeading { get; private set; } = string.Empty;
    public string EmptyStateText { get; private set; } = string.Empty;
    public string EmptyAction { get; private set; } = string.Empty;
    public string BelowNoticeLead { get; private set; } = string.Empty;
    public string BelowNoticeText { get; private set; } = string.Empty;
    public string BelowMore { get; private set; } = string.Empty;
    public string ColumnProduct { get; private set; } = string.Empty;
    public string ColumnLocation { get; private set; } = string.Empty;
    public string ColumnCategory { get; private set; } = string.Empty;
    public string ColumnOnHand { get; private set; } = string.Empty;
    public string ColumnReorderAt { get; private set; } = string.Empty;
    public string ColumnValue { get; private set; } = string.Empty;
    public string ColumnStatus { get; private set; } = string.Empty;
    public string ColumnWentBelow { get; private set; } = string.Empty;
    public string ColumnCause { get; private set; } = string.Empty;
    public string ColumnCostUsed { get; private set; } = string.Empty;
    public string BelowAdjustLabel { get; private set; } = string.Empty;
    public string ExportSaveAnywayLabel { get; private set; } = string.Empty;
    public string ExportCancelLabel { get; private set; } = string.Empty;

    /// <summary>The page's own refusal sentence, empty while the list may be read.</summary>
    public string Refusal => refusal;

    /// <summary>The sentence for the screen the shop tried to open — the read's own refusal word.</summary>
    internal static string RefusalFor(GuardVerdict verdict, ILocaliser localiser) =>
        verdict == GuardVerdict.LicenceLocked
            ? localiser.Text(AccessStringKeys.LockedBackOffice)
            : localiser.Text(StockOnHandStringKeys.Refused);

    /// <summary>The wording a row names when the variant has a control.</summary>
    internal static string TrackingTextOf(TrackingKind tracking, ILocaliser localiser) => tracking switch
    {
        TrackingKind.Expiry => localiser.Text(StockStringKeys.TrackingExpiry),
        TrackingKind.Batch => localiser.Text(StockStringKeys.TrackingBatch),
        TrackingKind.Serial => localiser.Text(StockStringKeys.TrackingSerial),
        _ => string.Empty,
    };

    /// <summary>An adjustment and a remainder carry their sign; a sale's line reads "−3".</summary>
    internal static string SignedText(IValueFormatter formatter, Quantity change) =>
        change.IsZero
            ? formatter.QuantityPlain(change)
            : (change.IsNegative ? "−" : "+") + formatter.QuantityPlain(change.IsNegative ? -change : change);

    /// <summary>
    /// Reflects the applied search, not the text box, so typing alone does not switch the screen
    /// into search mode.
    /// </summary>
    public bool IsSearching => searched.Length > 0;
    public bool ShowsLocations => last?.ShowsLocations ?? false;
    public bool CanCountStock => links.CanReach(NavigationDestination.StockCounts);
    public bool CanAdjust => links.CanReach(NavigationDestination.StockAdjustments);

    /// <summary>
    /// The chosen location filter. A real change resets the page and starts an unawaited load; a
    /// null value, the same value, or a write during a rebuild does nothing.
    /// </summary>
    public StockFilterChoice? SelectedLocation
    {
        get => selectedLocation;
        set
        {
            if (value is null || reconciling || Equals(value, selectedLocation)) return;
            selectedLocation = value;
            // An empty key is the "all locations" choice, which means no filter and a split by
            // location. Any other key is a Guid that ReconcileLocations wrote with ToString, so
            // Parse round-trips it.
            locationUid = value.Key.Length == 0 ? null : Guid.Parse(value.Key);
            pageIndex = 0;
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// The chosen chip. It is stored even when it maps to the chip already in force, but only a
    /// different chip resets the page and loads.
    /// </summary>
    public ChipOption? SelectedChip
    {
        get => selectedChip;
        set
        {
            if (value is null || reconciling || Equals(value, selectedChip)) return;
            selectedChip = value;
            var narrowTo = ChipOf(value.Key);
            // Selecting an option whose key maps to the current chip updates the selection without
            // a reload.
            if (narrowTo == chip) return;
            chip = narrowTo;
            pageIndex = 0;
            _ = LoadAsync();
        }
    }

    /// <summary>A refusal renders through the one guarded block — never this grid.</summary>
    public bool IsBelowZero => chip == StockListChip.BelowZero && !IsRefused && !IsEmptyShop;

    /// <summary>
    /// The list grid shows only after a successful read, outside the below-zero chip, and outside
    /// the refused and first-use states.
    /// </summary>
    public bool IsList => chip != StockListChip.BelowZero && !IsRefused && !IsEmptyShop && last is not null;

    /// <summary>
    /// The current below-zero page held by belowRows. Its paging is done locally over rows already
    /// filtered in ReconcileBelow, with no further read.
    /// </summary>
    public ObservableCollection<StockBelowZeroRowViewModel> BelowRows => belowRows.Page;

    public int BelowPageIndex
    {
        get => belowRows.PageIndex;
        set
        {
            // Paging the below-zero grid does not reload; it only moves within belowRows, so a
            // notification is raised by hand.
            belowRows.PageIndex = value;
            Notify(nameof(BelowPageIndex));
        }
    }

    public int BelowPageCount => belowRows.PageCount;
    public int BelowTotalRows => belowRows.TotalRows;

    /// <summary>
    /// Maps the server-side sort back to the grid column it came from. Sorting by name leaves no
    /// column marked.
    /// </summary>
    public string? SortColumn => sort switch
    {
        StockListSort.OnHand => nameof(StockOnHandRowViewModel.OnHandSort),
        StockListSort.Value => nameof(StockOnHandRowViewModel.ValueSort),
        _ => null,
    };

    public ListSortDirection SortDirection => descending ? ListSortDirection.Descending : ListSortDirection.Ascending;

    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Clamps into the known pages. With TotalRows 51 there are 3 pages, so a request for 7
            // becomes 2. Before any read PageCount is 0, and the range collapses to 0.
            var next = Math.Clamp(value, 0, Math.Max(0, PageCount - 1));
            if (next == pageIndex || reconciling) return;
            pageIndex = next;
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// For example, 51 rows / 25 = 2.04, rounded up to 3 pages; 50 rows give exactly 2.
    /// </summary>
    public int PageCount => last is null ? 0 : (int)Math.Ceiling(last.TotalRows / (double)PageSize);
    public int TotalRows => last?.TotalRows ?? 0;
    public bool ShowsCost => last?.ShowsCost ?? false;
    public bool ShowsLevels => last?.ShowsLevels ?? false;
    /// <summary>
    /// The refusal sentence doubles as the flag: any non-empty text means the page is refused.
    /// </summary>
    public bool IsRefused => refusal.Length > 0;

    /// <summary>Nothing on hand, under no search and no chip — the first-use state, not the filtered one.</summary>
    public bool IsEmptyShop => last is { } page
        && !IsRefused
        && searched.Length == 0
        && locationUid is null
        && chip == StockListChip.All
        && page.Tiles.ProductCount == page.Tiles.Out;

    public bool HasBelowMore => BelowMore.Length > 0;

    /// <summary>An action the shape can't perform doesn't render.</summary>
    public bool IsExportAvailable => export is not null && (actor()?.Permissions.Has(ExportPermission) ?? false);

    public bool IsExportConfirming => pendingUnrepresentable > 0;

    /// <summary>
    /// Pluralised on the pending count and empty when there is nothing to confirm, so the view can
    /// bind it without checking IsExportConfirming.
    /// </summary>
    public string ExportConfirmText => pendingUnrepresentable == 0
        ? string.Empty
        : Localiser.Plural(
            StockOnHandStringKeys.ExportUnrepresentable,
            pendingUnrepresentable,
            new Dictionary<string, string> { ["count"] = Formatter.Count(pendingUnrepresentable) });

    public TableExportFormat PendingExportFormat => pendingFormat;
    public string ExportFileStem => Localiser.Text(StockOnHandStringKeys.ExportTitle);
    public StockMovementsPageViewModel? Movements => movementsPage;
    public bool IsMovementsOpen => movementsPage is not null;
    public bool IsListSurface => movementsPage is null;

    public string SearchText
    {
        get => searchText;
        set => searchText = value ?? string.Empty;
    }

    /// <summary>
    /// Reads the list page, the below-zero report (only when that chip is active) and the pack view
    /// for one load. Excluded is null whenever the below-zero chip is not the one asked for.
    /// </summary>
    /// <summary>The most below-zero positions one read asks for (the operation's own cap).</summary>
    private const int BelowZeroLimit = 50;

    /// <summary>
    /// Runs the reads one load needs. The list read starts first and is only awaited after the
    /// below-zero read, so both run together.
    /// </summary>
    private async Task<(GuardedOutcome<StockListPage> Page, GuardedOutcome<BelowZeroView>? Excluded, PackStockView View)>
        ReadAsync(UserActor who, StockListRequest request, bool wantsBelowZero,
            CancellationToken cancellationToken)
    {
        // Holds the configured awaitable without awaiting it yet, which keeps the list read in
        // flight while the below-zero read runs.
        var listing = list.InvokeAsync(who, request, cancellationToken).ConfigureAwait(true);
        GuardedOutcome<BelowZeroView>? excluded = null;
        if (wantsBelowZero)
        {
            excluded = await belowZero
                .InvokeAsync(who, BelowZeroLimit, cancellationToken)
                .ConfigureAwait(true);
        }

        // The packs are read for the products the page lists. With no pack reader supplied, or no
        // page, rows get the empty pack view and show no secondary pack quantity.
        var page = await listing;
        // Pack quantities are read off the calling thread for the product ids on the page just
        // returned. A refused page has no Result and falls to PackStockView.None.
        var view = packStock is { } reader && page.Result is { } listed
            ? await Task.Run(() => reader.Read(listed.Rows.Select(row => row.ProductUid)), cancellationToken).ConfigureAwait(true)
            : PackStockView.None;
        return (page, excluded, view);
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Taken before the first await. Any later call raises version again, and this load's
        // result is then dropped at the check after the read.
        var loadVersion = ++version;
        if (actor() is not { } who)
        {
            // No user means nothing can be read. The page is refused straight away, without a
            // request.
            Refuse(Localiser.Text(StockOnHandStringKeys.Refused));
            return;
        }

        // Built from current state. Splitting by location happens only when no single location is
        // chosen, so the all-locations view lists a row per place.
        var request = new StockListRequest
        {
            LocationUid = locationUid,
            SplitByLocation = locationUid is null,
            Search = searched,
            Chip = chip,
            Sort = sort,
            Descending = descending,
            PageIndex = pageIndex,
            PageSize = PageSize,
        };

        var wantsBelowZero = request.Chip == StockListChip.BelowZero;
        var (outcome, excluded, packs) = await ReadAsync(who, request, wantsBelowZero, cancellationToken).ConfigureAwait(true);
        // A newer load started while this one awaited. Returning here keeps the older result from
        // overwriting the newer state.
        if (loadVersion != version) return;
        // Anything but an executed verdict with a page becomes the refusal sentence. The
        // locked-licence verdict gets its own wording through RefusalFor.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            Refuse(RefusalFor(outcome.Verdict, Localiser));
            return;
        }

        // Clearing the refusal before storing the page lets IsRefused turn false for the Refresh
        // that follows.
        refusal = string.Empty;
        last = outcome.Result;
        packLabels = new PackStockLabels(packs, Formatter);
        // Stays null unless the below-zero chip asked for the report, so ReconcileBelow then
        // empties that grid.
        below = excluded?.Result;
        Refresh();
    }

    /// <summary>
    /// Reloads the list and, if it is open, the movements page. Both run at once and the returned
    /// task finishes when both have.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var movementsRefresh = movementsPage?.LoadAsync(cancellationToken) ?? Task.CompletedTask;
        return Task.WhenAll(LoadAsync(cancellationToken), movementsRefresh);
    }

    /// <summary>The header interchange's "save anyway" re-exports with lossy text allowed.</summary>
    public void AttachExport(Func<TableExportFormat, RecordExportData, Func<byte[], CancellationToken, Task<bool>>,
        bool, CancellationToken, Task<RecordExportOutcome>> exporter)
    {
        ArgumentNullException.ThrowIfNull(exporter);
        // Attaching is what makes export appear, so the availability binding is told to re-read.
        export = exporter;
        Notify(nameof(IsExportAvailable));
    }

    /// <summary>The current grid, walked to its end and capped.</summary>
    public async Task ExportAsync(TableExportFormat format, Func<byte[], CancellationToken, Task<bool>> save,
        bool acceptUnrepresentable = false, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(save);
        // Does nothing without an exporter or a user. No message is raised in that case.
        if (export is null || actor() is not { } who) return;

        var rows = new List<StockListRow>();
        bool showsCost = false, showsLevels = false, showsLocations = false;
        // Walks the current filter and sort in pages of ExportPageSize. With 450 rows, pages 0 and
        // 1 add 400, page 2 adds 50, and 3 × 200 ≥ 450 ends the loop.
        for (var page = 0;; page++)
        {
            var reported = await list.InvokeAsync(who, new StockListRequest
            {
                LocationUid = locationUid,
                SplitByLocation = locationUid is null,
                Search = searched,
                Chip = chip,
                Sort = sort,
                Descending = descending,
                PageIndex = page,
                PageSize = ExportPageSize,
            }, cancellationToken).ConfigureAwait(true);

            // A refusal on any page stops the whole export with a warning. Rows already gathered
            // are not exported.
            if (reported.Verdict != GuardVerdict.Executed || reported.Result is null)
            {
                SayExport(Localiser.Text(StockOnHandStringKeys.ExportRefused), problem: true);
                return;
            }

            rows.AddRange(reported.Result.Rows);
            var total = reported.Result.TotalRows;
            // Taken from the latest page read, so the columns follow the shape the read reported
            // last.
            showsCost = reported.Result.ShowsCost;
            showsLevels = reported.Result.ShowsLevels;
            showsLocations = reported.Result.ShowsLocations;
            // Stops after the page that reaches TotalRows, or once ExportCap rows or more have
            // been gathered. A total of 0 stops after the first page.
            if ((page + 1) * ExportPageSize >= total || rows.Count >= ExportCap) break;
        }

        var outcome = await export(format,
            ExportData(rows, showsCost, showsLevels, showsLocations),
            save, acceptUnrepresentable, cancellationToken).ConfigureAwait(true);

        // Done clears any pending confirmation and reports the row count. Unrepresentable
        // remembers the count and format for a save-anyway retry. Refused and FileFailed warn and
        // leave the pending state as it was.
        switch (outcome.Kind)
        {
            case RecordExportKind.Done:
                pendingUnrepresentable = 0;
                SayExport(Localiser.Plural(StockOnHandStringKeys.ExportDone, outcome.Rows,
                    new Dictionary<string, string> { ["count"] = Formatter.Count(outcome.Rows) }));
                break;
            case RecordExportKind.Unrepresentable:
                pendingUnrepresentable = outcome.UnrepresentableCharacters;
                pendingFormat = format;
                break;
            case RecordExportKind.Refused:
                SayExport(Localiser.Text(StockOnHandStringKeys.ExportRefused), problem: true);
                break;
            case RecordExportKind.FileFailed:
                SayExport(Localiser.Text(StockOnHandStringKeys.ExportFileFailed), problem: true);
                break;
            default:
                pendingUnrepresentable = 0;
                break;
        }

        // Raised after every outcome, because Done and the default arm clear the pending count
        // that the confirmation binds to.
        Notify(nameof(IsExportConfirming));
        Notify(nameof(ExportConfirmText));
    }

    /// <summary>
    /// Leaves the save-anyway confirmation by zeroing the pending count. The remembered format is
    /// left in place.
    /// </summary>
    public void CancelExport()
    {
        pendingUnrepresentable = 0;
        Notify(nameof(IsExportConfirming));
        Notify(nameof(ExportConfirmText));
    }

    /// <summary>The name that goes at the Done line's end.</summary>
    public string ExportFormatName(TableExportFormat format) => format switch
    {
        TableExportFormat.Pdf => TableChrome.ExportPdf,
        TableExportFormat.Xlsx => TableChrome.ExportExcel,
        _ => TableChrome.ExportCsv,
    };

    public void SortBy(string memberPath, ListSortDirection direction)
    {
        // Any column other than on-hand or value sorts by name. The page resets because rows shift
        // under a new order.
        sort = memberPath switch
        {
            nameof(StockOnHandRowViewModel.OnHandSort) => StockListSort.OnHand,
            nameof(StockOnHandRowViewModel.ValueSort) => StockListSort.Value,
            _ => StockListSort.Name,
        };
        descending = direction == ListSortDirection.Descending;
        pageIndex = 0;
        _ = LoadAsync();
    }

    public Task SearchAsync()
    {
        // Applies the typed text, trimmed, and returns to the first page. Whitespace-only text
        // clears the search.
        searched = searchText.Trim();
        pageIndex = 0;
        return LoadAsync();
    }

    /// <summary>A stat tile's drill-down: this grid's own chip.</summary>
    public void ShowChip(StockListChip narrowTo)
    {
        chip = narrowTo;
        pageIndex = 0;
    }

    public void OpenProduct(Guid productUid)
    {
        // The lookup may return null, which opens the movements page with empty name and SKU. The
        // tracking kind is not known on this path, so None is passed.
        var name = productName(productUid);
        OpenMovements(productUid, name?.Name ?? string.Empty, name?.Sku ?? string.Empty, TrackingKind.None, locationUid);
    }

    /// <summary>A row's product and quantity columns open that product's movements.</summary>
    public void Open(StockOnHandRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row's own location wins. A row without one, as when the list is not split, falls back
        // to the location filter.
        OpenMovements(row.ProductUid, row.Name, row.Detail, row.Tracking, row.LocationUid ?? locationUid);
    }

    public void CloseMovements()
    {
        // Does nothing when no movements page is open, so repeated back requests are harmless.
        if (movementsPage is null) return;
        movementsPage = null;
        NotifySurface();
    }

    public void NewAdjustment()
    {
        if (CanAdjust)
            links.Route(StockIntent.NewAdjustment(null));
    }

    public void CountStock()
    {
        if (CanCountStock)
            links.Route(StockIntent.Page(NavigationDestination.StockCounts));
    }

    /// <summary>A tile with a target answers by moving to that page.</summary>
    public void OpenTile(StockTileViewModel tile)
    {
        ArgumentNullException.ThrowIfNull(tile);
        if (tile.Target is { } destination) links.Route(StockIntent.Page(destination));
    }

    /// <summary>
    /// Takes the same branch as ResolveEmpty's wording. With no products it opens a new product
    /// when products are reachable; otherwise it starts a purchase-receipt adjustment if adjusting
    /// is allowed.
    /// </summary>
    public void EmptyStateAction()
    {
        if (last is null) return;
        if (last.Tiles.ProductCount == 0)
        {
            if (links.CanReach(NavigationDestination.Products))
                links.OpenProduct(Guid.Empty);
            return;
        }

        if (CanAdjust) links.Route(StockIntent.NewAdjustment(MovementReason.PurchaseReceipt));
    }

    public void Adjust(StockBelowZeroRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (CanAdjust) links.Route(StockIntent.Adjust(row.ProductUid, null, null));
    }

    public void OpenCause(StockBelowZeroRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.CanOpenCause) StockDocumentLinks.Open(links, row.CauseType, row.CauseUid);
    }

    /// <summary>
    /// Recomputes all text and rebuilds every collection from current state, so it serves both the
    /// first bind and each later refresh.
    /// </summary>
    protected override void Resolve()
    {
        Title = Localiser.Text(StockOnHandStringKeys.Title);
        TableChrome = TableChromeText.From(Localiser, Formatter);
        SearchPlaceholder = Localiser.Text(StockOnHandStringKeys.SearchPlaceholder);
        SearchName = Localiser.Text(StockOnHandStringKeys.SearchName);
        SearchClearLabel = Localiser.Text(StockOnHandStringKeys.SearchClear);
        FindKey = PageKeys.Label(SalesCommand.PageFind);
        NewKey = PageKeys.Label(SalesCommand.PageNew);
        CountStockLabel = Localiser.Text(StockOnHandStringKeys.CountStock);
        AdjustStockLabel = Localiser.Text(StockOnHandStringKeys.AdjustStock);
        LocationName = Localiser.Text(StockOnHandStringKeys.LocationName);
        ChipsName = Localiser.Text(StockOnHandStringKeys.Chips);
        ColumnProduct = Localiser.Text(StockOnHandStringKeys.ColumnProduct);
        ColumnLocation = Localiser.Text(StockOnHandStringKeys.ColumnLocation);
        ColumnCategory = Localiser.Text(StockOnHandStringKeys.ColumnCategory);
        ColumnOnHand = Localiser.Text(StockOnHandStringKeys.ColumnOnHand);
        ColumnReorderAt = Localiser.Text(StockOnHandStringKeys.ColumnReorderAt);
        ColumnValue = Localiser.Text(StockOnHandStringKeys.ColumnValue);
        ColumnStatus = Localiser.Text(StockOnHandStringKeys.ColumnStatus);
        ColumnWentBelow = Localiser.Text(StockOnHandStringKeys.BelowColumnWhen);
        ColumnCause = Localiser.Text(StockOnHandStringKeys.BelowColumnCause);
        ColumnCostUsed = Localiser.Text(StockOnHandStringKeys.BelowColumnCost);
        BelowAdjustLabel = Localiser.Text(StockOnHandStringKeys.BelowAdjust);
        BelowNoticeLead = Localiser.Text(StockOnHandStringKeys.BelowNoticeLead);
        BelowNoticeText = Localiser.Text(StockOnHandStringKeys.BelowNoticeText);
        ExportSaveAnywayLabel = Localiser.Text(StockOnHandStringKeys.ExportSaveAnyway);
        ExportCancelLabel = Localiser.Text(StockOnHandStringKeys.ExportCancel);

        // Chips and locations are rebuilt before the empty texts, because FiltersText reads the
        // current chip label and location name.
        ReconcileTiles();
        ReconcileChips();
        ReconcileLocations();
        ReconcileRows();
        ReconcileBelow();
        ResolveEmpty();
        // A plural caption on the total rows, e.g. 1 row or 37 rows. It stays empty until a page
        // is read.
        RowsCaption = last is null
            ? string.Empty
            : Localiser.Plural(
                StockOnHandStringKeys.RowsCaption,
                last.TotalRows,
                new Dictionary<string, string> { ["count"] = Formatter.Count(last.TotalRows) });
        // Only a read that returned no rows gets the filtered-empty sentence. A grid with rows
        // leaves it empty.
        EmptyText = last is not null && last.TotalRows == 0
            ? Localiser.Text(StockOnHandStringKeys.EmptyFiltered, new Dictionary<string, string> { ["filters"] = FiltersText() })
            : string.Empty;
        // Always built. The below-zero grid filters locally, so it may be empty even when the list
        // read was not.
        BelowEmptyText = Localiser.Text(
            StockOnHandStringKeys.EmptyFiltered,
            new Dictionary<string, string> { ["filters"] = FiltersText() });
        // Keeps an open movements page's labels in step with this one's.
        movementsPage?.Refresh();
    }

    private void ReconcileTiles()
    {
        // Cleared first, so a refused or unread page shows no tiles at all.
        Tiles.Clear();
        if (last is not { } page || IsRefused) return;

        var tiles = page.Tiles;
        // Products neither out nor below zero. With 40 products, 3 out and 2 below zero, 35 are
        // counted as in stock.
        var inStock = tiles.ProductCount - tiles.Out - tiles.BelowZero;
        var tileValue = tiles.Value is { } amount ? Formatter.AmountPlain(amount) : string.Empty;
        StockTileViewModel valueTile = new(
            Localiser.Text(StockOnHandStringKeys.TileValue),
            tileValue,
            Counted(StockOnHandStringKeys.TileValueDetail, tiles.ProductCount),
            StatTone.Neutral, Affix: Affix.Text, AffixBefore: Affix.Before, Target: null);
        StockTileViewModel inStockTile = Plain(StockOnHandStringKeys.TileInStock, inStock,
            Counted(StockOnHandStringKeys.TileInStockDetail, tiles.ProductCount), StatTone.Neutral);
        StockTileViewModel outTile = Plain(StockOnHandStringKeys.TileOut, tiles.Out,
            Localiser.Text(StockOnHandStringKeys.TileOutDetail),
            tiles.Out == 0 ? StatTone.Muted : StatTone.Warn);
        StockTileViewModel belowTile = Plain(StockOnHandStringKeys.TileBelow, tiles.BelowZero,
            Localiser.Text(StockOnHandStringKeys.TileBelowDetail),
            tiles.BelowZero == 0 ? StatTone.Muted : StatTone.Danger);
        // When levels are shown there are exactly three tiles: value or in-stock, reorder, and
        // expiring or below-zero. The method returns before the plain layout below.
        if (page.ShowsLevels)
        {
            Tiles.Add(page.ShowsCost ? valueTile : inStockTile);
            // Counts low plus out as needing reorder. Its drill-down is dropped when the reorder
            // page cannot be reached.
            Tiles.Add(new StockTileViewModel(
                Localiser.Text(StockOnHandStringKeys.TileReorder),
                Formatter.Count(tiles.Low + tiles.Out),
                Localiser.Text(StockOnHandStringKeys.TileReorderDetail, new Dictionary<string, string>
                {
                    ["low"] = Formatter.Count(tiles.Low),
                    ["out"] = Formatter.Count(tiles.Out),
                }),
                tiles.Low + tiles.Out == 0 ? StatTone.Muted : StatTone.Warn,
                string.Empty, false, Target: Reachable(NavigationDestination.StockReorder)));
            // Expiry replaces the below-zero tile only when the page shows expiry and a count came
            // back.
            Tiles.Add(page.ShowsExpiry && tiles.Expiring is { } expiring
                ? Plain(StockOnHandStringKeys.TileExpiring, expiring,
                    Localiser.Text(StockOnHandStringKeys.TileExpiringDetail),
                    expiring == 0 ? StatTone.Muted : StatTone.Warn, Reachable(NavigationDestination.StockBatches))
                : belowTile);
            return;
        }

        // Without levels the tiles are value (when cost shows), in stock and out. Below zero is
        // added only when cost is hidden, so this layout always has three tiles.
        if (page.ShowsCost) Tiles.Add(valueTile);
        Tiles.Add(inStockTile);
        Tiles.Add(outTile);
        if (page.ShowsCost) return;

        Tiles.Add(belowTile);
    }

    private StockTileViewModel Plain(ResourceKey label, int count, string description, StatTone tone,
        NavigationDestination? target = null) =>
        new(Localiser.Text(label), Formatter.Count(count), description, tone, string.Empty, false, Target: target);

    /// <summary>The tile's drill-down, dropped when this shape cannot reach it — hidden, never disabled.</summary>
    private NavigationDestination? Reachable(NavigationDestination destination) =>
        links.CanReach(destination) ? destination : null;

    /// <summary>Each chip names its own count, and the load that moves it moves those too.</summary>
    private void ReconcileChips()
    {
        // Set so that replacing Chips and writing selectedChip cannot trigger SelectedChip's load.
        // The finally block clears it even if a lookup throws.
        reconciling = true;
        try
        {
            var tiles = last?.Tiles;
            // Blank counts until a page exists or when the read gave no count, as Expiring may be
            // null.
            string CountOf(int? n) => tiles is not null && n is { } value ? Formatter.Count(value) : string.Empty;

            Chips.Clear();
            Chips.Add(new ChipOption(KeyOf(StockListChip.All), Localiser.Text(StockOnHandStringKeys.ChipAll),
                CountOf(tiles?.ProductCount)));
            if (last?.ShowsLevels ?? false)
            {
                Chips.Add(new ChipOption(KeyOf(StockListChip.Low), Localiser.Text(StockOnHandStringKeys.ChipLow),
                    CountOf(tiles?.Low), StatTone.Warn));
            }

            Chips.Add(new ChipOption(KeyOf(StockListChip.Out), Localiser.Text(StockOnHandStringKeys.ChipOut),
                CountOf(tiles?.Out), StatTone.Warn));
            Chips.Add(new ChipOption(KeyOf(StockListChip.BelowZero), Localiser.Text(StockOnHandStringKeys.ChipBelow),
                CountOf(tiles?.BelowZero), StatTone.Danger));
            if (last?.ShowsExpiry ?? false)
            {
                Chips.Add(new ChipOption(KeyOf(StockListChip.Expiring), Localiser.Text(StockOnHandStringKeys.ChipExpiring),
                    CountOf(tiles?.Expiring), StatTone.Warn));
            }

            // Reselects the chip in force. If it is not offered this time, such as Low when levels
            // are hidden, the first chip ("all") is selected while chip itself stays as it was.
            selectedChip = Chips.FirstOrDefault(option => ChipOf(option.Key) == chip) ?? Chips[0];
        }
        finally
        {
            reconciling = false;
        }

        // Raised after the flag is cleared, so the binding's write-back is ignored by the equality
        // check and does not load.
        Notify(nameof(SelectedChip));
    }

    /// <summary>The location filter shows only where the read splits by location.</summary>
    private void ReconcileLocations()
    {
        reconciling = true;
        try
        {
            Locations.Clear();
            // Only a page split by location offers the filter. An "all" choice with an empty key
            // comes first, then one choice per location keyed by its Guid text.
            if (last is { ShowsLocations: true } page)
            {
                Locations.Add(new StockFilterChoice(string.Empty, Localiser.Text(StockOnHandStringKeys.LocationAll)));
                foreach (var location in page.Locations)
                    Locations.Add(new StockFilterChoice(location.Uid.ToString(), location.Name));

                var key = locationUid?.ToString() ?? string.Empty;
                // Falls back to "all" when the chosen location is no longer listed.
                selectedLocation = Locations.FirstOrDefault(choice => choice.Key == key) ?? Locations[0];
            }
            else
            {
                // No location list means no selection to show.
                selectedLocation = null;
            }
        }
        finally
        {
            reconciling = false;
        }

        Notify(nameof(SelectedLocation));
    }

    /// <summary>Value and place show only when the shape allows them.</summary>
    private void ReconcileRows()
    {
        // A missing or refused page empties the grid.
        if (last is not { } page || IsRefused)
        {
            Rows.Clear();
            return;
        }

        var rows = new List<StockOnHandRowViewModel>();
        var unknown = Localiser.Text(StockOnHandStringKeys.Nothing);
        var noSku = Localiser.Text(StockOnHandStringKeys.NoSku);
        var noCategory = Localiser.Text(StockOnHandStringKeys.NoCategory);
        foreach (var row in page.Rows)
        {
            // Converts the application tracking kind to the presentation one before naming it.
            var tracking = Shown(row.Tracking);
            rows.Add(new StockOnHandRowViewModel(
                row.ProductUid,
                row.Name,
                // A variant's name already ends with its option values; its key is not for display.
                string.Empty,
                row.Sku.Length > 0 ? row.Sku : noSku,
                tracking,
                TrackingTextOf(tracking, Localiser),
                page.ShowsLocations ? row.LocationName : string.Empty,
                row.LocationUid,
                row.CategoryName.Length > 0 ? row.CategoryName : noCategory,
                Formatter.Quantity(row.OnHand),
                row.Status == StockStatus.Low,
                row.Status is StockStatus.Low or StockStatus.Out,
                row.ReorderPoint is { } reorder ? Formatter.Quantity(reorder) : unknown,
                row.Value is { } amount ? Formatter.AmountPlain(amount) : string.Empty,
                StatusText(row.Status),
                StatusToneOf(row.Status),
                row.OnHand.ToDecimal(),
                row.Value?.ToDecimal() ?? 0m,
                packLabels.SecondaryOf(row.ProductUid, row.OnHand),
                row.ReorderPoint is { } onHand ? packLabels.SecondaryOf(row.ProductUid, onHand) : string.Empty));
        }

        // The rebuilt rows go to KeptPageRefresh.Replace rather than being added one by one.
        KeptPageRefresh.Replace(Rows, rows);
    }

    /// <summary>A new location or search returns the grid to its first page.</summary>
    private void ReconcileBelow()
    {
        // Cleared up front so a missing report leaves no stale "more" notice.
        BelowMore = string.Empty;
        if (below is not { } view || IsRefused)
        {
            belowRows.Clear();
            NotifyBelowPaging();
            return;
        }

        var rows = new List<StockBelowZeroRowViewModel>();
        var unknown = Localiser.Text(StockOnHandStringKeys.Nothing);
        var noSku = Localiser.Text(StockOnHandStringKeys.NoSku);
        // The report is read by limit only, so the location and search are applied here: location
        // by equality, search as a case-insensitive substring of name or SKU.
        var search = searched;
        var showsLocations = last?.ShowsLocations ?? false;
        foreach (var row in view.Rows
                     .Where(row => (locationUid is null || row.LocationUid == locationUid.Value)
                         && (search.Length == 0
                             || row.ProductName.Contains(search, StringComparison.OrdinalIgnoreCase)
                             || row.Sku.Contains(search, StringComparison.OrdinalIgnoreCase))))
        {
            // A row without a cause document shows the unknown word and cannot be opened. Opening
            // also needs the source type to be reachable.
            var cause = row.Cause;
            rows.Add(new StockBelowZeroRowViewModel(
                row.ProductUid,
                row.ProductName,
                row.Sku.Length > 0 ? row.Sku : noSku,
                showsLocations ? row.LocationName : string.Empty,
                Formatter.Quantity(row.OnHand),
                row.WentNegativeAt is { } at ? Formatter.DateAndTime(at) : Localiser.Text(StockOnHandStringKeys.BelowWhenUnknown),
                cause?.DocumentNumber is { Length: > 0 } number ? number : unknown,
                cause?.DocumentNumber is { Length: > 0 } && StockDocumentLinks.CanOpen(links, cause.SourceType),
                cause?.SourceType ?? StockSourceType.Count,
                cause?.SourceUid ?? Guid.Empty,
                cause?.UnitCost is { } unitCost ? Formatter.AmountPlain(unitCost) : string.Empty));
        }

        (Guid? Location, string Search) current = (locationUid, search);
        // Replace is told true only when location and search match the previous narrowing.
        // belowNarrowedBy is then updated for the next call.
        var narrowed = belowNarrowedBy;
        belowRows.Replace(rows, current.Location == narrowed.Location && current.Search == narrowed.Search);
        belowNarrowedBy = current;
        NotifyBelowPaging();
        // The report was cut at its limit. The notice counts the rows received, before the local
        // filter, e.g. 50 at BelowZeroLimit.
        if (view.MoreThanReported)
            BelowMore = Localiser.Plural(StockOnHandStringKeys.BelowMore, view.Rows.Count,
                new Dictionary<string, string> { ["count"] = Formatter.Count(view.Rows.Count) });
    }

    private void NotifyBelowPaging()
    {
        Notify(nameof(BelowPageIndex));
        Notify(nameof(BelowPageCount));
        Notify(nameof(BelowTotalRows));
    }

    private void ResolveEmpty()
    {
        // False when nothing has been read, since a null count is not equal to 0, so the
        // empty-shop wording is chosen then.
        var noProducts = last?.Tiles.ProductCount == 0;
        EmptyHeading = Localiser.Text(noProducts
            ? StockOnHandStringKeys.NoProductsHeading
            : StockOnHandStringKeys.EmptyShopHeading);
        EmptyStateText = Localiser.Text(noProducts
            ? StockOnHandStringKeys.NoProductsText
            : StockOnHandStringKeys.EmptyShopText);
        // No action text when the matching target cannot be reached, which mirrors
        // EmptyStateAction doing nothing in that case.
        EmptyAction = noProducts
            ? links.CanReach(NavigationDestination.Products)
                ? Localiser.Text(StockOnHandStringKeys.NoProductsAction)
                : string.Empty
            : CanAdjust
                ? Localiser.Text(StockOnHandStringKeys.EmptyShopAction)
                : string.Empty;
    }

    /// <summary>
    /// Names the active filters in chip, search, location order, joined with ", ". When none are
    /// active it falls back to the "no filter" sentence.
    /// </summary>
    private string FiltersText()
    {
        var parts = new List<string>();
        // The "all" chip is not a filter and is left out.
        if (chip != StockListChip.All && selectedChip is not null) parts.Add(selectedChip.Label);
        if (searched.Length > 0)
            parts.Add(Localiser.Text(StockOnHandStringKeys.FilterSearch, new Dictionary<string, string> { ["term"] = searched }));
        if (locationUid is not null && selectedLocation is not null) parts.Add(selectedLocation.Name);
        return parts.Count == 0
            ? Localiser.Text(StockOnHandStringKeys.FilterNone)
            : string.Join(", ", parts);
    }

    /// <summary>
    /// Builds headers and cells under the same conditions and in the same order, so each line has
    /// exactly as many cells as there are columns.
    /// </summary>
    private RecordExportData ExportData(IReadOnlyList<StockListRow> rows, bool showsCost, bool showsLevels, bool showsLocations)
    {
        var unknown = Localiser.Text(StockOnHandStringKeys.Nothing);
        var columns = new List<RecordExportColumn> { new(ColumnProduct) };
        if (showsLocations) columns.Add(new RecordExportColumn(ColumnLocation));
        columns.Add(new RecordExportColumn(ColumnCategory));
        columns.Add(new RecordExportColumn(ColumnOnHand));
        if (showsLevels) columns.Add(new RecordExportColumn(ColumnReorderAt));
        // The value column is flagged as money so the exporter can treat it as an amount.
        if (showsCost) columns.Add(new RecordExportColumn(ColumnValue, IsMoney: true));
        columns.Add(new RecordExportColumn(ColumnStatus));

        var lines = new List<IReadOnlyList<RecordExportCell>>();
        foreach (var row in rows)
        {
            // A variant's name already ends with its option values, so every row exports its name.
            var cells = new List<RecordExportCell> { new(row.Name) };
            if (showsLocations) cells.Add(new RecordExportCell(row.LocationName));
            cells.Add(new RecordExportCell(row.CategoryName));
            cells.Add(new RecordExportCell(Formatter.Quantity(row.OnHand), row.OnHand.ToDecimal()));
            // A missing reorder point is exported as the unknown word, without a number.
            if (showsLevels) cells.Add(row.ReorderPoint is { } reorder ? new RecordExportCell(Formatter.Quantity(reorder), reorder.ToDecimal()) : new RecordExportCell(unknown));
            if (showsCost)
            {
                // A read that shows cost must carry a value on every row. A row without one aborts
                // the export with an exception.
                if (row.Value is not { } value)
                    throw new InvalidOperationException(
                        "A read that shows cost carried a row without its value (INV-VAL-008).");
                cells.Add(new RecordExportCell(Formatter.AmountPlain(value), value.ToDecimal()));
            }

            cells.Add(new RecordExportCell(StatusText(row.Status)));
            lines.Add(cells);
        }

        return new RecordExportData(
            Localiser.Text(StockOnHandStringKeys.ExportTitle),
            Localiser.Text(StockOnHandStringKeys.ExportFilters,
                new Dictionary<string, string> { ["filters"] = FiltersText() }),
            columns, lines);
    }

    private void OpenMovements(Guid productUid, string name, string sku, TrackingKind tracking, Guid? location)
    {
        // The movements page gets location choices only when this list is split by location. A
        // null Uid at the head stands for all locations.
        IReadOnlyList<(Guid? Uid, string Name)> choices = last is { ShowsLocations: true } page
            ? [(null, Localiser.Text(StockOnHandStringKeys.LocationAll)),
                .. page.Locations.Select(each => ((Guid?)each.Uid, each.Name))]
            : Array.Empty<(Guid? Uid, string Name)>();

        // The movements period picker offers six presets and opens on this month.
        var period = new DurationPickerViewModel(Localiser, Formatter, today, firstDayOfWeek, null,
            [ReportPreset.Today, ReportPreset.ThisWeek, ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.Last30Days, ReportPreset.ThisYear],
            ReportPreset.ThisMonth, null, null, null);
        // A location is passed on only when there are choices to match it against.
        movementsPage = new StockMovementsPageViewModel(
            movements, actor, links, choices, Localiser, Formatter, period,
            productUid, name, sku, tracking, packStock,
            choices.Count > 0 ? location : null);
        // The page's back request closes it through CloseMovements, which swaps the list surface
        // back.
        movementsPage.BackRequested += (_, _) => CloseMovements();
        NotifySurface();
        // The first read is started without being awaited, after the surface has switched.
        movementsPage.LoadAsync();
    }

    private void NotifySurface()
    {
        Notify(nameof(Movements));
        Notify(nameof(IsMovementsOpen));
        Notify(nameof(IsListSurface));
    }

    /// <summary>
    /// Dropping the page and the report makes every derived flag and collection empty before
    /// Refresh redraws.
    /// </summary>
    private void Refuse(string sentence)
    {
        refusal = sentence;
        last = null;
        below = null;
        Refresh();
    }

    /// <summary>The Done line and the save refusal, not silence.</summary>
    private void SayExport(string message, bool problem = false)
    {
        // An empty message raises nothing. Problems go out as warnings, everything else as
        // information.
        if (message.Length == 0) return;
        if (problem) notifier.Warning(message);
        else notifier.Info(message);
    }

    private string Counted(ResourceKey key, int count) => Localiser.Plural(key, count,
        new Dictionary<string, string> { ["count"] = Formatter.Count(count) });

    private string StatusText(StockStatus status) => status switch
    {
        StockStatus.Low => Localiser.Text(StockOnHandStringKeys.StatusLow),
        StockStatus.Out => Localiser.Text(StockOnHandStringKeys.StatusOut),
        StockStatus.BelowZero => Localiser.Text(StockOnHandStringKeys.StatusBelow),
        StockStatus.Expiring => Localiser.Text(StockOnHandStringKeys.StatusExpiring),
        _ => Localiser.Text(StockOnHandStringKeys.StatusOk),
    };

    /// <summary>
    /// Maps a stock status to its tone. Any status not matched above is shown as positive.
    /// </summary>
    private static StatusTone StatusToneOf(StockStatus status) => status switch
    {
        StockStatus.Low or StockStatus.Expiring => StatusTone.Warn,
        StockStatus.Out or StockStatus.Low => StatusTone.Danger,
        _ => StatusTone.Positive,
    };

    private static TrackingKind Shown(TalroVia.Application.Inventory.TrackingKind tracking) => tracking switch
    {
        TalroVia.Application.Inventory.TrackingKind.Expiry => TrackingKind.Expiry,
        TalroVia.Application.Inventory.TrackingKind.Batch => TrackingKind.Batch,
        TalroVia.Application.Inventory.TrackingKind.Serial => TrackingKind.Serial,
        _ => TrackingKind.None,
    };

    /// <summary>The key each chip carries.</summary>
    private static string KeyOf(StockListChip chip) => chip switch
    {
        StockListChip.Low => "low",
        StockListChip.Out => "out",
        StockListChip.BelowZero => "below",
        StockListChip.Expiring => "expiring",
        _ => "all",
    };

    /// <summary>
    /// Any unknown key, including "all", maps to the All chip.
    /// </summary>
    private static StockListChip ChipOf(string key) => key switch
    {
        "low" => StockListChip.Low,
        "out" => StockListChip.Out,
        "below" => StockListChip.BelowZero,
        "expiring" => StockListChip.Expiring,
        _ => StockListChip.All,
    };
}
