using TalroVia.Domain.Inventory;
using TalroVia.Core.Security;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// The SQL for choosing products by the suppliers that hold them, shared by purchasing for
/// a supplier's product picker and the catalogue's supplier filter.
/// </summary>
internal static class SupplierProductsSql
{
    /// <summary>
    /// A product held by any of a list of suppliers: marked on its file, or bought in before
    /// the file marked it. <paramref name="productUid"/> is the product's column reference in
    /// the containing query (a bound one, or <c>p.uid</c>), and
    /// <paramref name="supplierList"/> is the placeholders naming the suppliers.
    /// </summary>
    internal static string SuppliedBy(string productUid, string supplierList) =>
        $"""
        (EXISTS (SELECT 1 FROM product_supplier ps
                 WHERE ps.product_uid = {productUid} AND ps.is_archived = 0 AND ps.supplier_uid IN ({supplierList}))
         OR {productUid} IN (SELECT l.product_uid
                             FROM stock_ledger l
                             WHERE l.source_type = {(int)StockSourceType.PurchaseReceipt}
                               AND l.reason = {(int)MovementReason.PurchaseReceipt}
                               AND l.source_uid IN (SELECT r.uid FROM goods_receipt r
                                                     WHERE r.supplier_uid IN ({supplierList})
                                                       AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)
                                                    UNION ALL
                                                    SELECT b.uid FROM purchase_bill b
                                                     WHERE b.supplier_uid IN ({supplierList})
                                                       AND NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid))))
        """;
}
