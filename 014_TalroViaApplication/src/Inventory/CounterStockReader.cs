using TalroVia.Application.Catalog;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Reads the on-hand total — and the replenishment state beside it — for products in
/// a caller's hand.
///
/// It reads through <see cref="IStockPositionQuery"/> rather than by folding journal lines in
/// code. The base unit is handed to it, so that quantities held in differing units are not
/// summed as raw numbers.
///
/// The on-hand figure is summed across every location, because a product with nothing left at
/// the counter may still have stock elsewhere.
///
/// The base unit is resolved from the catalog.
///
/// <paramref name="sellFromLocation"/> is the Point of Sale location, resolved per call rather
/// than captured once.
///
/// Replenishment state is read in the same call, so the figure and its classification come from
/// one read.
/// </summary>
public sealed class CounterStockReader
{
    private readonly IUnitStore units;
    private readonly IStockPositionQuery positions;
    private readonly IReplenishmentStore levels;
    private readonly Func<Guid?> sellFromLocation;

    public CounterStockReader(
        IUnitStore units,
        IStockPositionQuery positions,
        IReplenishmentStore levels,
        Func<Guid?> sellFromLocation)
    {
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(sellFromLocation);

        this.units = units;
        this.positions = positions;
        this.levels = levels;
        this.sellFromLocation = sellFromLocation;
    }

    public IReadOnlyDictionary<Guid, CounterStock> Read(IReadOnlyList<Product> products)
    {
        ArgumentNullException.ThrowIfNull(products);
        // An empty input returns an empty map without touching the unit store or the projections.
        if (products.Count == 0)
        {
            return new Dictionary<Guid, CounterStock>();
        }

        var byCode = new Dictionary<string, UnitDefinition>();
        foreach (var unit in units.List())
        {
            // Later definitions with the same code overwrite earlier ones, so the last listed unit
            // wins.
            byCode[unit.Code] = unit;
        }

        var subjects = new List<ProductBaseUnit>();
        var baseUnitByProduct = new Dictionary<Guid, Unit>();
        foreach (var product in products)
        {
            // Products that do not affect stock are left out of the result entirely, so callers
            // must expect missing keys.
            if (!product.AffectsStock)
            {
                continue;
            }

            // A product whose unit code is not in the catalog, or cannot be resolved, is left out
            // of the result rather than failing the whole read.
            var unit = byCode.TryGetValue(product.UnitCode, out var found)
                ? found.ToUnit(code => byCode.TryGetValue(code, out var inner) ? inner : null)
                : null;
            if (unit is null)
            {
                continue;
            }

            var baseUnit = unit.BaseUnit;
            baseUnitByProduct[product.Uid] = baseUnit;
            subjects.Add(new ProductBaseUnit(product.Uid, baseUnit));
        }

        if (subjects.Count == 0)
        {
            // Returning, rather than falling through, because there is nothing to ask the
            // projections about.
            return new Dictionary<Guid, CounterStock>();
        }

        var positionsByProduct = positions.AcrossLocationsMany(subjects);
        // The minimum is read for the selling location only, while on-hand spans all locations;
        // with no selling location every product gets a null minimum.
        var replenishmentByProduct = sellFromLocation() is { } location
            ? levels.FindMany(subjects, location)
            : new Dictionary<Guid, ReplenishmentLevels>();

        var result = new Dictionary<Guid, CounterStock>();
        foreach (var subject in subjects)
        {
            // Totalled in the product's base unit: balances held at differing positive
            // factors (oil by the packet and by the 3 kg balloon) are all quantities in the base unit.
            Quantity onHand = Quantity.Zero(baseUnitByProduct[subject.ProductUid]);
            if (positionsByProduct.TryGetValue(subject.ProductUid, out var balances))
            {
                foreach (var balance in balances)
                {
                    // Each balance is assumed to be a quantity in the product's base unit, so
                    // adding them is meaningful.
                    onHand += balance.Valuation.TotalQuantity;
                }
            }

            // A product with no replenishment entry at this location is classified with a null
            // minimum.
            Quantity? minimum = replenishmentByProduct.TryGetValue(subject.ProductUid, out var levelSpec)
                ? levelSpec.Minimum
                : null;

            result[subject.ProductUid] = new CounterStock(onHand, Replenishment.Classify(onHand, minimum))
            {
                Minimum = minimum,
            };
        }

        return result;
    }
}

/// <summary>
/// What one counting workspace is confined to — what a stock take may read as well as
/// what it may write.
/// </summary>
public readonly record struct CountScope(
    CountScopeKind Kind,
    Guid SubjectUid = default,
    IReadOnlyList<Guid>? SubjectUids = null)
{
    /// <summary>The location's own whole count, with no particular section attached.</summary>
    public static CountScope Location => new(CountScopeKind.Location);

    public IReadOnlyList<Guid> Subjects
    {
        get
        {
            // A scope may name a family of subjects, so every non-empty subject in the list
            // arrives here once.
            //
            // A scope declared with one <see cref="SubjectUid"/> and no list keeps working as
            // a list of one, and a scope that names none yields an empty list.
            if (SubjectUids is { Count: > 0 } family)
            {
                // Empty identifiers are dropped and duplicates collapsed; if the list held only
                // empty identifiers, this yields an empty list without falling back to SubjectUid.
                return [.. family.Where(uid => uid != Guid.Empty).Distinct()];
            }

            // The list wins whenever it has any entries, so SubjectUid is ignored if both are set.
            return SubjectUid == Guid.Empty ? [] : [SubjectUid];
        }
    }
}

/// <summary>
/// Which categories, brands and suppliers a count is narrowed to.
/// </summary>
public sealed record CountFilter(
    IReadOnlyList<Guid> Categories,
    IReadOnlyList<Guid> Brands,
    IReadOnlyList<Guid> Suppliers)
{
    /// <summary>
    /// A single shared instance; its lists are empty, so IsEmpty is true.
    /// </summary>
    public static CountFilter None { get; } = new([], [], []);

    /// <summary>True when every axis is empty, so nothing is filtered out.</summary>
    public bool IsEmpty => Categories.Count == 0 && Brands.Count == 0 && Suppliers.Count == 0;
}
