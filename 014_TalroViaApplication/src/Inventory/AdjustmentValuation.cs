using TalroVia.Core;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// The valuation of an adjustment, shared so every caller computes the identical figure.
public static class AdjustmentValuation
{
    /// The valuation's own products→positions→`DefaultPurchaseCostPerBaseUnit` fallback chain, or `null` on an unknown product.
    public static Money? UnitCostOf(
        IStockedProductQuery products,
        IStockPositionQuery positions,
        Guid productUid,
        Guid locationUid)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(positions);

        var product = products.Find(productUid);

        if (product is null)
        {
            return null;
        }

        // The position is read in the product's base unit, which keeps the average cost on the
        // same per-base-unit footing as the default purchase cost.
        var position = positions.At(productUid, locationUid, product.Value.BaseUnit);

        // The average cost is used only when the position is specified. A null average or an
        // unspecified position falls back to the default purchase cost.
        return (position.IsSpecified ? position.AverageUnitCost : null)
            ?? product.Value.DefaultPurchaseCostPerBaseUnit;
    }

    /// The adjustment's summation, skipping service and non-stocked products. ABSOLUTE (`Math.Abs` on the whole sum): this is the VALUE of the
    /// document's stock effect, unsigned, whatever that effect's SIGN happens to be.
    public static long ValueScaledUnits(
        IStockedProductQuery products,
        IStockPositionQuery positions,
        NewAdjustment request,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(request);

        long total = 0;

        foreach (var line in request.Lines)
        {
            var product = products.Find(line.ProductUid);

            // Unknown products, services and non-stocked products add nothing. So do products with
            // no cost anywhere in the chain.
            if (product is not null && product.Value.Type is not (ProductType.Service or ProductType.NonStocked))
            {
                var unitCost = UnitCostOf(products, positions, line.ProductUid, request.LocationUid);

                if (unitCost is not null)
                {
                    // Each line's quantity is made positive before multiplying, so positive and
                    // negative lines add up rather than cancel. For example, +2 at 1.50 and −3 at
                    // 1.50 give 3.00 + 4.50 = 7.50. Each product is rounded to currency units
                    // separately.
                    total += Money.FromDecimal(unitCost.Value.ToDecimal() * Math.Abs(line.Delta.ToBase().ToDecimal()), currency).ScaledUnits;
                }
            }
        }

        // This only matters if a unit cost is negative, because every term is otherwise already
        // non-negative.
        return Math.Abs(total);
    }
}
