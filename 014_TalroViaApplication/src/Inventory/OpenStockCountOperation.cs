using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>Count a <b>scope</b> into an OPEN sheet — the surface that fills the sheet. Scoped to
/// INVENTORY_COUNT_CREATE and BLOCKED WHILE LOCKED (no backdating). For each in-scope stocked
/// product × <see cref="LocationUid"/>: expected = current on-hand and the unit COST is snapshotted
/// (the effective average); batch-tracked products expand into
/// one row per batch plus a residual row on the spot.
/// An EMPTY SCOPE is a refusal — the overview's Review step guards against it, but a
/// server-side guarantee is cheap too.</summary>
[EditionFeature(Feature.StockCounting)]
public sealed class OpenStockCountOperation
    : GuardedOperation<NewStockCount, StockCountOutcome>
{
    private readonly IStockCountStore counts;
    private readonly IStockedProductQuery products;
    private readonly IStockPositionQuery positions;
    private readonly IProductNameQuery names;
    private readonly IBatchPositionQuery batches;
    private readonly IBatchStore batchNames;
    private readonly IAuditWriter audit;
    private readonly IIdGenerator ids;
    private readonly Func<DateOnly> today;
    private readonly Func<DateTimeOffset> now;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public OpenStockCountOperation(IStockCountStore counts, IStockedProductQuery products, IStockPositionQuery positions,
        IProductNameQuery names, IBatchPositionQuery batches, IBatchStore batchNames, IIdGenerator ids, IAuditWriter audit,
        Func<DateOnly> today, Func<DateTimeOffset> now, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(batchNames);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(now);
        this.counts = counts; this.products = products; this.positions = positions; this.names = names;
        this.batches = batches; this.batchNames = batchNames; this.ids = ids; this.audit = audit;
        this.today = today; this.now = now; this.branchUid = branchUid; this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryCountCreate;

    /// <summary>A count is a transcription, not a stock movement — no derived number.</summary>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Opening is refused while the period is locked, so a count cannot be backdated into a closed
    /// period.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockCount;

    protected override async Task<StockCountOutcome> ExecuteAsync(UserActor actor, NewStockCount request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // The requested products, or those the scope covers; an unknown UID refuses the whole count.
        CountScope scope = request.Scope ?? (request.ProductUids.Count > 0
            ? new CountScope(CountScopeKind.Products, Guid.Empty) : CountScope.Location);
        IReadOnlyList<Guid> requested = scope.Kind == CountScopeKind.Products
            ? request.ProductUids
            : names.InScope(scope, request.LocationUid);
        // Refuses before any product lookup, so an empty scope never reaches the store or the
        // audit log.
        if (requested.Count == 0)
            return StockCountOutcome.Refused(StockCountVerdict.NothingInScope, Guid.Empty, default,
                string.Empty);
        var lines = new List<StockCountLine>(requested.Count);
        foreach (Guid productUid in requested)
        {
            StockedProduct? product = products.Find(productUid);
            // One unknown product UID refuses the whole count; no partial sheet is opened.
            if (product is null)
                return StockCountOutcome.Refused(StockCountVerdict.UnknownProduct, Guid.Empty, default,
                    string.Empty);
            // Services and composites are skipped silently rather than refused, so a scope of only
            // such products falls through to the empty-lines refusal below.
            if (product.Value.Type is ProductType.Service or ProductType.NonStocked)
                continue; // a non-countable kind sits in no count
            // The snapshot is taken per product, so rows of one sheet can carry slightly different
            // times; all rows of one batch-tracked product share it.
            DateTimeOffset snapshotAt = now();
            StockValuation valuation = positions.At(productUid, request.LocationUid, product.Value.BaseUnit);
            // An unspecified position counts as zero in the product's base unit, so zero-stock
            // filtering and the residual arithmetic work on a real quantity.
            Quantity expected = valuation.IsSpecified ? valuation.TotalQuantity : Quantity.Zero(product.Value.BaseUnit);
            // Only location or category scopes drop zero rows by default; an explicit product list
            // keeps every countable product even at zero on-hand.
            if (!request.IncludeZeroStock && scope.Kind != CountScopeKind.Products && expected.IsZero)
                continue; // D70: a full-location count defaults to non-zero rows only
            // COST = the effective AVERAGE, never the latest purchase price —
            // the counted-short line reports real profit the moment it is applied.
            Money? averageCost = valuation.IsSpecified ? valuation.AverageUnitCost : null;
            // With no valuation or no average cost, the product's default purchase cost fills in;
            // the cost may still be null when neither exists.
            Money? unitCost = averageCost ?? product.Value.DefaultPurchaseCostPerBaseUnit; // 0 lots so far
            string productName = names.NameOf(productUid);
            (Guid? CategoryUid, string CategoryName) category = names.CategoryOf(productUid);
            if (product.Value.TracksConsignments)
                AddBatchLines(lines, product.Value, productUid, productName, expected, unitCost, snapshotAt,
                    request.LocationUid, category);
            else
                lines.Add(new StockCountLine(ids.NewId(), productUid, productName,
                    expected, null, unitCost, snapshotAt, null, null, string.Empty, string.Empty,
                    category.CategoryUid, category.CategoryName));
        }
        // A non-empty request can still produce no rows once non-countable kinds and zero-stock
        // rows are skipped, so emptiness is checked again here.
        if (lines.Count == 0)
            return StockCountOutcome.Refused(StockCountVerdict.NothingInScope, Guid.Empty, default,
                string.Empty);
        // The number starts empty; the store assigns it in Open below.
        var sheet = new StockCount(ids.NewId(), string.Empty, (request.Name ?? string.Empty).Trim(), request.LocationUid,
            StockCountStatus.InProgress, request.UncountedToZero, null, lines, today());
        string number = counts.Open(sheet, actor.UserUid);
        // An empty number from the store is treated as a refusal, and no audit entry is written
        // for it.
        if (number.Length == 0)
            return StockCountOutcome.Refused(StockCountVerdict.NoNumberingSeries, Guid.Empty, default,
                string.Empty);
        // Auditing happens only after the store accepted the sheet, so every audit entry names a
        // real sheet number.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.StockCountOpened,
            EntityType = AuditEntityType.StockCount,
            EntityUid = sheet.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"{number} lines={lines.Count}")),
        }, cancellationToken).ConfigureAwait(false);
        return new StockCountOutcome(StockCountVerdict.Applied, sheet.Uid, number, Guid.Empty, string.Empty, lines.Count);
    }

    /// <summary>A batch-tracked product copies EVERY OPEN batch's row at this location (possibly
    /// none) plus one residual row for the unbatched gap (expected minus the batched total), which
    /// is skipped only when that gap is zero and at least one batch row exists. Every row carries
    /// the scope-time unit cost.</summary>
    private void AddBatchLines(List<StockCountLine> lines, StockedProduct product, Guid productUid, string productName,
        Quantity expected, Money? unitCost, DateTimeOffset snapshotAt, Guid locationUid,
        (Guid? CategoryUid, string CategoryName) category)
    {
        IReadOnlyList<BatchStock> inBatches = batches.AtLocation(productUid, locationUid, product.BaseUnit);
        Quantity batched = Quantity.Zero(product.BaseUnit);
        foreach (BatchStock batch in inBatches)
        {
            // The batched total feeds the residual below, so it must include every batch row added
            // here.
            batched += batch.Quantity;
            lines.Add(new StockCountLine(ids.NewId(), productUid, productName,
                batch.Quantity, null, unitCost, snapshotAt, null, batch.BatchUid, batchNames.Find(batch.BatchUid)?.BatchNo ?? string.Empty,
                string.Empty, category.CategoryUid, category.CategoryName));
        }
        // Residual is the unbatched gap: on-hand 10 with batches of 4 and 3 gives a residual of 3;
        // batches of 6 and 7 give -3.
        Quantity residual = expected - batched;
        // The residual row is dropped only when it is zero and batch rows exist; a product with no
        // open batches always gets this row, even at zero, so it still appears on the sheet. A
        // negative residual (batches exceed on-hand) is kept as its own row.
        if (residual.ScaledUnits == 0 && inBatches.Count > 0)
            return;
        lines.Add(new StockCountLine(ids.NewId(), productUid, productName,
            residual, null, unitCost, snapshotAt, null, null, string.Empty, string.Empty,
            category.CategoryUid, category.CategoryName));
    }
}
