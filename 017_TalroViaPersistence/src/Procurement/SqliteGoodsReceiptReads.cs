/*
 * Reads one branch's goods receipts from the SQLite store, always inside a single `writer.Read`
 * callback per public call. It has three reads: a filtered, paged list with a waiting-for-bill
 * badge, one receipt's detail with its lines and serial unit count, and a per-supplier product
 * summary. Whether a receipt has a bill comes from SQL fragments supplied by `bills`, which are
 * spliced into the queries. Stored scaled integers are turned into `Money` with `currency`. They
 * are turned into `Quantity` with product base units looked up through `products` after the
 * database read returns.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>Goods-receipt reads over a branch's store.</summary>
public sealed class SqliteGoodsReceiptReads : IGoodsReceiptReads
{
    /// <summary>
    /// SQL expression for the supplier's display text: the name when it is not empty, otherwise one
    /// phone number with a primary number sorted first, otherwise an empty string. It relies on the
    /// supplier table being aliased `s` in any query that embeds it.
    /// </summary>
    private const string SupplierDisplay = """
        (CASE WHEN s.name <> '' THEN s.name
              ELSE COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid
                              ORDER BY p.is_primary DESC LIMIT 1), '') END)
        """;

    /// <summary>
    /// Runs every query here through its `Read` callback; the tuple or page built inside is what
    /// each public method works from.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly IStockedProductQuery products;
    private readonly IGoodsReceiptBillLinks bills;
    /// <summary>
    /// Used for every `Money` built here, so all amounts read through this instance share this one
    /// currency.
    /// </summary>
    private readonly Currency currency;
    /// <summary>
    /// Scopes `List`, both its filtered rows and its waiting badge; `Find` and `SupplierProducts`
    /// select by their own uid arguments instead.
    /// </summary>
    private readonly Guid branchUid;

    public SqliteGoodsReceiptReads(DatastoreWriter writer, IStockedProductQuery products,
        IGoodsReceiptBillLinks bills, Currency currency, Guid branchUid)
    {
        // Only the three dependencies are null-checked; `currency` and `branchUid` are stored as
        // given.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(bills);
        this.writer = writer;
        this.products = products;
        this.bills = bills;
        this.currency = currency;
        this.branchUid = branchUid;
    }

    /// <summary>
    /// Builds a parameterised WHERE clause from the query, then runs three reads on one connection:
    /// the unpaged match count, the requested page, and the branch-wide waiting summary.
    /// </summary>
    public GoodsReceiptListPage List(GoodsReceiptQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Whether a bill is on record is computed from the live link, not read from a stored flag.
        string billNumber = bills.LiveBillNumberSql("r.uid");
        // `voided` is true when any void row exists for the receipt. `waiting` needs all three: a
        // bill is expected, the receipt is not voided, and the live bill number expression yields
        // NULL.
        string billUid = bills.LiveBillUidSql("r.uid");
        string voided = "EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)";
        string waiting = $"(r.no_bill_expected = 0 AND NOT {voided} AND ({billNumber}) IS NULL)";

        // `arguments.Add` returns placeholder text for the SQL while keeping the value for
        // binding. The branch condition is always present, so the WHERE clause is never empty.
        SqlArguments arguments = new();
        List<string> conditions = [$"r.branch_uid = {arguments.Add(branchUid)}"];
        if (query.SupplierUid is { } supplier) { conditions.Add($"r.supplier_uid = {arguments.Add(supplier)}"); }
        if (query.OrderUid is { } order) { conditions.Add($"r.order_uid = {arguments.Add(order)}"); }
        if (query.LocationUid is { } location) { conditions.Add($"r.location_uid = {arguments.Add(location)}"); }
        // Days compare as integer day numbers and both ends are inclusive, so `From` and `To` on
        // the same day select just that day.
        if (query.From is { } from) { conditions.Add($"r.business_day >= {arguments.Add(from.DayNumber)}"); }
        if (query.To is { } to) { conditions.Add($"r.business_day <= {arguments.Add(to.DayNumber)}"); }
        if (query.WaitingForBillOnly) { conditions.Add(waiting); }
        // A null or all-whitespace search adds no condition. Otherwise the text must appear
        // anywhere in the document number or the delivery reference, compared after SQLite's
        // `lower()`, which by default folds only ASCII letters.
        string search = (query.Search ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            string needle = arguments.Add(search);
            conditions.Add(
                $"(instr(lower(r.document_number), lower({needle})) > 0 OR instr(lower(r.delivery_reference), lower({needle})) > 0)");
        }
        string where = " WHERE " + string.Join(" AND ", conditions);

        // The page size is forced into 1..500 and a negative offset becomes 0; for example, a
        // limit of 0 gives 1 and 1000 gives 500. Both are plain ints written straight into the
        // SQL.
        int limit = Math.Clamp(query.Limit, 1, 500);
        int offset = Math.Max(0, query.Offset);

        return writer.Read(connection =>
        {
            int total = 0;
            // Uses the same WHERE and arguments as the page but no LIMIT, so `total` counts every
            // match for paging.
            SqlitePurchaseOrderReads.Read(connection, $"SELECT count(*) FROM goods_receipt r{where};", arguments,
                row => total = raw.sqlite3_column_int(row, 0));

            List<GoodsReceiptRow> rows = [];
            // The column order here must match the indexes read below. Ties on receipt time fall
            // back to the business number, newest first. Column 15 is the product name on the
            // lowest-numbered line, or empty when the receipt has no lines; column 10 is the line
            // count.
            SqlitePurchaseOrderReads.Read(connection, $"""
                SELECT r.uid, r.document_number, r.supplier_uid, {SupplierDisplay},
                       r.order_uid, COALESCE(o.document_number, ''), r.location_uid, r.received_at_utc,
                       r.delivery_reference, r.total_e4,
                       (SELECT count(*) FROM goods_receipt_line l WHERE l.receipt_uid = r.uid),
                       {voided}, r.no_bill_expected, ({billNumber}), {waiting},
                       COALESCE((SELECT p.name FROM goods_receipt_line fl
                                 JOIN product p ON p.uid = fl.product_uid
                                 WHERE fl.receipt_uid = r.uid ORDER BY fl.line_no LIMIT 1), ''),
                       {billUid}
                FROM goods_receipt r
                JOIN supplier s ON s.uid = r.supplier_uid
                LEFT JOIN purchase_order o ON o.uid = r.order_uid
                {where}
                ORDER BY r.received_at_utc DESC, r.business_number DESC
                LIMIT {limit} OFFSET {offset};
                """,
                arguments,
                row => rows.Add(new GoodsReceiptRow(
                    ProcurementRead.Uid(row, 0),
                    ProcurementRead.Text(row, 1),
                    ProcurementRead.Uid(row, 2),
                    ProcurementRead.Text(row, 3),
                    ProcurementRead.OptionalUid(row, 4),
                    ProcurementRead.Text(row, 5),
                    ProcurementRead.Uid(row, 6),
                    DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(row, 7)),
                    ProcurementRead.Text(row, 8),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(row, 9), currency),
                    raw.sqlite3_column_int(row, 10),
                    raw.sqlite3_column_int(row, 11) != 0,
                    raw.sqlite3_column_int(row, 12) != 0,
                    ProcurementRead.Text(row, 13),
                    raw.sqlite3_column_int(row, 14) != 0,
                    ProcurementRead.Text(row, 15),
                    ProcurementRead.OptionalUid(row, 16))));

            // What still owes a bill, by value: the queue badge counts every goods receipt that
            // says so — the list may be filtered down, the badge is not.
            int waitingCount = 0;
            Money waitingValue = Money.Zero(currency);
            // Double-dollar interpolation keeps single braces literal, so only `{{waiting}}` is
            // substituted. Only `?1` is bound here, so none of the list filters apply. For two
            // waiting receipts with totals 12500000 and 2500000 in scaled units, the badge is
            // count 2 and value 15000000 scaled units.
            SqlitePurchaseOrderReads.Read(connection, $$"""
                SELECT r.total_e4 FROM goods_receipt r WHERE r.branch_uid = ?1 AND {{waiting}};
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, branchUid),
                row =>
                {
                    waitingCount++;
                    waitingValue += Money.FromScaledUnits(raw.sqlite3_column_int64(row, 0), currency);
                });

            return new GoodsReceiptListPage(rows, total, waitingCount, waitingValue);
        });
    }

    /// <summary>
    /// Reads the header, lines and serial count in one callback. Product lookups and unit
    /// conversion happen after it returns. Returns null when no receipt has this uid.
    /// </summary>
    public GoodsReceiptDetail? Find(Guid receiptUid)
    {
        // Produces the SQL that shows a user's display name for a given table alias; it is used
        // for both the receiving user and the voiding user.
        Func<string, string> user = SqliteStockNameDirectory.UserDisplay;
        string billNumber = bills.LiveBillNumberSql("r.uid");
        string billUid = bills.LiveBillUidSql("r.uid");

        (Header? header, List<RawLine> rawLines, int unitsReceived) = writer.Read(connection =>
        {
            Header? found = null;
            // Voids are LEFT JOINed, so an unvoided receipt has NULL void columns. Column 16 being
            // NULL is what leaves `Voided` null, and the void reason falls back to an empty
            // string.
            SqlitePurchaseOrderReads.Read(connection, $"""
                SELECT r.uid, r.document_number, r.supplier_uid, {SupplierDisplay},
                       r.order_uid, COALESCE(o.document_number, ''), r.location_uid, r.received_at_utc,
                       r.delivery_reference, r.note, r.total_e4, r.no_bill_expected, ({billNumber}),
                       r.user_uid, {user("ru")}, r.occurred_at_utc,
                       v.user_uid, {user("vu")}, v.occurred_at_utc, COALESCE(v.reason, ''),
                       {billUid}
                FROM goods_receipt r
                JOIN supplier s ON s.uid = r.supplier_uid
                LEFT JOIN purchase_order o ON o.uid = r.order_uid
                LEFT JOIN app_user ru ON ru.uid = r.user_uid
                LEFT JOIN goods_receipt_void v ON v.receipt_uid = r.uid
                LEFT JOIN app_user vu ON vu.uid = v.user_uid
                WHERE r.uid = ?1;
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, receiptUid),
                row => found = new Header(
                    ProcurementRead.Uid(row, 0),
                    ProcurementRead.Text(row, 1),
                    ProcurementRead.Uid(row, 2),
                    ProcurementRead.Text(row, 3),
                    ProcurementRead.OptionalUid(row, 4),
                    ProcurementRead.Text(row, 5),
                    ProcurementRead.Uid(row, 6),
                    DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(row, 7)),
                    ProcurementRead.Text(row, 8),
                    ProcurementRead.Text(row, 9),
                    raw.sqlite3_column_int64(row, 10),
                    raw.sqlite3_column_int(row, 11) != 0,
                    ProcurementRead.Text(row, 12),
                    new(ProcurementRead.Uid(row, 13), ProcurementRead.Text(row, 14), DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(row, 15))),
                    ProcurementRead.OptionalUid(row, 16) is { } voidedBy
                        ? new DocumentAct(voidedBy, ProcurementRead.Text(row, 17), DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(row, 18)))
                        : null,
                    ProcurementRead.Text(row, 19),
                    ProcurementRead.OptionalUid(row, 20)));

            List<RawLine> read = [];
            int units = 0;
            // Lines and the serial count are only queried when the header was found; otherwise the
            // empty list and 0 are returned unchanged.
            if (found is not null)
            {
                SqlitePurchaseOrderReads.Read(connection, $"""
                    SELECT l.uid, l.line_no, l.product_uid, COALESCE(p.name, ''), l.order_line_uid, l.quantity_e6,
                           l.unit_cost_e4, l.line_total_e4, l.expires_on, l.batch_no, l.batch_uid,
                           l.unit_code, l.unit_factor, l.unit_quantity_e6
                    FROM goods_receipt_line l
                    LEFT JOIN product p ON p.uid = l.product_uid
                    WHERE l.receipt_uid = ?1
                    ORDER BY l.line_no;
                    """,
                    statement => SecurityRowStamp.BindUid(statement, 1, receiptUid),
                    row => read.Add(new RawLine(
                        ProcurementRead.Uid(row, 0),
                        raw.sqlite3_column_int(row, 1),
                        ProcurementRead.Uid(row, 2),
                        ProcurementRead.Text(row, 3),
                        ProcurementRead.OptionalUid(row, 4),
                        raw.sqlite3_column_int64(row, 5),
                        raw.sqlite3_column_int64(row, 6),
                        raw.sqlite3_column_int64(row, 7),
                        ProcurementRead.OptionalDay(row, 8),
                        ProcurementRead.Text(row, 9),
                        ProcurementRead.OptionalUid(row, 10),
                        PackedLineColumns.Code(row, 11),
                        PackedLineColumns.Factor(row, 12),
                        PackedLineColumns.Count(row, 13))));
                // Counts serials that entered stock from this receipt: ledger rows sourced from it
                // with a serial and a positive delta. Each serial counts once even if it has
                // several such rows.
                SqlitePurchaseOrderReads.Read(connection, """
                    SELECT count(DISTINCT serial_uid) FROM stock_ledger
                    WHERE source_uid = ?1 AND serial_uid IS NOT NULL AND qty_delta_e6 > 0;
                    """,
                    statement => SecurityRowStamp.BindUid(statement, 1, receiptUid),
                    row => units = raw.sqlite3_column_int(row, 0));
            }
            return (found, read, units);
        });

        // Returns before any product lookups, so a missing receipt never reaches `UnitOf`.
        if (header is null) { return null; }

        IReadOnlyList<GoodsReceiptLineView> lines = rawLines.Select(line =>
        {
            // The parent product names the packed unit, or the product's own unit (a kilogram) a
            // line without a pack reads in.
            StockedProduct? parent = products.Find(line.ProductUid);
            // The quantity is scaled in the product's base unit through `UnitOf`, which throws
            // `InvalidOperationException` if the line's product is no longer found. Cost and total
            // become `Money` in `currency`.
            return new GoodsReceiptLineView(
                line.LineUid,
                line.LineNo,
                line.ProductUid,
                line.ProductName,
                line.OrderLineUid,
                Quantity.FromScaledUnits(line.QuantityE6, UnitOf(line.ProductUid)),
                Money.FromScaledUnits(line.UnitCostE4, currency),
                Money.FromScaledUnits(line.LineTotalE4, currency),
                line.ExpiresOn,
                line.BatchNo,
                line.BatchUid,
                PackedLineColumns.Written(line.UnitCode, line.UnitFactor, line.UnitCount, parent));
        }).ToList();

        // Converts the header's raw scaled total to `Money` only here. Lines keep their `line_no`
        // order from the query.
        return new GoodsReceiptDetail(
            header.Uid,
            header.Number,
            header.Supplier,
            header.SupplierName,
            header.Order,
            header.OrderNumber,
            header.Location,
            header.ReceivedAt,
            header.DeliveryReference,
            header.Note,
            Money.FromScaledUnits(header.TotalE4, currency),
            header.NoBillExpected,
            header.BillNumber,
            lines,
            header.Received,
            header.Voided,
            header.VoidReason,
            header.BillUid,
            unitsReceived);
    }

    /// <summary>
    /// Header row held until the callback ends; the total stays a raw scaled integer, and `Voided`
    /// is null for an unvoided receipt.
    /// </summary>
    private sealed record Header(
        Guid Uid,
        string Number,
        Guid Supplier,
        string SupplierName,
        Guid? Order,
        string OrderNumber,
        Guid Location,
        DateTimeOffset ReceivedAt,
        string DeliveryReference,
        string Note,
        long TotalE4,
        bool NoBillExpected,
        string BillNumber,
        DocumentAct Received,
        DocumentAct? Voided,
        string VoidReason,
        Guid? BillUid);

    /// <summary>
    /// Line row kept as raw columns because units need `products`, which is only consulted after
    /// the database read.
    /// </summary>
    private sealed record RawLine(
        Guid LineUid,
        int LineNo,
        Guid ProductUid,
        string ProductName,
        Guid? OrderLineUid,
        long QuantityE6,
        long UnitCostE4,
        long LineTotalE4,
        DateOnly? ExpiresOn,
        string BatchNo,
        Guid? BatchUid,
        string UnitCode,
        long UnitFactor,
        decimal? UnitCount);

    /// <summary>
    /// Combines the supplier's past deliveries, active (unarchived) product listings and
    /// agreements. It emits one row per product that has a delivery or an agreement. Listed-only
    /// products feed the name and stock lookups but get no row of their own. Rows are sorted by
    /// recency, then name.
    /// </summary>
    public IReadOnlyList<SupplierProduct> SupplierProducts(Guid supplierUid)
    {
        var facts = writer.Read(connection =>
        {
            var delivered = SupplierDeliveries.Read(connection, supplierUid, null);
            var listed = new List<Guid>();
            var arguments = new SqlArguments();
            string supplier = arguments.Add(supplierUid);
            SqlitePurchaseOrderReads.Read(connection,
                $"SELECT product_uid FROM product_supplier WHERE supplier_uid = {supplier} AND is_archived = 0;",
                arguments,
                row => listed.Add(ProcurementRead.Uid(row, 0)));

            // The distinct union of delivered and listed products is the set for which names,
            // stock and agreements are fetched.
            var context = delivered.Select(row => row.ProductUid).Concat(listed).Distinct().ToArray();
            var productNames = new Dictionary<Guid, string>();
            var stockNow = new Dictionary<Guid, long>();
            // Runs the lookups in chunks of at most 400 uids, with fresh arguments per chunk so
            // placeholders restart. For example, 900 products run as chunks of 400, 400 and 100.
            foreach (Guid[] chunk in context.Chunk(400))
            {
                var sql = new SqlArguments(); string placeholders = string.Join(",", chunk.Select(sql.Add));
                SqlitePurchaseOrderReads.Read(connection, $"SELECT uid, name FROM product WHERE uid IN ({placeholders});", sql,
                    row => productNames[ProcurementRead.Uid(row, 0)] = ProcurementRead.Text(row, 1));
                // Stock is summed over all position rows per product. A product with no rows is
                // absent here and reads as 0 below.
                SqlitePurchaseOrderReads.Read(connection,
                    $"SELECT product_uid, SUM(total_qty_e6) FROM stock_position WHERE product_uid IN ({placeholders}) GROUP BY product_uid;",
                    sql,
                    row => stockNow[ProcurementRead.Uid(row, 0)] = raw.sqlite3_column_int64(row, 1));
            }
            return (delivered, productNames, stockNow, SupplierAgreements.Read(connection, supplierUid, context));
        });
        var (deliveries, names, stock, agreements) = facts;
        var byProduct = SupplierDeliveries.ByProduct(deliveries);
        List<SupplierProduct> view = [];
        foreach (Guid uid in byProduct.Keys.Concat(agreements.Keys).Distinct())
        {
            byProduct.TryGetValue(uid, out var rows); agreements.TryGetValue(uid, out var agreement);
            // The first delivery row supplies the last cost and time, and the second, when
            // present, the previous cost. Products known only from an agreement get nulls for all
            // three.
            Delivery? last = rows is { Count: > 0 } ? rows[0] : null;
            // The agreed cost is built only when the agreement carries `CostE4`; "preferred"
            // defaults to false without an agreement. The final flag records whether any agreement
            // exists.
            view.Add(new(uid, names.GetValueOrDefault(uid, string.Empty),
                last?.UnitCost(currency), rows is { Count: > 1 } ? rows[1].UnitCost(currency) : null,
                last is null ? null : DateTimeOffset.FromUnixTimeSeconds(last.ReceivedAtUtc),
                Quantity.FromScaledUnits(stock.GetValueOrDefault(uid), UnitOf(uid)),
                agreement?.Code ?? string.Empty, agreement?.CostE4 is { } cost ? ToAgreed(agreement, cost) : null,
                agreement?.IsPreferred ?? false, agreement is not null));
        }
        // Products with a last-bought time come first, newest first. Products never bought follow,
        // and within equal times rows order by name, case-insensitively.
        return [.. view.OrderByDescending(row => row.LastBoughtAtUtc.HasValue)
            .ThenByDescending(row => row.LastBoughtAtUtc).ThenBy(row => row.ProductName, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// A quoted cost is attached only when both the quoted amount and its factor are present. The
    /// effective date is rebuilt from the stored day number.
    /// </summary>
    private AgreedCost ToAgreed(SupplierAgreement agreement, long costE4) =>
        new(Money.FromScaledUnits(costE4, currency),
            agreement is { QuotedCostE4: { } quotedCost, QuotedFactor: { } quotedFactor }
                ? new QuotedCost(Money.FromScaledUnits(quotedCost, currency), quotedFactor, agreement.PackUid) : null,
            DateOnly.FromDayNumber(agreement.EffectiveDay));

    /// <summary>
    /// Resolves a product's base unit, throwing with the product uid in the message when `products`
    /// cannot find it. Both `Find` and `SupplierProducts` rely on this.
    /// </summary>
    private Unit UnitOf(Guid productUid) =>
        products.Find(productUid)?.BaseUnit
        ?? throw new InvalidOperationException(
            FormattableString.Invariant($"Product {productUid} on a goods receipt does not exist (X-INT-03)."));
}
