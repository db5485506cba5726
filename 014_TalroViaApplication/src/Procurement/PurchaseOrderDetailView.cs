using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One line of a purchase order, in operator language. There is no
/// discount, no tax, no batch or expiry here — those belong to sales and the inventory domain,
/// and stock costing is not this domain's job — so the view simply omits them. <see cref="StillToCome"/>
/// is the ordered quantity less the received quantity, never negative.
/// 
/// <para>
/// <see cref="Ordered"/>/<see cref="Received"/>/<see cref="StillToCome"/> are <see cref="Quantity"/>s
/// in the product's own unit, not bare decimals — a 1.5 kg order line has to read 1.5 kg, not 1.5,
/// and a decimal would carry no unit at all. <see cref="Pack"/> is how the operator TYPES the line's
/// quantity: the 10 kg and 2 boxes in "2 boxes of 10 kg"
/// — which multiply to the 20 kg actually ordered, already normalised — never a log of how the quantity
/// was entered, and <c>null</c> where the operator typed plainly.
/// </para>
/// </summary>
public sealed record PurchaseOrderLineView(
    Guid LineUid,
    int LineNo,
    Guid ProductUid,
    string ProductName,
    Quantity Ordered,
    Quantity Received,
    Quantity StillToCome,
    Money? UnitCost,
    Money? LineTotal,
    WrittenPack? Pack = null)
{
    /// <summary>
    /// <c>true</c> when the supplier has priced this product; otherwise the shop does not yet know
    /// what that line costs, so both <see cref="UnitCost"/> and <see cref="LineTotal"/> are absent.
    /// This is <b>state</b>; the cost a received product is carried at is a
    /// separate, later business action (inventory × costing), not this domain's.
    /// </summary>
    public bool IsPriced => UnitCost is not null;
}

/// <summary>
/// A stock receipt recorded against a purchase order: which receipt brought the goods in, the
/// commercial document number (when this receipt carried one), the instant it happened, its financial
/// total, and whether it has since been undone.
/// <para>
/// A void keeps the receipt row and its
/// reference to the adjustment that reversed exactly its stock, so <see cref="IsVoided"/> is true
/// once the receipt has been voided, and false otherwise.
/// </para>
/// </summary>
public sealed record PurchaseOrderReceipt(
    Guid ReceiptUid,
    string? DocumentNumber,
    System.DateTimeOffset ReceivedAtUtc,
    Money Total,
    bool IsVoided);
