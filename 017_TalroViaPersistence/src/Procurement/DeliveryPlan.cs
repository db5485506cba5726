using SQLitePCL;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// A delivery's stock plan: one stock-in movement per receipt line, in receipt line
/// order, planned before the receipt has its uid. The receipt that takes the delivery
/// in names itself as the movements' source.
/// </summary>
public sealed record DeliveryPlan(IReadOnlyList<StockMovementRequest> Lines)
{
    /// <summary>The planned movements, each sourced from the receipt that records them.</summary>
    public IReadOnlyList<StockMovementRequest> MovementsFor(Guid receiptUid) =>
        [.. Lines.Select(line => line with { SourceType = StockSourceType.PurchaseReceipt, SourceUid = receiptUid })];

    /// <summary>Each line's lot, in receipt line order; null for a line kept in no lot.</summary>
    internal IReadOnlyList<Guid?> BatchUids { get; init; } = [];

    /// <summary>The lots the delivery opens.</summary>
    internal IReadOnlyList<Batch> Fresh { get; init; } = [];

    /// <summary>The rows that open the delivery's new lots.</summary>
    internal IEnumerable<FinalisationRow> ConsignmentRows(long createdAtSeconds) =>
        Fresh.Select(lot => LotRow(lot, createdAtSeconds));

    private static FinalisationRow LotRow(Batch lot, long createdAtSeconds) =>
        new(
            """
            INSERT INTO batch (
              uid, product_uid, batch_no, manufactured_on, expires_on, received_cost_e4, mrp_e4, supplier_uid,
              receipt_uid, state, created_at_utc)
            VALUES (?1, ?2, ?3, NULL, ?4, ?5, NULL, ?6, ?7, ?8, ?9);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, lot.Uid);
                SecurityRowStamp.BindUid(statement, 2, lot.ProductUid);
                raw.sqlite3_bind_text(statement, 3, lot.BatchNo);
                if (lot.ExpiresOn is { } expires)
                {
                    raw.sqlite3_bind_int(statement, 4, expires.DayNumber);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 4);
                }

                if (lot.ReceivedCost is { } cost)
                {
                    raw.sqlite3_bind_int64(statement, 5, cost.ScaledUnits);
                }
                else
                {
                    raw.sqlite3_bind_null(statement, 5);
                }

                CatalogRead.BindNullableUid(statement, 6, lot.SupplierUid);
                CatalogRead.BindNullableUid(statement, 7, lot.ReceiptUid);
                raw.sqlite3_bind_int(statement, 8, (int)lot.State);
                raw.sqlite3_bind_int64(statement, 9, createdAtSeconds);
            });
}
