using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Values a transfer's lines for the approval threshold.</summary>
/// <remarks>
/// NOT an accounting valuation and NOT read by any report. It exists for one decision - whether a transfer
/// is large enough to need a second hand - and is deliberately conservative about precision: a line it
/// cannot value at all contributes nothing rather than guessing, which can only leave the rule unmet.
/// </remarks>
[EditionFeature(Feature.StockTransfers)]
public static class TransferValuation
{
    /// <summary>The magnitude, in scaled units of <paramref name="currency"/>, of <paramref name="lines"/>.</summary>
    public static long ValueScaledUnits(IStockedProductQuery products, IStockPositionQuery positions, Guid sourceLocationUid, IEnumerable<(Guid ProductUid, Quantity Quantity)> lines, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(lines);

        long total = 0;
        foreach (var (productUid, quantity) in lines)
        {
            // Services and composites carry no stock of their own, and an unknown product cannot
            // be valued, so each contributes zero rather than a guess.
            if (products.Find(productUid) is not { } product || product.Type is ProductType.Service or ProductType.NonStocked)
            {
                continue;
            }

            var position = positions.At(productUid, sourceLocationUid, product.BaseUnit);
            // The source location's average cost is preferred; the product's default purchase cost
            // is used only when no position is specified or it has no cost.
            var cost = position.IsSpecified ? position.AverageUnitCost : null;
            cost ??= product.DefaultPurchaseCostPerBaseUnit;
            if (cost is null)
            {
                continue;
            }

            // Absolute: a transfer is moved out of the source and into the destination, and a threshold is a
            // size, not a direction.
            var moved = Math.Abs(quantity.ToBase().ToDecimal());
            // Each line is rounded to scaled units separately, so the total can differ slightly
            // from rounding the sum: for example, a cost of 0.333 across three single-unit lines
            // gives three rounded 0.33 values, not one rounded 0.999.
            total += Money.FromDecimal(cost.Value.ToDecimal() * moved, currency).ScaledUnits;
        }

        // Every line adds a non-negative amount, so the final Abs changes nothing unless the long
        // total wraps around on overflow.
        return Math.Abs(total);
    }
}
