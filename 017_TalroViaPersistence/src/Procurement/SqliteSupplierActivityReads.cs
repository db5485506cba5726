/*
 * Finds, for each supplier asked about, when stock last came in from it and up to three product
 * names it supplied most recently. For each batch of suppliers, one query takes non-voided goods
 * receipts and purchase bills, matches them to their stock-in ledger rows, and returns the latest
 * receipt time per supplier and product. Grouping and ordering into one summary per supplier
 * happen in memory afterwards. Suppliers with no such stock movement are left out of the result.
 */
using TalroVia.Domain.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Core.Security;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

using static SQLitePCL.raw;

namespace TalroVia.Persistence.Procurement;

/// <summary>SQLite supplier receipt history: the ledgers and receipts stay the source.</summary>
public sealed class SqliteSupplierActivityReads(
    DatastoreWriter writer) : ISupplierActivityReads
{
    private const int ProductsShown = 3;

    private readonly DatastoreWriter writer = 
        writer ?? throw new ArgumentNullException(nameof(writer));

    public IReadOnlyDictionary<Guid, SupplierActivity> 
        ForSuppliers(IReadOnlyList<Guid> supplierUids)
    {
        ArgumentNullException.ThrowIfNull(
            supplierUids, 
            nameof(supplierUids));
        // An empty list returns at once without touching the datastore.
        if (supplierUids.Count == 0)
        {
            return new Dictionary<Guid, SupplierActivity>();
        }

        var rows = writer.Read(connection =>
        {
            var found = new 
                List<(Guid Supplier, string Product, long At)>();

            // Duplicates are dropped before batching so a supplier's rows come back once; each
            // batch of up to 200 binds its ids twice, once per IN list, plus two scalars, so a
            // batch uses up to 402 parameters.
            foreach (var batch in supplierUids
                .Distinct().Chunk(200))
            {
                var args = new SqlArguments();
                var stockIn = args.Add(
                    (long)MovementReason.PurchaseReceipt);
                var source = args.Add((long)StockSourceType.PurchaseReceipt);
                var uids = string.Join(",", 
                    batch.Select(args.Add));
                var receipts = string.Join(",",
                    batch.Select(args.Add));

                SqlitePurchaseOrderReads.Read(
                    connection, 
                    $"""
                     SELECT d.supplier_uid, p.name, max(d.received_at_utc)
                     FROM (SELECT r.uid, r.supplier_uid, r.received_at_utc FROM goods_receipt r
                            WHERE r.supplier_uid IN ({uids})
                              AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)
                           UNION ALL
                           SELECT b.uid, b.supplier_uid, b.received_at_utc FROM purchase_bill b
                            WHERE b.supplier_uid IN ({receipts})
                              AND NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid)) d
                     JOIN stock_ledger l ON l.source_type = {source} AND l.source_uid = d.uid AND l.reason = {stockIn}
                     JOIN product p ON p.uid = l.product_uid
                     GROUP BY d.supplier_uid, l.product_uid;
                     """, 
                    args, 
                    row => found.Add((
                        ProcurementRead.Uid(row, 0),
                        ProcurementRead.Text(row, 1),
                        sqlite3_column_int64(row, 2))));
            }

            return found;
        });

        return rows.GroupBy(row => row.Supplier)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    var ordered = group
                        .OrderByDescending(row => row.At)
                        .ThenBy(
                            row => row.Product, 
                            StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    
                    // A group is never empty, so the first row exists; its time is read as Unix
                    // seconds.
                    DateTimeOffset? lastReceipt = 
                        DateTimeOffset.FromUnixTimeSeconds(
                            ordered[0].At);
                    
                    // Example: products A at 100, B and C at 300 and D at 50 order as B, C, A, D,
                    // giving a last receipt at 300 and the names B, C, A; blank names are skipped
                    // before the three are taken.
                    IReadOnlyList<string> products = 
                    [
                        .. ordered
                            .Select(row => row.Product)
                            .Where(name => name.Length > 0)
                            .Take(ProductsShown),
                    ];
                    
                    return new SupplierActivity(
                        lastReceipt, 
                        products);
                });
    }
}
