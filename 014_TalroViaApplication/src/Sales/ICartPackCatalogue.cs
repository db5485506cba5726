namespace TalroVia.Application.Sales;

using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

/// <summary>
/// The packaging ladders of the products the cart adds lines for, resolved for many products at once.
/// </summary>
public interface ICartPackCatalogue
{
    /// <summary>
    /// Every product of the request, keyed by product uid. A uid with nothing to read (missing, or the
    /// empty uid) is simply absent rather than an error.
    /// </summary>
    IReadOnlyDictionary<Guid, CartPackProduct> FindMany(IReadOnlyCollection<Guid> productUids);
}

/// <summary>
/// What one product brings: its base unit, its price, whether that figure carries tax, and its
/// packaging ladder. <see cref="BasePrice"/> may be null.
/// </summary>
public sealed record CartPackProduct(
    Guid ProductUid,
    Unit OwnUnit,
    Money? BasePrice,
    bool PriceIsTaxInclusive,
    IReadOnlyList<PackLevel> Levels);

/// <summary>
/// The catalogue answer taken from the stores: each product's retail price, its unit, and its
/// packaging ladder.
/// </summary>
public sealed class StoreCartPackCatalogue(
    TalroVia.Application.Catalog.IProductStore products,
    TalroVia.Application.Catalog.IUnitStore units,
    TalroVia.Application.Catalog.IPackLevelStore packLevels) : ICartPackCatalogue
{
    private readonly TalroVia.Application.Catalog.IProductStore products =
        products ?? throw new ArgumentNullException(nameof(products));
    private readonly TalroVia.Application.Catalog.IUnitStore units =
        units ?? throw new ArgumentNullException(nameof(units));
    private readonly TalroVia.Application.Catalog.IPackLevelStore packLevels =
        packLevels ?? throw new ArgumentNullException(nameof(packLevels));

    public IReadOnlyDictionary<Guid, CartPackProduct> FindMany(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        var result = new Dictionary<Guid, CartPackProduct>();

        // Duplicate uids are read once, so each product costs one lookup per call.
        foreach (var productUid in productUids.Distinct())
        {
            // The empty uid is skipped without a lookup and stays absent from the result.
            if (productUid == Guid.Empty)
                continue;
            var product = products.Find(productUid);
            if (product is null)
                continue;
            // A product whose unit code has no definition is left out rather than failing the
            // whole batch.
            var unitDefinition = units.Find(product.UnitCode);
            if (unitDefinition is null)
                continue;
            Unit unit;
            try
            {
                // The unit is resolved through the same store, so a definition that refers to
                // other unit codes can be followed.
                unit = unitDefinition.ToUnit(code => units.Find(code));
            }
            catch (InvalidOperationException)
            {
                // A unit that cannot be built leaves only this product absent; other products
                // still resolve.
                continue;
            }
            // The indexer assignment cannot collide, since the uids are already distinct.
            result[productUid] = new CartPackProduct(
                productUid,
                unit,
                product.RetailPrice,
                product.PriceIsTaxInclusive,
                packLevels.ForProduct(productUid, true));
        }
        return result;
    }
}
