namespace TalroVia.Application.Sales;

/// <summary>
/// What an operation aimed at one existing line did to the cart.
/// </summary>
public enum CartOperationOutcome
{
    /// <summary>
    /// Operations that end here leave the line in place with the change applied.
    /// </summary>
    Applied = 1,

    /// <summary>The new quantity was nothing, so the line was emptied and removed instead.</summary>
    LineRemoved = 2,

    /// <summary>
    /// Every refusal below leaves the line exactly as it was.
    /// </summary>
    RefusedQuantityPrecision = 3,
    RefusedNegativeQuantity = 4,
    RefusedNoPrice = 5,
    RefusedNoSuchLine = 6,
    RefusedFinalised = 7,
    RefusedQuantityRange = 8,
    RefusedNotCalculable = 9,
    RefusedNegativeStock = 10,
    RefusedNeedsApproval = 11,
    RefusedPriceNegative = 12,
    /// <summary>
    /// The line discount may not exceed the line's own value; RefusedDiscountExceedsBill is the
    /// same rule for the whole bill.
    /// </summary>
    RefusedDiscountExceedsLine = 13,
    RefusedDiscountProhibited = 14,
    RefusedDiscountExceedsBill = 15,
    RefusedNothingDiscountable = 16,
    RefusedSerialInCart = 17,

    /// <summary>A unit the product does not stock cannot have a quantity and cannot be decimal.</summary>
    RefusedDeviceIsOne = 18,

    /// <summary>
    /// A price at or over the unit's MRP, when the staff branch's rule is to refuse rather than
    /// only warn. Distinct from <see cref="RefusedPriceNegative"/> so a caller can say why.
    /// </summary>
    RefusedAboveMrp = 19,

    /// <summary>
    /// The till is not permitted to change the price of a locked or kit line at all.
    /// </summary>
    RefusedPriceChangeNotAllowed = 20,

    /// <summary>
    /// The requested price is under the product's minimum price for the chosen packing.
    /// </summary>
    RefusedBelowMinimumPrice = 21,

    /// <summary>
    /// The quantity is more than the line's chosen batch holds: a line draws on its one batch, and a batch
    /// never goes below zero, whatever the stock policy.
    /// </summary>
    RefusedBatchShort = 22,
}
