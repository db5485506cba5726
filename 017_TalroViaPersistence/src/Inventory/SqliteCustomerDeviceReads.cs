/*
 * Reads one page of a customer's device movements from SQLite, together with the total number of
 * matching movements. The shared Moved CTE first collects the purchase bills and goods receipts of
 * the supplier bound to the customer. It then unions three kinds of serial-level movement: units
 * received from the supplier (direction 1), units sold to the customer (direction 2) and units the
 * customer returned (direction 3). Filters is appended to both the count and the page statement,
 * so both see the same filtered set. Page binds the shared parameters through one local function,
 * runs the count and then the page inside a single writer.Read, and maps each row to a
 * CustomerDeviceRow.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>The device side of a customer dossier: every device the shop received from the customer (through a purchase bill
/// or goods receipt of the supplier bound to them), every device sold to the customer and every unit they returned, with each
/// document's voided standing.</summary>
[EditionFeature(Feature.Devices)]
public sealed class SqliteCustomerDeviceReads : ICustomerDeviceReads
{
    // The movement types behind the receipt-line source, pinned as literals beside the SQL that binds them.
    private const int PurchaseReceiptSource = 4;
    private const int PurchaseReceiptReason = 5;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    /// <summary>
    /// A day bound of 0 leaves that end of the range open, which is what a null From or To binds.
    /// An empty ?5 turns the text filter off; otherwise it is a case-insensitive substring match on
    /// the product name or on any of the serial's codes, so "ab" matches a code "XAB1".
    /// </summary>
    private const string Filters = """
        FROM moved m
        LEFT JOIN serial u ON u.uid = m.serial_uid
        LEFT JOIN product p ON p.uid = u.product_uid
        WHERE (?3 = 0 OR m.day >= ?3) AND (?4 = 0 OR m.day <= ?4)
          AND (?5 = ''
               OR instr(lower(COALESCE(p.name, '')), lower(?5)) > 0
               OR EXISTS (SELECT 1 FROM serial_code c2 WHERE c2.serial_uid = m.serial_uid AND instr(lower(c2.code), lower(?5)) > 0))
        """;

    public SqliteCustomerDeviceReads(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>
    /// The docs CTE gives a goods receipt the number of its most recent linked purchase bill by
    /// occurred_at_utc, falling back to its own number. It is flagged trade-in when any linked bill
    /// has a trade_in row. Receipt movements keep only ledger lines with a serial and a positive
    /// quantity, and their amount is the absolute cost effect. Sales need ?8 = 1 and returns need
    /// ?9 = 1, both narrowed by ?10 when it is set. Sales replaced by a correction and replaced
    /// returns are excluded, and neither kind is ever flagged trade-in.
    /// </summary>
    private static readonly string Moved = FormattableString.Invariant($"""
        WITH docs AS (
          SELECT b.uid AS doc, b.document_number AS number, b.business_day AS day,
                 EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid) AS voided,
                 EXISTS (SELECT 1 FROM trade_in t WHERE t.bill_uid = b.uid) AS trade_in
          FROM purchase_bill b WHERE b.supplier_uid = ?1
          UNION ALL
          SELECT r.uid,
                 COALESCE((SELECT b2.document_number FROM purchase_bill_receipt k JOIN purchase_bill b2 ON b2.uid = k.bill_uid
                            WHERE k.receipt_uid = r.uid ORDER BY b2.occurred_at_utc DESC LIMIT 1), r.document_number),
                 r.business_day,
                 EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid),
                 EXISTS (SELECT 1 FROM purchase_bill_receipt k JOIN trade_in t ON t.bill_uid = k.bill_uid WHERE k.receipt_uid = r.uid)
          FROM goods_receipt r WHERE r.supplier_uid = ?1),
        moved AS (
          SELECT l.serial_uid AS serial_uid, 1 AS direction, d.day AS day, d.doc AS doc, d.number AS number,
                 abs(l.cost_effect_e4) AS amount, d.voided AS voided, d.trade_in AS trade_in
          FROM docs d CROSS JOIN stock_ledger l INDEXED BY ix_stock_ledger_src ON l.source_type = {PurchaseReceiptSource} AND l.source_uid = d.doc
          WHERE l.reason = {PurchaseReceiptReason} AND l.serial_uid IS NOT NULL AND l.qty_delta_e6 > 0
          UNION ALL
          SELECT sl.serial_uid, 2, s.business_day, s.uid, s.business_number, sl.net_e4,
                 EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid), 0
          FROM sale s JOIN sale_line sl ON sl.sale_uid = s.uid
          WHERE s.customer_uid = ?2 AND sl.serial_uid IS NOT NULL
            AND ?8 = 1 AND (?10 IS NULL OR s.user_uid = ?10)
            AND NOT EXISTS (SELECT 1 FROM sale_correction c WHERE c.replaces_sale_uid = s.uid)
          UNION ALL
          SELECT sl.serial_uid, 3, r.business_day, r.uid, r.business_number, rl.net_e4,
                 {ReturnStanding.IsVoided("r.uid")}, 0
          FROM return_document r JOIN return_line rl ON rl.return_uid = r.uid JOIN sale_line sl ON sl.uid = rl.sale_line_uid
          WHERE r.customer_uid = ?2 AND sl.serial_uid IS NOT NULL
            AND ?9 = 1 AND (?10 IS NULL OR r.user_uid = ?10)
            AND NOT {ReturnStanding.IsReplaced("r.uid")})
        """);

    /// <summary>
    /// Columns 0 to 9 are read by position in Page, so their order is fixed. Rows are sorted newest
    /// day first, then by document number descending, with direction and serial as tie-breakers so
    /// that pages stay stable under LIMIT and OFFSET.
    /// </summary>
    internal static string PageSql { get; } = string.Concat(Moved, """

        SELECT m.serial_uid, m.direction, m.day, m.doc, m.number, m.amount, m.voided, m.trade_in,
               COALESCE((SELECT c.code FROM serial_code c WHERE c.serial_uid = m.serial_uid ORDER BY c.position LIMIT 1), ''),
               COALESCE(p.name, '')

        """, Filters, """

        ORDER BY m.day DESC, m.number DESC, m.direction, m.serial_uid
        LIMIT ?6 OFFSET ?7;
        """);

    /// <summary>
    /// Uses the same CTE and filters as PageSql but without LIMIT, so the total counts every
    /// matching row rather than just one page.
    /// </summary>
    internal static string CountSql { get; } = string.Concat(Moved, """

        SELECT count(*)

        """, Filters, ";");

    public CustomerDevicesPage Page(CustomerDevicesQuery query, bool includeCost, CustomerDeviceSalesScope scope)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(scope);
        // With no bound supplier, ?1 is bound to Guid.Empty.
        var supplier = query.SupplierUid ?? Guid.Empty;
        // Binds only the parameters that both statements use; ?6 and ?7 exist only in PageSql and
        // are bound separately.
        void Bind(sqlite3_stmt statement)
        {
            SecurityRowStamp.BindUid(statement, 1, supplier);
            SecurityRowStamp.BindUid(statement, 2, query.CustomerUid);
            raw.sqlite3_bind_int(statement, 3, query.From?.DayNumber ?? 0);
            raw.sqlite3_bind_int(statement, 4, query.To?.DayNumber ?? 0);
            raw.sqlite3_bind_text(statement, 5, query.Text ?? string.Empty);
            raw.sqlite3_bind_int(statement, 8, scope.Sales ? 1 : 0);
            raw.sqlite3_bind_int(statement, 9, scope.Returns ? 1 : 0);
            // A null ?10 disables the maker filter in both the sale and the return branch.
            if (scope.OnlyMadeBy is { } maker) SecurityRowStamp.BindUid(statement, 10, maker); else raw.sqlite3_bind_null(statement, 10);
        }

        return writer.Read(connection =>
        {
            // count(*) always yields exactly one row, so element 0 is the total.
            var total = CatalogRead.Many(connection, CountSql, Bind, row => raw.sqlite3_column_int(row, 0))[0];
            var rows = CatalogRead.Many(connection, PageSql, statement =>
            {
                Bind(statement);
                // The page size is clamped to the range 1 to 200, so 500 becomes 200 and 0 becomes
                // 1, and a negative offset becomes 0.
                raw.sqlite3_bind_int(statement, 6, Math.Clamp(query.Limit, 1, 200));
                raw.sqlite3_bind_int(statement, 7, Math.Max(0, query.Offset));
            }, statement =>
            {
                var direction = (CustomerDeviceDirection)raw.sqlite3_column_int(statement, 1);
                // Only the amounts of BoughtFromThem rows are hidden without cost permission; every
                // other direction always carries its amount.
                Money? cost = direction == CustomerDeviceDirection.BoughtFromThem && !includeCost
                    ? null : Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), currency);
                // The product name (column 9) is passed before the serial code (column 8) to match
                // the constructor's parameter order.
                return new CustomerDeviceRow(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_text(statement, 9).utf8_to_string() ?? string.Empty,
                    raw.sqlite3_column_text(statement, 8).utf8_to_string() ?? string.Empty,
                    direction,
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 2)),
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
                    raw.sqlite3_column_text(statement, 4).utf8_to_string() ?? string.Empty,
                    cost,
                    raw.sqlite3_column_int(statement, 6) != 0,
                    raw.sqlite3_column_int(statement, 7) != 0);
            });
            // SalesNarrowed is always false here, whatever the maker scope was.
            return new CustomerDevicesPage(rows, total, SalesNarrowed: false);
        });
    }
}
