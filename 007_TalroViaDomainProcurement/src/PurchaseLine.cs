/*
 * A purchase line whose total and net unit cost are worked out in base units, using a written line
 * total in place of the computed one when it is given.
 */
namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

public readonly record struct PurchaseLine(
    Guid ProductUid,
    Quantity Quantity,
    Money UnitCost,
    Money Discount,
    DateOnly? ExpiresOn = null,
    string BatchNo = "",
    Money? LineTotalAsWritten = null,
    string? PackUnitCode = null,
    long PackFactor = 1,
    decimal? PackQuantity = null)
{
    public Money LineTotal =>
        (LineTotalAsWritten ?? UnitCost.Multiply(Quantity.ToBase().ToDecimal())) - Discount;

    public Money NetUnitCost
    {
        get
        {
            decimal baseQty = Quantity.ToBase().ToDecimal();
            // A zero base quantity returns the raw unit cost, so the total is never divided by
            // zero.
            return baseQty == 0
                ? UnitCost
                : LineTotal.Divide(baseQty);
        }
    }
}
