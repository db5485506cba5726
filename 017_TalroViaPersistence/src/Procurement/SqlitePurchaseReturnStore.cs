/*
 * Works out what of one purchase bill can still go back to its supplier. The bill's products are
 * first fetched through IStockedProductQuery in their own read. On then runs entirely on one
 * connection and reads the header, the lines with earlier returns summed, any serial units for
 * unit-tracked products, and the lots with what remains at the bill's location. An unknown or
 * voided bill reads as null. The return writer reuses ProductsOf and On, and calls On a second
 * time inside its own write to re-check what can be returned.
 */
using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// What of a keyed supplier bill can still go back to the supplier: each bill line with what it received
/// and what returns already took back, the lots it came in under and what they still hold where the bill's
/// goods went, and the units a line brought in that are still in stock there.
/// </summary>
public sealed class SqlitePurchaseReturnStore : IPurchaseReturnStore
{
    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>
    /// Resolves the products a bill names before the bill itself is read.
    /// </summary>
    private readonly IStockedProductQuery products;

    public SqlitePurchaseReturnStore(DatastoreWriter writer, Currency currency, IStockedProductQuery products)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        this.writer = writer;
        this.currency = currency;
        this.products = products;
    }

    /// <inheritdoc />
    public ReturnableBill? ReturnableFor(Guid billUid)
    {
        // These are two separate reads: first the products the bill names, then the bill itself.
        var known = ProductsOf(writer, billUid, products);
        return writer.Read(connection => On(connection, billUid, known, currency));
    }

    /// <summary>
    /// The products a bill's lines name, looked up before the bill is read, so the read itself asks no
    /// other store for anything.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, StockedProduct> ProductsOf(DatastoreWriter writer, Guid billUid, IStockedProductQuery products) =>
        products.FindMany(writer.Read(connection => CatalogRead.Many(connection,
            "SELECT DISTINCT product_uid FROM purchase_bill_line WHERE bill_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, billUid),
            statement => ProcurementRead.Uid(statement, 0))));

    /// <summary>The bill as it can be returned, read on the caller's connection; null when it is unknown or voided.</summary>
    internal static ReturnableBill? On(
        DatastoreConnection connection, Guid billUid, IReadOnlyDictionary<Guid, StockedProduct> products, Currency currency)
    {
        // A bill with any row in purchase_bill_void is treated as if it did not exist. A missing
        // document number becomes an empty string.
        var header = CatalogRead.One(connection,
            """
            SELECT b.uid, b.supplier_uid, b.location_uid, coalesce(b.document_number, '')
            FROM purchase_bill b
            WHERE b.uid = ?1 AND NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid);
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, billUid),
            statement => ((Guid Bill, Guid Supplier, Guid Location, string Number)?)(
                ProcurementRead.Uid(statement, 0), ProcurementRead.Uid(statement, 1), ProcurementRead.Uid(statement, 2),
                ProcurementRead.Text(statement, 3)));
        // Null covers both an unknown bill and a voided one, and no further query runs.
        if (header is not { } bill)
        {
            return null;
        }

        // For each bill line, the returned quantity and credit are the sums over every return line
        // that points at it, or 0 when there are none. A missing product row gives an empty name.
        // Lines come back in line_no order.
        var rows = CatalogRead.Many(connection,
            """
            SELECT l.uid, l.product_uid, coalesce(p.name, ''), coalesce(l.quantity_e6, 0), coalesce(l.line_total_e4, 0),
                   coalesce((SELECT sum(r.quantity_e6) FROM purchase_return_line r WHERE r.bill_line_uid = l.uid), 0),
                   coalesce((SELECT sum(r.line_total_e4) FROM purchase_return_line r WHERE r.bill_line_uid = l.uid), 0),
                   l.unit_code, l.unit_factor, l.unit_quantity_e6, l.batch_uid, coalesce(l.unit_cost_e4, 0)
            FROM purchase_bill_line l
            LEFT JOIN product p ON p.uid = l.product_uid
            WHERE l.bill_uid = ?1
            ORDER BY l.line_no;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, billUid),
            statement => (
                LineUid: ProcurementRead.Uid(statement, 0),
                ProductUid: ProcurementRead.Uid(statement, 1),
                Name: ProcurementRead.Text(statement, 2),
                QuantityE6: raw.sqlite3_column_int64(statement, 3),
                TotalE4: raw.sqlite3_column_int64(statement, 4),
                ReturnedE6: raw.sqlite3_column_int64(statement, 5),
                CreditedE4: raw.sqlite3_column_int64(statement, 6),
                PackCode: PackedLineColumns.Code(statement, 7),
                PackFactor: PackedLineColumns.Factor(statement, 8),
                PackCount: PackedLineColumns.Count(statement, 9),
                BatchUid: ProcurementRead.OptionalUid(statement, 10),
                UnitCostE4: raw.sqlite3_column_int64(statement, 11)));

        var lines = new List<ReturnableLine>(rows.Count);
        foreach (var row in rows)
        {
            // A line whose product is missing from the preloaded map throws instead of returning a
            // bill with that line left out.
            StockedProduct? product = products.TryGetValue(row.ProductUid, out var found) ? found : null;
            var unit = product?.BaseUnit
                ?? throw new InvalidOperationException(FormattableString.Invariant(
                    $"Product {row.ProductUid} on purchase bill {bill.Number} does not exist (X-INT-03)."));
            // What one base unit cost on the bill: its total over its base quantity.
            var unitCost = row.QuantityE6 > 0
                ? Money.FromScaledUnits((long)((Int128)row.TotalE4 * 1_000_000 / row.QuantityE6), currency)
                : Money.FromScaledUnits(row.UnitCostE4, currency);
            // The unit cost used here is the line total over its base quantity, widened to Int128
            // so the multiply cannot overflow. For example, a total of 250000 over a quantity of
            // 5000000 gives 250000 × 1000000 / 5000000 = 50000. A zero quantity falls back to the
            // stored unit cost. A pack factor below 1 reads as 1, and units are listed only for
            // serial-tracked products.
            lines.Add(new ReturnableLine(
                row.LineUid, row.ProductUid, row.Name,
                Quantity.FromScaledUnits(row.QuantityE6, unit),
                Quantity.FromScaledUnits(row.ReturnedE6, unit),
                unitCost,
                Money.FromScaledUnits(row.TotalE4, currency),
                Money.FromScaledUnits(row.CreditedE4, currency),
                row.PackCode,
                row.PackFactor < 1 ? 1 : row.PackFactor,
                row.PackCount,
                PackedLines.IsOwnUnit(row.PackCode) ? null : product.Value.ProductUnit,
                row.BatchUid,
                product.Value.TracksConsignments,
                product.Value.SerialTracked ? UnitsOf(connection, bill.Bill, row.ProductUid, bill.Location) : null));
        }

        // The lots are the distinct batches any line of the bill named. Each one's remaining
        // quantity is its batch_position at the bill's location, or 0 where it has none. They are
        // ordered by expiry, then batch number.
        var lots = CatalogRead.Many(connection,
            """
            SELECT DISTINCT t.uid, t.product_uid, coalesce(t.batch_no, ''), t.expires_on,
                   coalesce((SELECT q.qty_e6 FROM batch_position q WHERE q.batch_uid = t.uid AND q.location_uid = ?2), 0)
            FROM purchase_bill_line l JOIN batch t ON t.uid = l.batch_uid
            WHERE l.bill_uid = ?1
            ORDER BY t.expires_on, t.batch_no;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, billUid);
                SecurityRowStamp.BindUid(statement, 2, bill.Location);
            },
            statement => (
                BatchUid: ProcurementRead.Uid(statement, 0),
                ProductUid: ProcurementRead.Uid(statement, 1),
                Number: ProcurementRead.Text(statement, 2),
                ExpiresOn: raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
                    ? (DateOnly?)null : DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 3)),
                RemainingE6: raw.sqlite3_column_int64(statement, 4)));
        // Lots for products that are not in the map are dropped, and a negative remaining quantity
        // is raised to 0, so a lot never offers less than nothing.
        List<ReturnableLot> held = [.. lots
            .Where(lot => products.ContainsKey(lot.ProductUid))
            .Select(lot => new ReturnableLot(lot.ProductUid, lot.BatchUid, lot.Number, lot.ExpiresOn,
                Quantity.FromScaledUnits(Math.Max(0, lot.RemainingE6), products[lot.ProductUid].BaseUnit)))];
        // The header, lines and lots all come from the one connection the caller passed in.
        return new ReturnableBill(bill.Bill, bill.Supplier, bill.Location, bill.Number, lines, held);
    }

    /// <summary>
    /// The units of a product that came in with the bill, through the bill itself or a receipt it bills;
    /// a unit can go back while it is still in stock where the bill put it.
    /// </summary>
    private static List<ReturnableUnit> UnitsOf(DatastoreConnection connection, Guid billUid, Guid productUid, Guid locationUid) =>
        [.. CatalogRead.Many(connection,
            """
            SELECT DISTINCT s.uid, coalesce(s.serial_no, ''), coalesce(s.state, 0), s.location_uid
            FROM stock_ledger e JOIN serial s ON s.uid = e.serial_uid
            WHERE e.product_uid = ?2 AND e.qty_delta_e6 > 0 AND e.reason = ?3
              AND (e.source_uid = ?1 OR e.source_uid IN (SELECT k.receipt_uid FROM purchase_bill_receipt k WHERE k.bill_uid = ?1))
            ORDER BY s.serial_no;
            """,
            statement =>
            {
                // A unit counts as arriving with the bill when it has a positive PurchaseReceipt
                // ledger entry whose source is either the bill itself or any receipt linked to the
                // bill in purchase_bill_receipt.
                SecurityRowStamp.BindUid(statement, 1, billUid);
                SecurityRowStamp.BindUid(statement, 2, productUid);
                raw.sqlite3_bind_int(statement, 3, (int)MovementReason.PurchaseReceipt);
            },
            statement =>
            {
                // A unit can go back only while it is InStock and currently at the bill's
                // location. A unit that has moved or been sold is listed, but CanReturn is false.
                var state = raw.sqlite3_column_int(statement, 2);
                var at = ProcurementRead.OptionalUid(statement, 3);
                return new ReturnableUnit(ProcurementRead.Uid(statement, 0), ProcurementRead.Text(statement, 1), string.Empty, state,
                    state == (int)SerialState.InStock && at == locationUid);
            })];
}
