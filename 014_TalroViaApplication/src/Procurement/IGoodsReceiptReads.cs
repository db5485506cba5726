namespace TalroVia.Application.Procurement;

/// <summary>
/// The receiving screen's reads. Every list takes the named-VALUE guards its caller proved and the
/// location scope it holds; nothing here reads a page a caller did not ask for.
/// </summary>
public interface IGoodsReceiptReads
{
    /// <summary>One page of the location's receipts, newest first.</summary>
    GoodsReceiptListPage List(GoodsReceiptQuery query);

    /// <summary>One receipt with its lines, or null naming a uid this database holds no receipt with.</summary>
    GoodsReceiptDetail? Find(Guid receiptUid);

    /// <summary>The supplier's assortment, preferred first - the products a delivery from them is made of.</summary>
    IReadOnlyList<SupplierProduct> SupplierProducts(Guid supplierUid);
}
