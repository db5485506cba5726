/*
 * Reads a supplier's non-archived product links for a list of products, each with its newest cost
 * row if there is one. Products are queried in batches and merged into one dictionary keyed by
 * product. A product with no link is absent from the result.
 */
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>The supplier's named agreement per product, and the quote and pack now in force.</summary>
/// <param name="ProductUid">The unique identifier used to load the record.</param>
/// <param name="PackUid">The unique identifier of the quoted pack.</param>

internal sealed record SupplierAgreement(
	Guid ProductUid,
	string Code,
	bool IsPreferred,
	long? CostE4,
	long? QuotedCostE4,
	long? QuotedFactor,
	Guid? PackUid,
	int EffectiveDay);

internal static class SupplierAgreements
{
	internal static Dictionary<Guid, SupplierAgreement> Read(
		DatastoreConnection connection, Guid supplierUid, IReadOnlyList<Guid> productUids)
	{
		Dictionary<Guid, SupplierAgreement> found = new();
		// Batches of 400 keep each statement to at most 401 bound parameters: the supplier plus
		// one per product.
		foreach (Guid[] batch in productUids.Chunk(400))
		{
			SqlArguments arguments = new();
			string supplier = arguments.Add(supplierUid);
			string products = string.Join(",", batch.Select(arguments.Add));
			SqlitePurchaseOrderReads.Read(
				connection,
				FormattableString.Invariant($"""
					SELECT ps.product_uid, ps.supplier_code, ps.is_preferred,
					       c.cost_e4, c.quoted_cost_e4, c.quoted_factor, c.pack_uid, c.effective_day
					FROM product_supplier ps
					LEFT JOIN product_supplier_cost c ON c.uid = (
					    SELECT n.uid FROM product_supplier_cost n
					    WHERE n.product_supplier_uid = ps.uid
					    ORDER BY n.effective_day DESC, n.occurred_at_utc DESC, n.uid DESC
					    LIMIT 1)
					WHERE ps.supplier_uid = {supplier} AND ps.is_archived = 0 AND ps.product_uid IN ({products});
					"""),
				arguments,
				row =>
				{
					Guid product = ProcurementRead.Uid(row, 0);
					// A repeated product overwrites its earlier entry. With no cost row the LEFT
					// JOIN yields NULLs, so the cost fields stay null and EffectiveDay falls back
					// to 0.
					found[product] = new SupplierAgreement(
						product,
						ProcurementRead.Text(row, 1),
						raw.sqlite3_column_int(row, 2) != 0,
						Nullable(row, 3),
						Nullable(row, 4),
						Nullable(row, 5),
						ProcurementRead.OptionalUid(row, 6),
						raw.sqlite3_column_type(row, 7) == raw.SQLITE_NULL
							? 0
							: raw.sqlite3_column_int(row, 7));
				});
		}

		return found;
	}

	/// <summary>
	/// Reads NULL as null rather than the 0 that sqlite3_column_int64 returns for it.
	/// </summary>
	private static long? Nullable(sqlite3_stmt row, int column)
		=> raw.sqlite3_column_type(row, column) == raw.SQLITE_NULL
			? null
			: raw.sqlite3_column_int64(row, column);
}
