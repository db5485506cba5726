using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Features.Variants;

/// <summary>
/// Views one product's on-hand the way the Product Stock-Unit Breakdown draws it — its own
/// unit, each location's share split into lots (on a lot-tracked product), serial units and the
/// rest, beside its variants. Returns nothing where the product is unknown, its unit is unknown,
/// or it has no variants.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class ViewParentStockOperation : GuardedOperation<Guid, ParentStockBreakdown?>
{
    private readonly IProductStore products;
    private readonly IUnitStore units;
    private readonly IParentStockSource positions;
    private readonly IBatchStore batches;
    private readonly IBatchPositionQuery batchPositions;
    private readonly ISerialStore serials;
    private readonly IStockNameDirectory names;

    public ViewParentStockOperation(
        IProductStore products,
        IUnitStore units,
        IParentStockSource positions,
        IBatchStore batches,
        IBatchPositionQuery batchPositions,
        ISerialStore serials,
        IStockNameDirectory names,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(batchPositions);
        ArgumentNullException.ThrowIfNull(serials);
        ArgumentNullException.ThrowIfNull(names);
        this.products = products;
        this.units = units;
        this.positions = positions;
        this.batches = batches;
        this.batchPositions = batchPositions;
        this.serials = serials;
        this.names = names;
    }

    // Viewing a parent's on-hand is reading product data — no money, no stock change, no line.
    protected override PermissionKey RequiredPermission => Permissions.ProductEdit;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<ParentStockBreakdown?> ExecuteAsync(
        UserActor actor,
        Guid request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var product = products.Find(request);
        // A missing product skips the unit lookup; both nulls lead to the same empty result.
        var unit = product is null ? null : units.Find(product.UnitCode);
        // An unknown product, one whose unit is unknown, or one without variants draws no
        // breakdown.
        if (product is null || unit is null || !products.HasVariants(product.Uid))
        {
            return Task.FromResult<ParentStockBreakdown?>(null);
        }

        // Every quantity below is built in this base unit, not in the product's own unit.
        var ownUnit = unit.ToUnit(units.Find);
        var baseUnit = ownUnit.BaseUnit;
        var trackedLifecycle = product.SerialTracked;
        var lotTracked = product.TracksConsignments;
        var stockedAt = positions.PositionsOf(product.Uid);
        // All location names are resolved in one call rather than once per location.
        var locationNames = names.Locations([.. stockedAt.Select(each => each.LocationUid)]);
        // Serials are fetched once for the product and filtered per location below; a product
        // without serial tracking gets no unit rows, so nothing is deducted for units.
        IReadOnlyList<Serial> heldUnits = trackedLifecycle
            ? serials.List(new SerialQuery(ProductUid: product.Uid, IncludeSold: false))
            : Array.Empty<Serial>();

        var places = new List<ParentStockPlace>();
        foreach (var position in stockedAt)
        {
            // A location with zero or negative on-hand is left out whole, along with any lots or
            // serial units recorded there.
            if (position.OnHand.ScaledUnits <= 0)
            {
                continue;
            }

            // Lots owe their on-hand to each batch's own position row; a serial unit
            // (a Serial row in a held state, at this location) counts one each beside the
            // remainder.
            var lots = new List<ParentStockLot>();
            long lotSum = 0;
            if (lotTracked)
            {
                foreach (var stock in batchPositions.AtLocation(product.Uid, position.LocationUid, baseUnit))
                {
                    // Only positive lot rows are shown, and only they are subtracted from the
                    // on-hand.
                    if (stock.Quantity.ScaledUnits > 0)
                    {
                        var batch = batches.Find(stock.BatchUid);
                        // A lot whose batch is not found is still listed, with an empty number and
                        // no expiry.
                        lots.Add(new ParentStockLot(stock.BatchUid, batch?.BatchNo ?? string.Empty, batch?.ExpiresOn, stock.Quantity));
                        lotSum += stock.Quantity.ScaledUnits;
                    }
                }
            }

            var unitRows = heldUnits
                .Where(unit => unit.LocationUid == position.LocationUid && SerialStateRules.IsHeld(unit.State))
                .OrderBy(unit => unit.SerialNo, StringComparer.Ordinal)
                .Select(unit => new ParentStockUnit(unit.Uid, unit.SerialNo, unit.State, unit.State == SerialState.InStock))
                .ToList();

            // Plain = on-hand − every lot's on-hand − 1.000000 per serial unit; a serial-less,
            // lot-less product's whole on-hand lands here unsplit.
            long plainScaled = position.OnHand.ScaledUnits - lotSum - unitRows.Count * 1_000_000L;
            places.Add(new ParentStockPlace(
                position.LocationUid,
                locationNames.TryGetValue(position.LocationUid, out var locationName) ? locationName : string.Empty,
                Quantity.FromScaledUnits(plainScaled, baseUnit),
                lots,
                unitRows));
        }

        // Every variant that is not retired, by name, so the breakdown shows which children
        // the parent has.
        var variants = products.VariantsOf(product.Uid, includeArchived: false)
            .OrderBy(each => each.Name, StringComparer.CurrentCulture)
            .Select(each => new ParentStockVariant(each.Uid, each.Name, each.Sku))
            .ToList();

        return Task.FromResult<ParentStockBreakdown?>(new ParentStockBreakdown(
            product.Uid,
            product.Name,
            ownUnit,
            baseUnit,
            lotTracked,
            trackedLifecycle,
            places,
            variants));
    }
}
