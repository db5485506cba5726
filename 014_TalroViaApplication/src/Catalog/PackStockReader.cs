using TalroVia.Application.Inventory;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>One product's unit and its live pack levels, for the breakdown.</summary>
public sealed record PackProductLevels(Unit ProductUnit, IReadOnlyList<PackLevel> Levels);

/// <summary>
/// The pack levels of every product a set of stock rows refers to, read once.
///
/// <para>
/// Empty where no product deals in a pack, and the screens gate on that rather than rendering a heading with nothing under it.
/// </para>
/// </summary>
public sealed class PackStockView
{
    private static readonly IReadOnlyDictionary<Guid, PackProductLevels> NoProducts = new Dictionary<Guid, PackProductLevels>();

    public static PackStockView None { get; } = new(NoProducts, []);

    public PackStockView(IReadOnlyDictionary<Guid, PackProductLevels> products, IReadOnlyList<UnitDefinition> units)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);

        Products = products;
        Units = units;
    }

    /// <summary>Every relevant product's levels, active only.</summary>
    public IReadOnlyDictionary<Guid, PackProductLevels> Products { get; }

    /// <summary>The whole unit list.</summary>
    public IReadOnlyList<UnitDefinition> Units { get; }

    /// <summary>The shape one product's holding is read in, or null where there is nothing to show: no pack units, an empty holding,
    /// or a quantity not in this product's own units.</summary>
    public PackBreakdownResult? BreakdownOf(Guid productUid, Quantity onHand)
    {
        // Products without live packs are not in the view, so they get no breakdown.
        if (!Products.TryGetValue(productUid, out var product))
            return null;

        if (onHand.ScaledUnits <= 0)
            return null;

        // A quantity in a unit outside this product's base family cannot be split into its packs.
        if (!onHand.Unit.SharesBaseWith(product.ProductUnit))
            return null;

        var result = PackBreakdown.Of(onHand, product.Levels, product.ProductUnit);

        // Null rather than an empty breakdown, so screens need test only for null.
        return result.Levels.Count == 0 ? null : result;
    }
}

/// <summary>
/// Loads <see cref="PackStockView"/> in one read.
///
/// <para>
/// That read is <see cref="IPackLevelStore.ForProducts"/>. Archived levels are left out, and so are products without a unit,
/// serial-tracked products, and products of a type that holds no packs.
/// </para>
/// </summary>
public sealed class PackStockReader
{
    private readonly IPackLevelStore packs;
    private readonly IStockedProductQuery products;
    private readonly IUnitStore units;

    public PackStockReader(IPackLevelStore packs, IStockedProductQuery products, IUnitStore units)
    {
        ArgumentNullException.ThrowIfNull(packs);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);

        this.packs = packs;
        this.products = products;
        this.units = units;
    }

    public PackStockView Read(IEnumerable<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);

        // Empty uids and repeats are dropped before the single store read.
        var wanted = productUids.Where(uid => uid != Guid.Empty).Distinct().ToArray();
        if (wanted.Length == 0)
            return PackStockView.None;

        var allLevels = packs.ForProducts(wanted);
        if (allLevels.Count == 0)
            return PackStockView.None;

        // Only products that have pack levels are looked up.
        var products = this.products.FindMany(allLevels.Keys.ToList());

        var levels = new Dictionary<Guid, PackProductLevels>();

        foreach (var (productUid, levelRows) in allLevels)
        {
            if (!products.TryGetValue(productUid, out var stocked))
                continue;

            var productUnit = stocked.ProductUnit;

            // Products with no unit, serial-tracked products and services are skipped and never
            // broken down into packs.
            if (productUnit is null || stocked.SerialTracked || stocked.Type is ProductType.Service)
                continue;

            var activeLevels = levelRows
                .Where(level => !level.IsArchived)
                .OrderByDescending(level => level.Factor)
                .ThenBy(level => level.Uid)
                .ToArray();

            // A product whose pack levels are all archived has no live packs and is left out.
            if (activeLevels.Length == 0)
                continue;

            levels[productUid] = new(productUnit, activeLevels);
        }

        // The unit list is read only when at least one product is kept.
        return levels.Count == 0 ? PackStockView.None : new(levels, units.List());
    }
}
