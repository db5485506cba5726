using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// The active group price a product already carries, for pricing one.
/// With a customer attached, their group's configured price is the one that applies.
/// </summary>
public interface ICartGroupPrices
{
    /// <summary>
    /// The price, minimum bound and unit a customer's group gives to a product, or none:
    /// no <c>group_products</c> row, a removed row, a placeholder, or a bound that is absent
    /// or malformed. Never bypass authoritative <c>InheritMrp</c>. Fail closed either way -
    /// a group price that cannot be read as safe is not applied.
    /// Total and never null: it is hosted behind a boundary that must not throw.
    /// </summary>
    CartGroupPrice Find(Guid groupUid, Guid productUid);

    /// <summary>
    /// The cart's entire set of group prices, only for proposing line changes after repricing.
    ///
    /// Total and never null, like <see cref="Find"/>.
    /// </summary>
    IReadOnlyDictionary<Guid, CartGroupPrice> FindMany(
        Guid groupUid,
        IReadOnlyCollection<Guid> productUids);
}
