/*
 * Suggests a purchase cost, preferring the agreed per-base cost over lastCost.
 */
namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Monetary;

public static class PurchaseCostDefault
{
    public static Money? Suggested(AgreedCost? agreed, Money? lastCost) =>
        agreed is null ? lastCost : agreed.PerBaseUnit;
}
