/*
 * Defines Delivery, one stock receipt line with its cost and quantity, and reads a supplier's
 * deliveries from un-voided goods receipts and purchase bills joined to the stock ledger.
 * ByProduct then merges the lines of one document and groups them per product, newest first;
 * ProductDeliveries also relies on it.
 */
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>Deliveries: the stock a product has received, for the supplier page's movement.</summary>
/// <param name="ProductUid">The unique identifier used to load the record.</param>
/// <param name="DocumentUid">The unique identifier used to load the record.</param>

internal sealed record Delivery(
	Guid ProductUid,
	Guid DocumentUid,
	long ReceivedAtUtc,
	long CostE4,
	long QuantityE6)
{
	/// <summary>
	/// Quantity is in millionths, so 2_000_000 divides the cost by 2m with ties-to-even rounding; a
	/// quantity of zero or below gives zero instead of dividing.
	/// </summary>
	internal Money UnitCost(Currency currency) => this.QuantityE6 > 0
		? Money.FromScaledUnits(this.CostE4, currency)
			.Divide(this.QuantityE6 / 1_000_000m, RoundingMode.TiesToEven)
		: Money.Zero(currency);
}

internal static class SupplierDeliveries
{
	internal static List<Delivery> Read(
		DatastoreConnection connection,
		Guid supplierUid,
		IReadOnlyList<Guid> productUids)
	{
		List<Delivery> rows = new();
		// A null list yields one null batch, which runs a single query with no product filter. An
		// empty list runs no query and returns an empty list.
		foreach (Guid[]? batch in productUids == null ? new Guid[1][] : productUids.Chunk(400))
		{
			SqlArguments arguments = new();
			string supplier = arguments.Add(supplierUid);
			string delivered = arguments.Add(5L);
			string receipt = arguments.Add(4L);
			string products = batch == null ? string.Empty : " AND l.product_uid IN ("
				+ string.Join(",", batch.Select(arguments.Add)) + ")";
			SqlitePurchaseOrderReads.Read(
				connection,
				FormattableString.Invariant($"""
					SELECT l.product_uid, d.uid, d.received_at_utc, l.cost_effect_e4, l.qty_delta_e6
					FROM (SELECT r.uid, r.received_at_utc FROM goods_receipt r
					       WHERE r.supplier_uid = {supplier}
					         AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)
					      UNION ALL
					      SELECT b.uid, b.received_at_utc FROM purchase_bill b
					       WHERE b.supplier_uid = {supplier}
					         AND NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid)) d
					JOIN stock_ledger l ON l.source_type = {receipt} AND l.source_uid = d.uid
					WHERE l.reason = {delivered}{products};
					"""),
				arguments,
				row => rows.Add(new Delivery(
					ProcurementRead.Uid(row, 0),
					ProcurementRead.Uid(row, 1),
					raw.sqlite3_column_int64(row, 2),
					raw.sqlite3_column_int64(row, 3),
					raw.sqlite3_column_int64(row, 4))));
		}

		return rows;
	}

	/// <summary>
	/// Rows sharing product and document are summed into one delivery that takes the first row's
	/// time; for example, quantities 1_000_000 and 500_000 become 1_500_000. Within each product,
	/// deliveries with equal times are ordered by the document uid's hex string, compared
	/// ordinally.
	/// </summary>
	internal static Dictionary<Guid, List<Delivery>> ByProduct(IEnumerable<Delivery> rows)
		=> rows
			.GroupBy(row => new { row.ProductUid, row.DocumentUid })
			.Select(group => new Delivery(
				group.Key.ProductUid,
				group.Key.DocumentUid,
				group.First().ReceivedAtUtc,
				group.Sum(row => row.CostE4),
				group.Sum(row => row.QuantityE6)))
			.GroupBy(delivery => delivery.ProductUid)
			.ToDictionary(
				group => group.Key,
				group => group.OrderByDescending(delivery => delivery.ReceivedAtUtc)
					.ThenByDescending(delivery => delivery.DocumentUid.ToString("N"), System.StringComparer.Ordinal)
					.ToList());
}
