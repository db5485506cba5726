using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>One row of a write the attendant must be <em>told</em> about, by name and by which bound it broke.</summary>
/// <param name="ProductUid">Which product's price did not go in.</param>
/// <param name="Reason">Which bound it broke.</param>
/// <param name="Minimum">The floor broken, when there is one to report.</param>
/// <param name="Ceiling">The ceiling broken, when there is one to report.</param>
[EditionFeature(Feature.GroupPricing)]
public sealed record GroupPriceRefusal(
    Guid ProductUid,
    GroupPriceRefusalReason Reason,
    Money? Minimum = null,
    Money? Ceiling = null);

/// <summary>
/// Which prices a write put in, and their price before it.
/// </summary>
/// <param name="ProductUid">The product whose price changed.</param>
/// <param name="Before">The price before the write; null when the group had none.</param>
/// <param name="After">The price after it; null when the write cleared one.</param>
[EditionFeature(Feature.GroupPricing)]
public sealed record GroupPriceWritten(Guid ProductUid, Money? Before, Money? After);

/// <summary>
/// The outcome of one handful of group prices: what could not be written, and what
/// was.
/// </summary>
/// <param name="Refusals">The rows that could not be written.</param>
/// <param name="Written">Which prices went in, and their price before each.</param>
[EditionFeature(Feature.GroupPricing)]
public sealed record GroupPriceWriteResult(
    IReadOnlyList<GroupPriceRefusal> Refusals,
    IReadOnlyList<GroupPriceWritten> Written);

/// <summary>
/// All of one group's prices, folded to how many stand and when the last was laid.
/// </summary>
/// <param name="GroupUid">Which group these are the prices of.</param>
/// <param name="SetPrices">How many SET prices the group has.</param>
/// <param name="LastChangedUtc">Their newest stamp; null when there are none.</param>
[EditionFeature(Feature.GroupPricing)]
public readonly record struct GroupPriceTally(Guid GroupUid, int SetPrices, DateTimeOffset? LastChangedUtc);

/// <summary>
/// One product, as the floor check of <see cref="SetGroupPricesOperation"/> reads it:
/// its retail, its floor, and which groups already carry a SET price on it.
/// </summary>
/// <param name="ProductUid">Which product this is the floor of.</param>
/// <param name="Retail">Its retail price.</param>
/// <param name="Minimum">The lowest price any group may pay it.</param>
/// <param name="GroupsWithSetPrice">The groups that already set a price here.</param>
[EditionFeature(Feature.GroupPricing)]
public sealed record GroupPriceFloorProduct(
    Guid ProductUid,
    Money Retail,
    Money Minimum,
    IReadOnlySet<Guid> GroupsWithSetPrice);

/// <summary>
/// The group-pricing operations, together with the resolution of what a
/// customer's group pays for a product.
/// </summary>
[EditionFeature(Feature.GroupPricing)]
public sealed class GroupPricing : IGroupPricing, ICartGroupPrices
{
    private readonly IGroupPriceStore store;
    private readonly RoundingMode mode;

    /// <summary>Builds the group-pricing operations over their store and resolves prices with the given rounding mode.</summary>
    public GroupPricing(
        IGroupPriceStore store,
        RoundingMode mode,
        SetGroupPricesOperation setGroupPrices,
        ClearGroupPriceOperation clearGroupPrice,
        ViewGroupPriceSummariesOperation groupSummaries,
        ViewGroupPricesOperation listGroupPrices)
    {
        // The rounding mode is a value and needs no null check; everything else is required.
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(setGroupPrices);
        ArgumentNullException.ThrowIfNull(clearGroupPrice);
        ArgumentNullException.ThrowIfNull(groupSummaries);
        ArgumentNullException.ThrowIfNull(listGroupPrices);

        this.store = store;
        this.mode = mode;
        SetGroupPrices = setGroupPrices;
        ClearGroupPrice = clearGroupPrice;
        GroupSummaries = groupSummaries;
        ListGroupPrices = listGroupPrices;
    }

    /// <summary>Writes one or more group prices of a group.</summary>
    public GuardedOperation<SetGroupPricesRequest, GroupPriceChangeOutcome> SetGroupPrices { get; }

