using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

/// <summary>
/// How a candidate that resolved to a product ended up on this cart's lines.
/// </summary>
public enum CartEntryVerdict
{
    /// <summary>A new line goes on the end of the cart.</summary>
    Appended = 1,

    /// <summary>The product is already on a line and its quantity is added to it; no second line is made.</summary>
    Merged = 2,

    /// <summary>
    /// Everything from here on is a refusal: the product was not added, and any existing line is
    /// left as it was.
    /// </summary>
    Unavailable = 3,
    RefusedFinalised = 4,
    RefusedNoPrice = 5,
    RefusedQuantity = 6,
    RefusedNotCalculable = 7,
    RefusedNegativeStock = 8,
    RefusedNeedsApproval = 9,

    /// <summary>The barcode is a parent's and neither setting lets its own count be sold.</summary>
    RefusedIsParent = 10,

    /// <summary>
    /// This refusal leaves the cart unchanged until an order type is given.
    /// </summary>
    RefusedOrderTypeRequired = 11,

    /// <summary>The product carries a serial number or a batch and may be sold one at a time only.</summary>
    RefusedSerialInCart = 12,

    /// <summary>A parent whose stock lives on a child product cannot be sold, only its children.</summary>
    RefusedFamilyHoldsStock = 13,

    /// <summary>The unit the buyer chose is not one the product offers to sell.</summary>
    RefusedNotOffered = 14,

    /// <summary>
    /// Kept apart from RefusedNoPrice: the price is there but is zero.
    /// </summary>
    RefusedPriceIsZero = 15,

    /// <summary>
    /// The product left the till's branch (discontinued, moved) between the search that offered
    /// it and the moment it was taken.
    /// </summary>
    RefusedProductUnavailable = 16,
}
