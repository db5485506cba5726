using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Lists every product below its minimum and what to order, at one location.
///
/// <para>
/// <strong>Earns a page of the operator's day.</strong> "What is running short, and what should I
/// order": one row per product tracked at the location (every tracked product when the list is
/// asked to show all), with stock on hand, gap, suggestion, what is already on order, and the
/// preferred supplier.
/// </para>
/// </summary>
[EditionFeature(Feature.StockReporting)]
public sealed class ViewReorderListOperation (
    IStockListSource source,
    IStockNameDirectory names,
    IProductSupplierStore preferred,
    IOpenOrderQuantities onOrder,
    Func<Guid> sellFromLocation,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    ISearchCatalogueHost? catalogue = null) :
    GuardedOperation<ReorderListRequest, ReorderListPage>(audit, branchUid, registerUid)
{
    private readonly IStockListSource source = source ?? throw new ArgumentNullException(nameof(source));
    private readonly IStockNameDirectory names = names ?? throw new ArgumentNullException(nameof(names));
    private readonly IProductSupplierStore preferred = preferred ?? throw new ArgumentNullException(nameof(preferred));
    private readonly IOpenOrderQuantities onOrder = onOrder ?? throw new ArgumentNullException(nameof(onOrder));
    private readonly Func<Guid> sellFromLocation =
        sellFromLocation ?? throw new ArgumentNullException(nameof(sellFromLocation));

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;

    protected override OriginationClass Originates => OriginationClass.None;

    // A closed day's stock does not move; the page agrees.
    protected override bool BlockedWhileLocked => true;

    // A read with no single entity to point at.
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Product;

    protected override Task<ReorderListPage> ExecuteAsync(
        UserActor actor, ReorderListRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Which level list this is. The selector names a location of any kind; the
        // default is the branch's sell-from counter, because the operator speaks of the floor.
        var location = request.LocationUid ?? sellFromLocation();

        // Reads every product, position and level for the branch once, then narrows to the chosen
        // location in memory; archived products drop out here, so their levels are skipped below.
        var big = source.Read(new StockListScope(branchUid, true, null, null));
        var tracked = big.Products.Where(product => !product.IsArchived)
            .ToDictionary(product => product.ProductUid);
        // A product with no position at the location is absent from this map and counts as zero
        // stock further down.
        var stockOn = big.Positions.Where(position => position.LocationUid == location)
            .ToDictionary(position => position.ProductUid, position => position.QuantityScaled);
        var levels = big.Levels.Where(level => level.LocationUid == location).ToList();

        var onOrderScaled = onOrder.OnOrderAt(location);
        // Preferred suppliers are looked up only for products with a level at this location; the
        // supplier names are then fetched once for the distinct suppliers rather than per row.
        var suppliers = preferred.PreferredFor(levels.Select(level => level.ProductUid));
        var supplierNames = names.Suppliers([.. suppliers.Values.Distinct()]);

        // One shared ranking over the one catalogue behind every box; absent while it is disposed.
        var search = request.Search.Trim();
        // Null when there is no search text or no catalogue; the text filter below then falls back
        // to plain name and SKU substring matching.
        var nameRanks = StockListComputation.NameRanks(search, catalogue?.Current);

        var rows = new List<ReorderListRow>();

        foreach (var level in levels)
        {
            // A level whose product is archived or unknown is not listed, yet it still counts
            // towards HasTrackedProducts.
            if (!tracked.TryGetValue(level.ProductUid, out var product))
            {
                continue;
            }

            var unit = product.BaseUnit;
            // Every quantity on the row is read in the product's own base unit, so stock, minimum
            // and suggestion compare like with like.
            var stock = Quantity.FromScaledUnits(
                stockOn.GetValueOrDefault(level.ProductUid), unit);
            var minimum = Quantity.FromScaledUnits(level.MinimumScaled, unit);
            var reorderPoint = Quantity.FromScaledUnits(level.ReorderPointScaled, unit);
            var reorderQuantity = Quantity.FromScaledUnits(level.ReorderQuantityScaled, unit);
            var orderedNotDelivered = Quantity.FromScaledUnits(
                onOrderScaled.GetValueOrDefault(level.ProductUid), unit);

            // The condition compares stock against the minimum only; the reorder point feeds the
            // suggestion, not the filter.
            var condition = Replenishment.Classify(stock, minimum);

            // An undeclared filter value throws rather than silently showing everything or
            // nothing.
            var include = request.Filter switch
            {
                ReorderListFilter.NeedsReorder => condition is not StockCondition.InStock,
                ReorderListFilter.Out => condition is StockCondition.OutOfStock,
                ReorderListFilter.All => true,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(request), request.Filter, "Not a declared reorder-list filter."),
            };
            if (!include)
            {
                continue;
            }

            Guid? supplier = suppliers.TryGetValue(level.ProductUid, out var found) ? found : null;
            // A supplier filter also drops products with no preferred supplier, since null never
            // equals the wanted id.
            if (request.SupplierUid is { } wanted && supplier != wanted)
            {
                continue;
            }

            // Typing "milk" must reach "Semi Skimmed Milk" wherever it lives in the name, the way
            // AIOM's `smrep.nam LIKE '%txtProduct.Text%'` did, not only one that starts with it.
            // The name still takes part, so a name hit and a SKU hit sort as one.
            if (search.Length > 0
                && (nameRanks is null || !nameRanks.ContainsKey(product.ProductUid))
                && !product.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !product.Sku.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            rows.Add(new ReorderListRow(
                product.ProductUid,
                product.Name,
                product.Sku,
                stock,
                minimum,
                reorderPoint,
                reorderQuantity,
                ReorderSuggestion.For(stock, reorderPoint, reorderQuantity, orderedNotDelivered),
                supplier,
                supplier is { } supplierUid
                    && supplierNames.TryGetValue(supplierUid, out var supplierName)
                    ? supplierName!
                    : string.Empty,
                condition,
                orderedNotDelivered));
        }

        // Ordinal, case-insensitive ordering keeps the list stable regardless of the machine's
        // culture.
        rows.Sort((left, right) =>
            StringComparer.OrdinalIgnoreCase.Compare(left.Name, right.Name));

        return Task.FromResult(new ReorderListPage(
            location,
            rows,
            // Whether any level is tracked at the location at all: "nothing below minimum" is not the
            // same as "nothing set up", and the screen says the right one.
            AnyLevelsConfigured: levels.Count > 0,
            Low: rows.Count(row => row.Condition is StockCondition.LowStock),
            Out: rows.Count(row => row.Condition is StockCondition.OutOfStock)));
    }
}
