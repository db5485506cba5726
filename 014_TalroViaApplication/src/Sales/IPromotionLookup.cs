/*
 * Looks up a line promotion by product and business day, and offers a no-op lookup. ResolveForUnit
 * ignores the unit's condition by default and delegates to Resolve.
 */
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public interface IPromotionLookup
{
    LinePromotion? Resolve(Guid productUid, DateOnly businessDay);

    public LinePromotion? ResolveForUnit(
        Guid productUid,
        DateOnly businessDay,
        DeviceCondition? unitCondition) =>
        Resolve(productUid, businessDay);
}

public sealed class NoPromotions : IPromotionLookup
{
    /// <summary>
    /// Only Instance exists. ResolveForUnit falls back to Resolve, so both return null.
    /// </summary>
    private NoPromotions() { }

    public static NoPromotions Instance { get; } = new();

    public LinePromotion? Resolve(Guid productUid, DateOnly businessDay) => null;
}
