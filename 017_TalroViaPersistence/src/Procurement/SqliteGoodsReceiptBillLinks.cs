namespace TalroVia.Persistence.Procurement;

using TalroVia.Core.Editions;

/// <summary>
/// SQLite implementations of <see cref="IGoodsReceiptBillLinks"/>. A receipt's
/// bill number / uid is read off its live supplier-bill link; a voided bill
/// drops out of the correlated subquery, so the value falls back to NULL.
/// </summary>
[EditionFeature(Feature.PurchaseBill)]
public sealed class SqliteGoodsReceiptBillLinks : IGoodsReceiptBillLinks
{
    /// <summary>
    /// Stateless, so one shared instance serves all callers.
    /// </summary>
    public static SqliteGoodsReceiptBillLinks Instance { get; } = new();

    public string LiveBillNumberSql(string receiptUidColumn)
        => LiveBillColumn("pbr_b.document_number", receiptUidColumn);

    public string LiveBillUidSql(string receiptUidColumn)
        => LiveBillColumn("pbr_b.uid", receiptUidColumn);

    /// <summary>
    /// Produces a parenthesized scalar subquery for embedding in a SELECT list; receiptUidColumn is
    /// spliced in verbatim, so it must be a column reference from the outer query. LIMIT 1 keeps it
    /// scalar when several live bills link one receipt.
    /// </summary>
    private static string LiveBillColumn(string column, string receiptUidColumn) =>
        $@"(SELECT {column}
            FROM purchase_bill_receipt pbr_k
            JOIN purchase_bill pbr_b ON pbr_b.uid = pbr_k.bill_uid
            WHERE pbr_k.receipt_uid = {receiptUidColumn}
              AND NOT EXISTS (SELECT 1 FROM purchase_bill_void pbr_v WHERE pbr_v.bill_uid = pbr_k.bill_uid)
            LIMIT 1)";
}
