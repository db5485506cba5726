using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// ONE line the operator retires — the unit shape of a Purchase Return (PUR-RET).
///
/// A return names the OPERATION, never the line's identity: single units by
/// SERIAL, multi-unit by EXACTLY ONE of BATCH or QUANTITY, and an
/// all-or-nothing LINE. The variant is chosen from what the bill line IS —
/// you cannot "return one unit" of cement.
///
/// The VEND's selling price and the MARGIN are never on it: the return's
/// period is the BUY, so value correction is PUR-COST's operation and a
/// return is quantity-and-payable only.
/// </summary>
public readonly record struct PurchaseReturnLine(
    Guid BillLineUid,
    Guid ProductUid,
    Quantity Quantity,
    Money UnitCost,
    Money? LineTotalCredited = null,
    Guid? BatchUid = null,
    IReadOnlyList<Guid>? SerialUids = null)
{
    /// <summary>
    /// The value of what is given back — the money taken off the supplier's
    /// debt. Defaulted to the captured unit cost × the returned quantity;
    /// overridable with a credited value, which is KEPT verbatim so the debit
    /// never recomputes off it.
    /// </summary>
    public Money LineTotal =>
        LineTotalCredited ?? UnitCost.Multiply(Quantity.ToBase().ToDecimal());
}
