/*
 * Gathers what an inventory adjustment line shows for one product at one location: its name and
 * SKU, tracking kind, base unit, on-hand quantity, an optional unit cost, and the batches or
 * serial units that can be picked. ViewAdjustmentLineOperation runs as a guarded operation that
 * needs the inventory-adjust permission. ExecuteAsync looks up the product and returns null if it
 * is unknown. It then works out flags that decide which further queries run. Batch and serial
 * lists are built only when the matching build switch is on, the product is tracked that way and
 * it moves stock; otherwise they are empty.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Here is the batch's quantity at the requested location, or zero in the base unit when the
/// location holds none of it.
/// </summary>
public sealed record AdjustmentBatchChoice(Guid BatchUid, string BatchNo, DateOnly? ExpiresOn, Quantity Here);

public sealed record AdjustmentSerialChoice(Guid SerialUid, string SerialNo);

/// <summary>
/// UnitCost is null whenever ShowsCost is false or MovesStock is false, so callers can tell a
/// hidden cost from a missing one only through ShowsCost.
/// </summary>
public sealed record AdjustmentLineFacts(
    Guid ProductUid, string Name, string Sku, TrackingKind Tracking, Unit BaseUnit, bool MovesStock,
    Quantity OnHand, Money? UnitCost,
    IReadOnlyList<AdjustmentBatchChoice> Batches,
    IReadOnlyList<AdjustmentSerialChoice> Units,
    bool ShowsCost);

public sealed class ViewAdjustmentLineOperation : GuardedOperation<AdjustmentLineQuery, AdjustmentLineFacts>
{
    private readonly IStockedProductQuery products;
    private readonly IStockNameDirectory names;
    private readonly IStockPositionQuery positions;
    private readonly IBatchStore batches;
    private readonly IBatchPositionQuery batchPositions;
    private readonly ISerialStore serials;
    /// <summary>
    /// These switches are fixed at construction; when one is false, its choice list is empty for
    /// every product, whatever the product's own tracking settings.
    /// </summary>
    private readonly bool batchesInBuild;
    private readonly bool serialsInBuild;

    public ViewAdjustmentLineOperation(
        IStockedProductQuery products,
        IStockNameDirectory names,
        IStockPositionQuery positions,
        IBatchStore batches,
        IBatchPositionQuery batchPositions,
        ISerialStore serials,
        bool batchesInBuild,
        bool serialsInBuild,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(batchPositions);
        ArgumentNullException.ThrowIfNull(serials);
        this.products = products;
        this.names = names;
        this.positions = positions;
        this.batches = batches;
        this.batchPositions = batchPositions;
        this.serials = serials;
        this.batchesInBuild = batchesInBuild;
        this.serialsInBuild = serialsInBuild;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryAdjust;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Batch;

    protected override Task<AdjustmentLineFacts?> ExecuteAsync(UserActor actor, AdjustmentLineQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // An unknown product gives a null result rather than an exception, and no name, position
        // or cost lookup is made.
        if (products.Find(request.ProductUid) is not { } product)
        {
            return Task.FromResult<AdjustmentLineFacts?>(null);
        }

        var seesCost = actor.Permissions.Has(Permissions.ProductViewCost);
        var movesStock = product.Type is not (ProductType.NonStocked or ProductType.Service);
        var serialTracked = product.SerialCaptureMode != SerialCaptureMode.Off;
        var stockTracked = product.BatchTracked || product.ExpiryTracked;
        // Serial capture wins over batch, and batch over expiry. A product that is both serial and
        // batch tracked reports Serial, yet it can still get a batch list, because batch choices
        // depend on stockTracked and not on this value.
        var tracking = serialTracked ? TrackingKind.Serial
            : product.BatchTracked ? TrackingKind.Batch
            : product.ExpiryTracked ? TrackingKind.Expiry
            : TrackingKind.None;

        // A product with no recorded name falls back to an empty name and SKU, so the result is
        // still returned.
        var name = names.Products([request.ProductUid]).TryGetValue(request.ProductUid, out var recorded) ? recorded : new StockProductName(string.Empty, string.Empty);

        var position = positions.At(request.ProductUid, request.LocationUid, product.BaseUnit);
        // An unspecified position counts as zero in the product's base unit, so OnHand always
        // carries a quantity and a unit.
        var onHand = position.IsSpecified ? position.TotalQuantity : Quantity.Zero(product.BaseUnit);
        var unitCost = seesCost && movesStock
            ? AdjustmentValuation.UnitCostOf(products, positions, request.ProductUid, request.LocationUid)
            : null;

        var batchChoices = batchesInBuild && stockTracked && movesStock
            ? Consignments(request, product.BaseUnit)
            : [];
        var unitChoices = serialsInBuild && serialTracked && movesStock
            ? UnitsHere(request)
            : [];

        return Task.FromResult<AdjustmentLineFacts?>(new AdjustmentLineFacts(
            request.ProductUid, name.Name, name.Sku, tracking, product.BaseUnit, movesStock, onHand, unitCost, batchChoices, unitChoices, seesCost));
    }

    private List<AdjustmentBatchChoice> Consignments(AdjustmentLineQuery request, Unit baseUnit)
    {
        // Each batch may appear at most once in the location's positions, because ToDictionary
        // keys on BatchUid.
        var here = batchPositions.AtLocation(request.ProductUid, request.LocationUid, baseUnit)
            .ToDictionary(stock => stock.BatchUid, stock => stock.Quantity);
        var choices = new List<AdjustmentBatchChoice>();
        // Archived batches are requested so a non-active batch that still holds stock here can be
        // offered. A non-active batch with 3 units here is listed with 3, an active batch with
        // none here is listed with zero, and a non-active batch with none here is skipped.
        foreach (var batch in batches.List(new BatchQuery(request.ProductUid, IncludeArchived: true)))
        {
            var holds = here.TryGetValue(batch.Uid, out var onHand);
            if (batch.State != BatchState.Active && !holds)
            {
                continue;
            }
            choices.Add(new AdjustmentBatchChoice(batch.Uid, batch.BatchNo, batch.ExpiresOn, holds ? onHand : Quantity.Zero(baseUnit)));
        }
        return choices;
    }

    /// <summary>
    /// The store is asked for all units, not only in-stock ones; the filter below keeps just units in
    /// stock or to be checked at this location, ordered by serial number with ordinal comparison so the
    /// order does not depend on culture.
    /// </summary>
    private List<AdjustmentSerialChoice> UnitsHere(AdjustmentLineQuery request) =>
        serials.List(new SerialQuery(request.ProductUid, IncludeSold: true))
            .Where(unit => unit.State is (SerialState.InStock or SerialState.ToCheck) && unit.LocationUid == request.LocationUid)
            .OrderBy(unit => unit.SerialNo, StringComparer.Ordinal)
            .Select(unit => new AdjustmentSerialChoice(unit.Uid, unit.SerialNo))
            .ToList();
}
