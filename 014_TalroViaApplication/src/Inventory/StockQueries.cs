/*
 * Read-only inventory queries, each built on GuardedOperation: the constructor passes the audit
 * writer, branch and register to the base, and the four overrides give it the permission key,
 * origination class, locked-state flag and the entity type recorded on refusal. Each ExecuteAsync
 * checks the actor, does its work synchronously against injected query and store interfaces, and
 * wraps the result in Task.FromResult. The stock-on-hand, movement and low-stock reads put their
 * results through a PermittedProjection built from the actor's permissions, and the movement read
 * goes through the shared StockMovementRead helper.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>The money value of the shop's stock on hand.</summary>
public sealed class ViewStockValueOperation : GuardedOperation<bool, Money>
{
    private readonly IStockPositionQuery positions;

    internal ViewStockValueOperation(
        IStockPositionQuery positions,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.positions = positions;
    }

    /// <summary>
    /// Valuation has its own permission key, separate from the InventoryView key that the other
    /// three reads here require.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.InventoryViewValuation;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<Money> ExecuteAsync(
        Security.UserActor actor,
        bool request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The bool request is never read, and the result is the single shop-wide figure from the
        // position query, with no split by location.
        return Task.FromResult(positions.ShopStockValue());
    }
}

/// <summary>One product's stock on hand, per location, the condition against each
/// location's own minimum, and the product's total quantity across every
/// location; a product that does not exist yields an empty view.</summary>
public sealed class ViewStockOnHandOperation : GuardedOperation<Guid, StockPanelView>
{
    private readonly IStockPositionQuery positions;
    private readonly IStockedProductQuery products;
    private readonly IReplenishmentStore levels;

    internal ViewStockOnHandOperation(
        IStockPositionQuery positions,
        IStockedProductQuery products,
        IReplenishmentStore levels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.positions = positions;
        this.products = products;
        this.levels = levels;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<StockPanelView> ExecuteAsync(
        Security.UserActor actor,
        Guid request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An unknown product gives an empty view rather than an exception: no rows, no field
        // names, and a default Quantity as the total rather than a zero in any unit.
        if (products.Find(request) is not StockedProduct product)
        {
            return Task.FromResult(new StockPanelView(request, Array.Empty<PermittedRow>(), default, Array.Empty<string>()));
        }

        // Every row goes through this projection, and its Fields list is returned with the rows so
        // the caller gets the field set that applied.
        PermittedProjection<StockPanelRow> projection = new(InventoryFields.StockPanel, actor.Permissions);

        List<PermittedRow> rows = new();
        // The total starts at zero in the product's base unit, the same unit the positions are
        // requested in, so each addition below stays in one unit.
        Quantity totalQuantity = Quantity.Zero(product.BaseUnit);

        foreach (LocationStock entry in positions.AcrossLocations(request, product.BaseUnit))
        {
            // A location with no replenishment level passes a null minimum to Classify, and each
            // location is judged against its own minimum, never against the product total.
            Quantity? minimum = levels.Find(request, entry.LocationUid, product.BaseUnit)?.Minimum;
            StockCondition condition = Replenishment.Classify(entry.Valuation.TotalQuantity, minimum);

            StockPanelRow row = new(
                entry.LocationUid,
                entry.Valuation.TotalQuantity,
                entry.Valuation.TotalValue,
                entry.Valuation.AverageUnitCost,
                condition);

            rows.Add(projection.Project(row));
            // The total adds the raw valuation quantity whatever the projection keeps of that row.
            totalQuantity += entry.Valuation.TotalQuantity;
        }

        return Task.FromResult(new StockPanelView(request, rows, totalQuantity, projection.Fields));
    }
}

/// <summary>The movement statement between two business days inclusive for one
/// product's own position at one location.
/// Its own argument type: this read takes two positional UIDs and an inclusive
/// date range, so a single-Guid request does not fit.</summary>
public readonly record struct StockMovementRequest2(
    Guid ProductUid,
    Guid LocationUid,
    DateOnly FromBusinessDay,
    DateOnly ToBusinessDay);

/// <summary>The statement's opening and closing quantities and its permitted
/// lines.</summary>
public sealed record StockMovementView(
    Quantity Opening,
    Quantity Closing,
    IReadOnlyList<PermittedRow> Lines,
    IReadOnlyList<string> Fields);


/// <summary>
/// Reads one product's movement statement at one location over an inclusive business-day range; the
/// work is delegated to StockMovementRead.
/// </summary>
public sealed class ViewStockMovementsOperation : GuardedOperation<StockMovementRequest2, StockMovementView>
{
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;

    internal ViewStockMovementsOperation(
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.ledger = ledger;
        this.products = products;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    /// <summary>
    /// Refusals here are recorded against the stock-movement entity type, not the product type used
    /// by the other reads in this file.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockMovement;

    protected override Task<StockMovementView> ExecuteAsync(
        Security.UserActor actor,
        StockMovementRequest2 request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        return Task.FromResult(StockMovementRead.View(ledger, products, actor, request));
    }
}

/// <summary>The shared translation from the domain's movement-statement
/// reconstruction to a caller's permitted projection of it.</summary>
internal static class StockMovementRead
{
    internal static StockMovementView View(
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        Security.UserActor actor,
        StockMovementRequest2 request)
    {
        // An unknown product gives default opening and closing quantities with no lines and no
        // fields.
        if (products.Find(request.ProductUid) is not StockedProduct product)
        {
            return new StockMovementView(default, default, Array.Empty<PermittedRow>(), Array.Empty<string>());
        }

        // The opening valuation is requested for FromBusinessDay, the day the ledger read starts
        // from, in the product's base unit; Build then combines it with the entries into opening,
        // closing and lines.
        StockValuation opening = ledger.OpeningBefore(request.ProductUid, request.LocationUid, request.FromBusinessDay, product.BaseUnit);
        // Only product, location and the two days are set, and the four trailing arguments are
        // left null.
        IReadOnlyList<StockLedgerEntry> entries = ledger.Read(new StockLedgerQuery(
            request.ProductUid,
            request.LocationUid,
            request.FromBusinessDay,
            request.ToBusinessDay,
            null,
            null,
            null,
            null));
        StockMovementReport report = StockMovementReconstruction.Build(request.ProductUid, request.LocationUid, opening, entries);

        PermittedProjection<StockMovementLine> projection = new(InventoryFields.MovementLine, actor.Permissions);
        // Only the quantities of the opening and closing valuations reach the view, and they are
        // not put through the projection, so they appear whatever fields the actor may see.
        Quantity opened = report.Opening.TotalQuantity;
        Quantity closed = report.Closing.TotalQuantity;
        // The collection expression runs the projection once per line and holds the results in a
        // list.
        IReadOnlyList<PermittedRow> lines = [.. report.Lines.Select(projection.Project)];
        return new StockMovementView(opened, closed, lines, projection.Fields);
    }
}

/// <summary>Every stocked product with a replenishment level at a location whose
/// quantity there is below its minimum, as (quantity, minimum, condition) per
/// product; this read uses the same inventory:view gate as the stock-on-hand
/// read.</summary>
public sealed class ViewLowStockOperation : GuardedOperation<
    Guid,
    IReadOnlyList<(Guid ProductUid, Quantity Quantity, Quantity Minimum, StockCondition Condition)>>
{
    /// <summary>Products read per batch from the level and position stores.</summary>
    private const int ReadChunk = 500;

    private readonly IStockPositionQuery positions;
    private readonly IStockedProductQuery products;
    private readonly IReplenishmentStore levels;

    internal ViewLowStockOperation(
        IStockPositionQuery positions,
        IStockedProductQuery products,
        IReplenishmentStore levels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.positions = positions;
        this.products = products;
        this.levels = levels;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<IReadOnlyList<(Guid ProductUid, Quantity Quantity, Quantity Minimum, StockCondition Condition)>> ExecuteAsync(
        Security.UserActor actor,
        Guid request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        List<(Guid ProductUid, Quantity Quantity, Quantity Minimum, StockCondition Condition)> output = new();

        // The request is a location UID here, and the products with a level at that location are
        // the only candidates.
        IReadOnlyList<Guid> levelled = levels.ProductsWithLevelsAt(request);
        IReadOnlyDictionary<Guid, StockedProduct> stocked = products.FindMany(levelled);
        // Products that FindMany did not return are dropped, and each remaining one is paired with
        // its base unit so the batched reads get quantities in that product's own unit.
        List<ProductBaseUnit> product = levelled
            .Where(stocked.ContainsKey)
            .Select(uid => new ProductBaseUnit(uid, stocked[uid].BaseUnit))
            .ToList();

        Dictionary<Guid, ReplenishmentLevels> byProduct = new();
        Dictionary<Guid, IReadOnlyList<LocationStock>> stockedAt = new();

        // Reads go in batches of ReadChunk so no single store call takes every product; for 1,234
        // products the ranges are 500, 500 and 234, the last from Math.Min(500, 1234 - 1000).
        for (int index = 0; index < product.Count; index += ReadChunk)
        {
            List<ProductBaseUnit> chunk = product.GetRange(index, Math.Min(ReadChunk, product.Count - index));

            foreach (KeyValuePair<Guid, ReplenishmentLevels> entry in levels.FindMany(chunk, request))
            {
                (Guid productUid, ReplenishmentLevels found) = entry;
                // Indexer assignment lets a repeated product keep the last answer instead of
                // throwing, as Add would.
                byProduct[productUid] = found;
            }

            // Positions come back per product across every location, and the later loop picks out
            // the one matching the requested location.
            foreach (KeyValuePair<Guid, IReadOnlyList<LocationStock>> entry in positions.AcrossLocationsMany(chunk))
            {
                (Guid productUid, IReadOnlyList<LocationStock> found) = entry;
                stockedAt[productUid] = found;
            }
        }

        // Output follows the order of levelled, not the order of the batched results.
        foreach (Guid productUid in levelled)
        {
            // A product missing from either the stocked lookup or the level lookup is skipped
            // silently.
            if (!stocked.TryGetValue(productUid, out StockedProduct stockedProduct) || !byProduct.TryGetValue(productUid, out ReplenishmentLevels found))
            {
                continue;
            }

            // A product with no position at this location counts as zero in its base unit, so it
            // is still classified against its minimum instead of being left out.
            Quantity quantity = Quantity.FromScaledUnits(0, stockedProduct.BaseUnit);
            if (stockedAt.TryGetValue(productUid, out IReadOnlyList<LocationStock>? atLocation))
            {
                foreach (LocationStock location in atLocation)
                {
                    if (location.LocationUid == request)
                    {
                        quantity = location.Valuation.TotalQuantity;
                        break;
                    }
                }
            }

            // Only InStock is filtered out, so every other condition Classify returns is reported
            // together with the minimum it was judged against.
            StockCondition condition = Replenishment.Classify(quantity, found.Minimum);
            if (condition == StockCondition.InStock)
            {
                continue;
            }

            output.Add((productUid, quantity, found.Minimum, condition));
        }

        // The explicit type argument is needed because a Task of List does not convert to a Task
        // of IReadOnlyList.
        return Task.FromResult<IReadOnlyList<(Guid ProductUid, Quantity Quantity, Quantity Minimum, StockCondition Condition)>>(output);
    }
}
