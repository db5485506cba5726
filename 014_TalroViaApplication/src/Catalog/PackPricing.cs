using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The pack prices a sale is resolved with: the floor a grouped price is held down to, and the price a group actually
/// charges for a pack.
///
/// <para>
/// A minimum price is a floor for what a group may be charged, not the thing a group is charged. So what the discount runs off
/// is the pack's own price, not the price of the base unit under it, and what it is then held down to is a floor scaled to
/// the pack's own size, or no floor at all where the product carries none.
/// </para>
/// </summary>
public static class PackPricing
{
    /// <summary>
    /// The floor a pack's price meets — the minimum per base unit scaled by how many base units one of the pack is — or
    /// <c>null</c> where there is no floor.
    ///
    /// <para>
    /// Scaled, because the minimum is per BASE unit and a pack can be worth many of them.
    /// </para>
    /// </summary>
    public static Money? MinimumFor(Money? minimumPerUnit, long factor)
    {
        // A factor of zero or less throws rather than giving a floor of zero or a negative floor.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(factor, 0L);

        if (minimumPerUnit is not { } floor)
            return null;

        // Rounded half to even. A floor of 1.25 per unit at factor 3 gives 3.75.
        return floor.Multiply(factor, RoundingMode.ToNearestEven);
    }

    /// <summary>
    /// What a group is charged for one of the pack, and whether that is below the floor, with the base-unit floor scaled up to
    /// the pack's size.
    /// </summary>
    public static (Money Unit, bool BelowMinimum) PriceForGroup(
        Money levelPrice, CustomerGroupDiscount group, Money? minimumPerUnit, long factor, RoundingMode mode = RoundingMode.ToNearestEven)
    {
        // A group that gives no discount pays the pack's own price, never held to a floor.
        if (!group.GivesDiscount)
            return (levelPrice, false);

        // The discount runs off the pack's price and is held to the floor for the whole pack, not
        // to the base-unit minimum.
        return GroupUnitPrice.ForPercentage(levelPrice, group.ScaledPercentage, MinimumFor(minimumPerUnit, factor), mode);
    }
}
