/*
 * Serves read-only stock-on-hand views, each wrapped in a guarded operation that checks a
 * permission and writes to an audit log. The tiles operation asks StockListReader for a one-row
 * page and keeps only its summary tiles. StockListReader reads one branch-scoped snapshot and
 * builds rows summed across locations, which always feed the tiles. It optionally rebuilds those
 * rows per location, then filters, orders and slices them into a page. StockPageQueries builds
 * every operation with the same audit writer, branch, register and build flags.
 */
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

public sealed class ViewStockTilesOperation : GuardedOperation<Guid?, StockTiles>
{
    private readonly IStockListSource source;
    private readonly Func<DateOnly> businessDay;
    private readonly bool levelsInBuild;
    private readonly bool expiryInBuild;
    private readonly Guid branchUid;

    public ViewStockTilesOperation(IStockListSource source, Func<DateOnly> businessDay,
        bool levelsInBuild, bool expiryInBuild, IAuditWriter audit, Guid branchUid,
        Guid? registerUid) : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(businessDay);
        this.source = source;
        this.businessDay = businessDay;
        this.levelsInBuild = levelsInBuild;
        this.expiryInBuild = expiryInBuild;
        this.branchUid = branchUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<StockTiles> ExecuteAsync(UserActor actor, Guid? request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // PageSize 1 keeps the page slice small. The tiles are worked out from every summed row
        // before paging, so the page size never changes them.
        var page = StockListReader.Read(source, actor, new StockListRequest
        {
            LocationUid = request,
            PageSize = 1
        }, businessDay(), levelsInBuild, expiryInBuild, branchUid);
        return Task.FromResult(page.Tiles);
    }
}

/// <summary>
/// The filtering, sorting, totalling and paging the stock list shows, with no
/// database behind it, so a test can reach every rule the screen applies.
/// </summary>
internal static class StockListReader
{
    internal static StockListPage Read(IStockListSource source, UserActor actor,
        StockListRequest request, DateOnly today, bool levelsInBuild, bool expiryInBuild,
        Guid branchUid, ProductSearchCatalogue? names = null)
    {
        // This one permission decides whether cost shows in the rows and tiles and whether
        // ordering may use it.
        var showCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // With expiry in the build, the scope reaches 90 days past today; otherwise the horizon is
        // null. The search text is trimmed before it reaches the source.
        var snapshot = source.Read(new StockListScope(
            branchUid, levelsInBuild,
            expiryInBuild ? today.AddDays(90) : null, request.Search.Trim()));
        var split = StockListComputation.ShowsLocations(snapshot.Locations);
        // The tiles are always computed from rows summed across locations (the false argument), so
        // asking to split by location never changes the totals.
        var summed = StockListComputation.Rows(snapshot, request.LocationUid, false, today,
            showCost, expiryInBuild);
        var tiles = StockListComputation.Tiles(summed, snapshot.Currency, showCost, expiryInBuild);
        // Rows are split per location only when the request asks for it and the snapshot's
        // locations allow a split. Otherwise the summed rows are reused without being computed
        // again.
        var rows = request.SplitByLocation && split
            ? StockListComputation.Rows(snapshot, request.LocationUid, true, today, showCost,
                expiryInBuild)
            : summed;
        var ranks = StockListComputation.NameRanks(request.Search.Trim(), names);
        var ordered = StockListComputation.Order(
            StockListComputation.Filter(rows, request, snapshot, ranks),
            request.Sort, request.Descending, showCost, ranks);
        // `pages` holds the last page index, not a count of pages. With 45 rows and a page size of
        // 20 it is 44/20 = 2, so a PageIndex of 5 clamps to 2 and shows rows 40 to 44. With no
        // rows, the page is 0 and the list is empty.
        var size = Math.Clamp(request.PageSize, 1, 200);
        var pages = ordered.Count == 0 ? 0 : (ordered.Count - 1) / size;
        var page = Math.Clamp(request.PageIndex, 0, pages);
        var showing = new List<StockListRow>();
        showing.AddRange(ordered.Skip(page * size).Take(size));
        IReadOnlyList<StockListRow> list = showing.AsReadOnly();
        var total = ordered.Count;
        var pageIndex = page;
        var pageSize = size;
        var tilesBack = tiles;
        var showCostBack = showCost;
        var splitBack = split;
        var levelsBack = levelsInBuild;
        var expiryBack = expiryInBuild;
        // Location facts are filled in only for a split view. They leave out archived and virtual
        // locations and sort the rest by name, ignoring case.
        var locationFacts = !split
            ? Array.Empty<StockLocationFacts>()
            : Collect(snapshot.Locations.Where(location =>
                !location.IsArchived && location.Kind != LocationKind.Virtual)
                .OrderBy(location => location.Name, StringComparer.OrdinalIgnoreCase));
        return new StockListPage(list, total, pageIndex, pageSize, tilesBack, showCostBack,
            splitBack, levelsBack, expiryBack, locationFacts);
    }

    /// <summary>
    /// Copies the sequence into a list once and hands it back as read-only, so the page holds no
    /// lazy query over the snapshot.
    /// </summary>
    private static IReadOnlyList<StockLocationFacts> Collect(
        IEnumerable<StockLocationFacts> source)
    {
        var list = new List<StockLocationFacts>();
        list.AddRange(source);
        return list.AsReadOnly();
    }
}

/// <summary>
/// The stock-on-hand verbs grouped together.
/// </summary>
public sealed class StockPageQueries
{
    /// <summary>
    /// The list and tiles operations share one list source. Only the list operation gets the
    /// optional search catalogue.
    /// </summary>
    public StockPageQueries(IStockListSource list, IAdjustmentListSource adjustments,
        IStockNameDirectory names, IStockLedgerQuery ledger, IStockPositionQuery positions,
        INegativePositionQuery negatives, IStockedProductQuery products,
        Func<DateOnly> businessDay, bool levelsInBuild, bool expiryInBuild, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, ISearchCatalogueHost? catalogue = null)
    {
        List = new ViewStockListOperation(list, businessDay, levelsInBuild, expiryInBuild,
            audit, branchUid, registerUid, catalogue);
        Tiles = new ViewStockTilesOperation(list, businessDay, levelsInBuild, expiryInBuild,
            audit, branchUid, registerUid);
        Movements = new ViewProductMovementsOperation(ledger, products, names, audit,
            branchUid, registerUid);
        BelowZero = new ViewBelowZeroOperation(negatives, positions, ledger, products, names,
            audit, branchUid, registerUid);
        Adjustments = new ViewAdjustmentListOperation(adjustments, audit, branchUid,
            registerUid);
    }

    public ViewStockListOperation List { get; }
    public ViewStockTilesOperation Tiles { get; }
    public ViewProductMovementsOperation Movements { get; }
    public ViewBelowZeroOperation BelowZero { get; }
    public ViewAdjustmentListOperation Adjustments { get; }
}