    /// <summary>Removes one group price.</summary>
    public GuardedOperation<ClearGroupPriceRequest, GroupPriceChangeOutcome> ClearGroupPrice { get; }

    /// <summary>Reads the groups' price summaries.</summary>
    public GuardedOperation<GroupPriceSummaryRequest, IReadOnlyList<GroupPriceSummary>> GroupSummaries { get; }

    /// <summary>Pages the price book of one group.</summary>
    public GuardedOperation<GroupPriceQuery, GroupPricePage> ListGroupPrices { get; }

    /// <summary>What one product costs one group.</summary>
    public GroupPrice PriceFor(Guid groupUid, Guid productUid) =>
        PricesFor(groupUid, [productUid])[productUid];

    /// <summary>Resolves which unit price a group's customer is charged, for each requested product.</summary>
    public IReadOnlyDictionary<Guid, GroupPrice> PricesFor(Guid groupUid, IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);

        // One store read serves the whole batch, so the group's percentage and every product row
        // come from the same sheet.
        var sheet = store.Read(groupUid, productUids);
        // The empty group uid stands for no group, so its sheet's percentage is ignored and every
        // product resolves to retail or its SET price, never a discount.
        var scaled = groupUid == Guid.Empty ? 0L : sheet.GroupScaledPercentage;

        // The dictionary is keyed by product uid, so a uid requested twice is resolved twice and
        // kept once.
        var resolved = new Dictionary<Guid, GroupPrice>(productUids.Count);
        foreach (var productUid in productUids)
        {
            // A product the store did not return still gets an entry, with no price, a default
            // source and no floor flag, so the indexer in PriceFor always finds the key it asked
            // for.
            resolved[productUid] = sheet.Products.TryGetValue(productUid, out var product)
                ? Resolve(product, scaled, mode)
                : new GroupPrice(null, default, false);
        }

        return resolved;
    }

    CartGroupPrice ICartGroupPrices.Find(Guid groupUid, Guid productUid) =>
        ((ICartGroupPrices)this).FindMany(groupUid, [productUid]).TryGetValue(productUid, out var price)
            ? price
            : default;

    IReadOnlyDictionary<Guid, CartGroupPrice> ICartGroupPrices.FindMany(
        Guid groupUid,
        IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);

        // Unlike PricesFor, this passes the raw retail, SET price and floor through unresolved and
        // leaves out products the store did not return; Find turns such a miss into a default
        // CartGroupPrice.
        var products = store.Read(groupUid, productUids).Products;
        return products.ToDictionary(
            static entry => entry.Key,
            static entry => new CartGroupPrice(
                entry.Value.Retail,
                entry.Value.SetPrice,
                entry.Value.Minimum,
                entry.Value.PriceIsTaxInclusive));
    }

    /// <summary>The price a group pays one product: a SET price is absolute, a discount scales the retail.</summary>
    internal static GroupPrice Resolve(GroupPriceProduct product, long scaledPercentage, RoundingMode mode)
    {
        // A SET price wins over any discount, even on a product barred from discounts or in the
        // empty group; it is still checked against the floor so a SET price below it is flagged,
        // not refused.
        if (product.SetPrice is { } set)
        {
            var (price, improper) = GroupUnitPrice.ForSetPrice(set, product.Minimum);
            return new GroupPrice(price, GroupPriceSource.SetForGroup, improper);
        }

        // With no SET price and no retail there is nothing to charge; the source still reads
        // Retail so callers can tell this apart from a product the store did not return.
        if (product.Retail is not { } retail)
            return new GroupPrice(null, GroupPriceSource.Retail, false);

        // A zero percentage means the group has no discount, and a product barred from discounts
        // keeps retail even when the group has one; either way nothing can drop below the floor,
        // so the flag stays false.
        if (scaledPercentage == 0 || product.DiscountProhibited)
            return new GroupPrice(retail, GroupPriceSource.Retail, false);

        // The discounted price comes from retail scaled by the group's percentage under the
        // configured rounding mode; dropsMinimum flags a result under the product's floor, and the
        // price is returned either way.
        var (discounted, dropsMinimum) = GroupUnitPrice.ForPercentage(retail, scaledPercentage, product.Minimum, mode);
        return new GroupPrice(discounted, GroupPriceSource.GroupPercentage, dropsMinimum);
    }
}
