using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What a receipt line would do to a product's average cost, and the stock it would change, computed
/// by the same valuation functions the post uses rather than repeating the sum.
/// </summary>
public readonly record struct AverageCostPreview(
    Money? Before, Money? After, Quantity HeldBefore, Quantity HeldAfter);

/// <summary>
/// The receipt's cost preview: what a line would do to a product's average cost before it is posted.
/// </summary>
public static class ReceiptCostPreview
{
    /// <summary>
    /// What a line would do to the position. We take the total as written when there is one, which
    /// is what the post does; with no total we receive at the unit cost.
    /// </summary>
    public static AverageCostPreview Of(
        StockValuation position, Quantity quantity, Money unitCost, Money? lineTotalAsWritten = null)
    {
        // A written total wins over quantity times unit cost, so rounding in the unit cost cannot
        // move the preview away from what posting records. For example, 3 units written as 10.00
        // stay 10.00 rather than 3 × 3.33 = 9.99.
        var change = lineTotalAsWritten is { } total
            ? position.ReceiveAtTotalCost(quantity, total)
            : position.Receive(quantity, unitCost);
        // Before and HeldBefore come from the untouched position; only change.Result carries the
        // line's effect.
        return new AverageCostPreview(
            Before: position.AverageUnitCost, After: change.Result.AverageUnitCost,
            HeldBefore: position.TotalQuantity, HeldAfter: change.Result.TotalQuantity);
    }
}
