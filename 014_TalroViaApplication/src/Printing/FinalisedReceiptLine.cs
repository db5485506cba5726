using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Printing;

/// <summary>
/// One printed line of a finalised document, with every value it prints already decided, so a
/// reprint reads nothing live.
/// </summary>
/// <param name="ProductName">The product's printed name.</param>
/// <param name="ProductNameUrdu">The product's second-script name, null when none is printed.</param>
/// <param name="Quantity">The quantity sold, in the unit it was sold in.</param>
/// <param name="UnitPrice">The price of one unit, on the footing of <paramref name="LineTotal"/> (see <see cref="PriceOf"/>).</param>
/// <param name="LineTotal">The line's amount before discounts and tax, so the lines add up to the Subtotal.</param>
/// <param name="BatchNo">The batch or lot number, empty when none.</param>
/// <param name="Sku">The product's SKU, empty when none.</param>
/// <param name="SerialNo">The unit's serial number or first IMEI, empty when none.</param>
/// <param name="Imei2">The unit's second IMEI, empty when none.</param>
/// <param name="WarrantyMonths">The legacy warranty months the line carries, null when none.</param>
/// <param name="StockBatchUid">The stock batch the line drew from, null when none.</param>
/// <param name="InPack">Whether the line was sold in a pack.</param>
/// <param name="ProductUid">The product sold, null when the line names none.</param>
/// <param name="BatchUid">The batch reference as text, empty when none.</param>
/// <param name="TaxRateScaled">The line's tax rate, scaled, null when none.</param>
/// <param name="PromotionName">The promotion that priced the line, empty when none.</param>
/// <param name="PromotionDiscount">What the promotion took off, null when none.</param>
/// <param name="Facts">The device facts copied at finalisation, null when none.</param>
/// <param name="UnitMrp">The unit's MRP, null when none.</param>
/// <param name="MrpSaving">The saving against the MRP, null when none.</param>
/// <param name="ExtraSavingAmount">The saving beyond the MRP saving, null when none.</param>
/// <param name="OwnDiscount">The line's own discount, null when none.</param>
public sealed record FinalisedReceiptLine(
    string ProductName,
    string? ProductNameUrdu,
    Quantity Quantity,
    Money UnitPrice,
    Money LineTotal,
    string BatchNo,
    string Sku,
    string SerialNo,
    string Imei2,
    int? WarrantyMonths = null,
    Guid? StockBatchUid = null,
    bool InPack = false,
    Guid? ProductUid = null,
    string BatchUid = "",
    long? TaxRateScaled = null,
    string PromotionName = "",
    Money? PromotionDiscount = null,
    UnitFactsCopy? Facts = null,
    Money? UnitMrp = null,
    Money? MrpSaving = null,
    Money? ExtraSavingAmount = null,
    Money? OwnDiscount = null)
{
    /// <summary>
    /// The price one unit prints at: the shelf price where the quantity at it makes the line's amount, otherwise (a price
    /// that includes tax) the amount per unit, so that quantity × price is the amount the line prints.
    /// </summary>
    public static Money PriceOf(Money unitPrice, Quantity quantity, Money lineTotal) =>
        quantity.IsZero || unitPrice.Multiply(quantity.ToDecimal()).RoundLineTotal(RoundingMode.HalfAwayFromZero) == lineTotal
            ? unitPrice
            : lineTotal.Divide(quantity.ToDecimal());
}
