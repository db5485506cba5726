namespace TalroVia.Application.Procurement;

/// <summary>The orders screen's reads; each names the actor so the caller decides what the result may leave as.</summary>
public interface IPurchaseOrderReads
{
    /// <summary>One page of orders. Totals cover the whole match, not the page - the same rule the sales screen lives under.</summary>
    PurchaseOrderListPage List(PurchaseOrderQuery query);

    /// <summary>An order read whole, or null when no readable order is named.</summary>
    PurchaseOrderDetail? Find(Guid orderUid);

    /// <summary>Per-line facts for a basket: last cost paid, stock on hand, vat - each the newest document of its kind, none an average.</summary>
    IReadOnlyList<PurchaseLineFacts> LineFacts(Guid supplierUid, Guid locationUid, IReadOnlyList<Guid> productUids);
}
