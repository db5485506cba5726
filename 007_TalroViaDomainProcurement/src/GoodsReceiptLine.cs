using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// One line of a goods receipt.
/// </summary>
public readonly record struct GoodsReceiptLine(
    Guid ProductUid,
    Quantity Quantity,
    Money UnitCost,
    Guid? OrderLineUid = null,
    DateOnly? ExpiresOn = null,
    string? BatchNo = "",
    Money? LineTotalAsWritten = null,
    /// <summary>
    /// The pack the cost is written per — <c>ลัง</c> when the cost is per carton.
    /// </summary>
    string? PackUnitCode = null,
    /// <summary>Base units in one pack.</summary>
    long PackFactor = 1,
    /// <summary>
    /// The quantity exactly as written on the document, when <see cref="Quantity"/>
    /// has been carried to base units and is no longer carrying the pack.
    /// </summary>
    decimal? PackQuantity = null)
{
    /// <summary>
    /// As written, or quantity × unit cost.
    /// </summary>
    public Money LineTotal =>
        LineTotalAsWritten ?? UnitCost.Multiply(Quantity.ToBase().ToDecimal(), RoundingMode.HalfUp);
}
