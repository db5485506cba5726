/*
 * Loads every delivery of one product from receipts and bills that have no void row, keyed by the
 * supplier named on the document. The SQL joins both document kinds to their stock ledger lines.
 * The rows are then grouped per supplier and passed through SupplierDeliveries.ByProduct, which
 * merges the lines of one document and orders them newest first.
 */
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>Deliveries of one product, by the supplier that delivered them.</summary>

internal static class ProductDeliveries
{
	internal static Dictionary<Guid, List<Delivery>> Read(DatastoreConnection connection, Guid productUid)
	{
		// Each row keeps its document's supplier beside the Delivery, because Delivery itself has
		// no supplier field.
		List<(Guid Supplier, Delivery Row)> rows = new();
		SqlArguments arguments = new();
		string product = arguments.Add(productUid);
		string delivered = arguments.Add(5L);
		string receipt = arguments.Add(4L);
		SqlitePurchaseOrderReads.Read(
			connection,
			FormattableString.Invariant($"""
				SELECT d.supplier_uid, l.product_uid, d.uid, d.received_at_utc, l.cost_effect_e4, l.qty_delta_e6
				FROM (SELECT r.uid, r.supplier_uid, r.received_at_utc FROM goods_receipt r
				       WHERE NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)
				      UNION ALL
				      SELECT b.uid, b.supplier_uid, b.received_at_utc FROM purchase_bill b
				       WHERE NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid)) d
				JOIN stock_ledger l ON l.source_type = {receipt} AND l.source_uid = d.uid
				WHERE l.reason = {delivered} AND l.product_uid = {product};
				"""),
			arguments,
			row => rows.Add((
				ProcurementRead.Uid(row, 0),
				new Delivery(
					ProcurementRead.Uid(row, 1),
					ProcurementRead.Uid(row, 2),
					raw.sqlite3_column_int64(row, 3),
					raw.sqlite3_column_int64(row, 4),
					raw.sqlite3_column_int64(row, 5)))));

		Dictionary<Guid, List<Delivery>> bySupplier = new();
		foreach (IGrouping<Guid, (Guid Supplier, Delivery Row)> group in rows.GroupBy(each => each.Supplier))
		{
			// Every row here is for productUid, so only that key can come back; a supplier is
			// added only when the lookup finds it.
			if (SupplierDeliveries.ByProduct(group.Select(each => each.Row)).TryGetValue(productUid, out List<Delivery>? mine))
			{
				bySupplier[group.Key] = mine;
			}
		}

		return bySupplier;
	}
}
