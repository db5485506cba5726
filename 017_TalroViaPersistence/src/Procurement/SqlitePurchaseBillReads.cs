/*
 * Answers read queries over purchase bills in the SQLite datastore: a filtered, paged bill list
 * with payables totals, one bill's full detail, per-bill item summaries, and the bills still owed
 * grouped by supplier. The queries are built from shared SQL fragments for a bill's applied amount
 * (direct payment, plus allocations net of reversals, plus purchase returns), the supplier display
 * name and the void test, so list rows, status, balances and totals use the same arithmetic. All
 * database work runs inside writer.Read callbacks through SqlitePurchaseOrderReads.Read, which
 * binds parameters and steps rows. Rows are mapped by column position, so a SELECT's column order
 * and the readers Balance and ReadRow must change together. Money columns are scaled integers
 * converted with the configured currency.
 */
using SQLitePCL;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Reads the list of purchase bills and the bills the shop still owes across the
/// SQLite datastore. Read-only.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed class SqlitePurchaseBillReads : IPurchaseBillReads
{
    /// <summary>
    /// StatusSql uses this so that a bill turns overdue only once at least a full day has passed
    /// its due time.
    /// </summary>
    private const long SecondsPerDay = 86_400;
    /// <summary>
    /// The stock_ledger source_type value ItemsSql matches when it counts serials placed by a bill
    /// or by its linked receipts.
    /// </summary>
    private const int PurchaseReceiptSource = 4;
    /// <summary>
    /// Number of columns in RowColumns (positions 0 to 15). Find reads its extra columns from this
    /// index on, so adding a column to RowColumns shifts them.
    /// </summary>
    private const int RowWidth = 16;

    /// <summary>Payments allocated to a bill, net of their reversals.</summary>
    private const string AllocatedSql =
        """
        COALESCE((
          SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)
          FROM supplier_payment_allocation a
          JOIN supplier_payment p ON p.uid = a.payment_uid
          WHERE a.bill_uid = b.uid
        ), 0)
        """;

    /// <summary>What purchase returns deducted from a bill.</summary>
    private const string ReturnedSql =
        "COALESCE((SELECT sum(r.total_e4) FROM purchase_return r WHERE r.bill_uid = b.uid), 0)";

    /// <summary>The supplier's name, or its primary phone number when it has none.</summary>
    private const string SupplierNameSql =
        """
        (CASE WHEN s.name <> '' THEN s.name
              ELSE COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid
                              ORDER BY p.is_primary DESC LIMIT 1), '') END)
        """;

    /// <summary>A bill that has not been voided.</summary>
    private const string LiveSql =
        "NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = b.uid)";

    /// <summary>
    /// What has been applied to a bill: payments allocated to it, net of reversals,
    /// plus what purchase returns deducted from the amount payable.
    /// </summary>
    private static readonly string Paid =
        $"(b.amount_paid_e4 + ({AllocatedSql} + {ReturnedSql}))";

    /// <summary>
    /// Positions 0–7 are the layout Balance reads, and ReadRow reads 8–15. Column 5 is the applied
    /// amount, which includes returns, and column 14 repeats the returns alone so that ReadRow can
    /// take them back out. Column 15 is the sale number from a trade-in, or '' when there is none.
    /// </summary>
    private static readonly string RowColumns =
        $"""
        b.uid, b.supplier_uid, b.document_number, b.supplier_bill_number, b.total_e4, {Paid},
        b.business_day, b.due_at_utc,
        {SupplierNameSql},
        EXISTS (SELECT 1 FROM purchase_bill_void v0 WHERE v0.bill_uid = b.uid),
        b.bill_day, b.received_at_utc, b.stock_moved_by,
        (SELECT count(*) FROM purchase_bill_receipt k WHERE k.bill_uid = b.uid),
        {ReturnedSql},
        COALESCE((SELECT s2.business_number FROM trade_in t2 JOIN sale s2 ON s2.uid = t2.sale_uid WHERE t2.bill_uid = b.uid LIMIT 1), '')
        """;

    private readonly DatastoreWriter writer;
    private readonly IStockedProductQuery products;
    private readonly IGoodsReceiptBillLinks links;
    private readonly Currency currency;
    /// <summary>
    /// Scopes only the count of receipts still waiting for a bill in List. Currency converts every
    /// scaled money column read here.
    /// </summary>
    private readonly Guid branchUid;

    public SqlitePurchaseBillReads(DatastoreWriter writer, IStockedProductQuery products, IGoodsReceiptBillLinks links, Currency currency, Guid branchUid)
    {
        // Only the reference arguments are checked. Currency and branchUid are stored as given.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(links);

        this.writer = writer;
        this.products = products;
        this.links = links;
        this.currency = currency;
        this.branchUid = branchUid;
    }

    /// <summary>
    /// Emits one numbered placeholder per id. For example, count 3 gives "?1,?2,?3", which ItemsOf
    /// binds in the same order. The last column adds two separate DISTINCT counts of serials with a
    /// positive ledger delta: those whose source is the bill itself, and those whose source is a
    /// receipt linked to it.
    /// </summary>
    internal static string ItemsSql(int count) =>
        $"""
        SELECT b.uid,
               COALESCE((SELECT p.name FROM purchase_bill_line l JOIN product p ON p.uid = l.product_uid
                          WHERE l.bill_uid = b.uid ORDER BY l.line_no LIMIT 1), ''),
               (SELECT count(*) FROM purchase_bill_line l WHERE l.bill_uid = b.uid),
               (SELECT count(DISTINCT sl.serial_uid) FROM stock_ledger sl
                 WHERE sl.source_type = {PurchaseReceiptSource} AND sl.source_uid = b.uid
                   AND sl.serial_uid IS NOT NULL AND sl.qty_delta_e6 > 0)
               + (SELECT count(DISTINCT sl.serial_uid) FROM purchase_bill_receipt k
                    JOIN stock_ledger sl ON sl.source_type = {PurchaseReceiptSource} AND sl.source_uid = k.receipt_uid
                   WHERE k.bill_uid = b.uid AND sl.serial_uid IS NOT NULL AND sl.qty_delta_e6 > 0)
        FROM purchase_bill b
        WHERE b.uid IN ({string.Join(',', Enumerable.Range(1, count).Select(index => $"?{index}"))});
        """;

    /// <summary>
    /// The first line's product, the line count, and the devices the bill booked,
    /// for many bills in one round trip. A bill counts its own lines, the stock it
    /// placed when it moved stock itself, and the receipts it inherited.
    /// </summary>
    public IReadOnlyDictionary<Guid, PurchaseBillItems> ItemsOf(IReadOnlyList<Guid> billUids)
    {
        // A null list throws here. An empty list returns early below.
        ArgumentNullException.ThrowIfNull(billUids);

        // Removing duplicates keeps one placeholder per bill, and the statement never carries more
        // than 500 ids. Ids after the 500th distinct one get no entry in the result.
        var uids = billUids.Distinct().Take(500).ToArray();
        // No ids means no statement to run, so an empty dictionary returns without opening a read.
        if (uids.Length == 0)
        {
            return new Dictionary<Guid, PurchaseBillItems>();
        }

        var sql = ItemsSql(uids.Length);

        return writer.Read(connection =>
        {
            var items = new Dictionary<Guid, PurchaseBillItems>();
            // A uid with no purchase_bill row yields no result row, so the dictionary can lack
            // keys that the caller passed in.
            SqlitePurchaseOrderReads.Read(connection, sql, statement =>
            {
                for (var index = 0; index < uids.Length; index++)
                {
                    // Placeholders are one-based, so array index 0 binds ?1.
                    SecurityRowStamp.BindUid(statement, index + 1, uids[index]);
                }
            }, row => items[ProcurementRead.Uid(row, 0)] = new PurchaseBillItems(
                ProcurementRead.Text(row, 1), raw.sqlite3_column_int(row, 2), raw.sqlite3_column_int(row, 3)));
            return (IReadOnlyDictionary<Guid, PurchaseBillItems>)items;
        });
    }

    #region Listing and detail

    /// <inheritdoc />
    public PurchaseBillListPage List(PurchaseBillQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Unix seconds, so that the status expression can subtract due_at_utc from it directly.
        var asOf = query.AsOfUtc.ToUnixTimeSeconds();
        var arguments = new SqlArguments();
        // The as-of placeholder is registered first so that the status expression can be built. It
        // appears in the SQL only when a status filter is present.
        var status = StatusSql(arguments.Add(asOf));
        // The constant seed keeps the WHERE clause valid when no filter is set.
        var clauses = new List<string> { "1 = 1" };
        if (query.SupplierUid is { } supplierUid)
        {
            clauses.Add($"b.supplier_uid = {arguments.Add(supplierUid)}");
        }
        if (query.From is { } from)
        {
            clauses.Add($"b.business_day >= {arguments.Add(from.DayNumber)}");
        }
        if (query.To is { } to)
        {
            clauses.Add($"b.business_day <= {arguments.Add(to.DayNumber)}");
        }
        if (query.MinimumTotal is { } minimum)
        {
            clauses.Add($"b.total_e4 >= {arguments.Add(minimum.ScaledUnits)}");
        }
        if (query.MaximumTotal is { } maximum)
        {
            clauses.Add($"b.total_e4 <= {arguments.Add(maximum.ScaledUnits)}");
        }
        if (query.Statuses is { Count: > 0 } statuses)
        {
            // The filter compares the computed status expression, not a stored column, so Paid,
            // Overdue and the other states are judged against asOf for each query.
            clauses.Add($"{status} IN ({string.Join(",", statuses.Distinct().Select(each => arguments.Add((int)each)))})");
        }

        // A null search becomes empty, and surrounding spaces are dropped so that a blank box adds
        // no clause.
        var search = (query.Search ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            var needle = arguments.Add(search);
            // One placeholder is reused three times. lower plus instr gives a case-insensitive
            // substring match on the document number, the supplier's bill number or the supplier's
            // stored name (the phone fallback is not searched).
            clauses.Add($"(instr(lower(b.document_number), lower({needle})) > 0 OR instr(lower(b.supplier_bill_number), lower({needle})) > 0 OR instr(lower(s.name), lower({needle})) > 0)");
        }

        var where = " WHERE " + string.Join(" AND ", clauses);
        // Limit 0 becomes 1 and 1000 becomes 500. A negative offset becomes 0.
        var limit = Math.Clamp(query.Limit, 1, 500);
        var offset = Math.Max(0, query.Offset);
        // Rows sort by occurrence time with uid as the tie-breaker in the same direction, so bills
        // sharing a timestamp keep a fixed order across pages.
        var direction = query.OldestFirst ? "ASC" : "DESC";

        return writer.Read(connection =>
        {
            var total = 0;
            // The count uses the same WHERE and arguments but no LIMIT, so it reports every match
            // rather than the page size.
            SqlitePurchaseOrderReads.Read(connection, $"SELECT count(*) FROM purchase_bill b JOIN supplier s ON s.uid = b.supplier_uid{where};", arguments, row => total = raw.sqlite3_column_int(row, 0));

            var rows = new List<PurchaseBillRow>();
            SqlitePurchaseOrderReads.Read(
                connection,
                $$"""
                SELECT {{RowColumns}}
                FROM purchase_bill b
                JOIN supplier s ON s.uid = b.supplier_uid
                {{where}}
                ORDER BY b.occurred_at_utc {{direction}}, b.uid {{direction}}
                LIMIT {{limit}} OFFSET {{offset}};
                """,
                arguments,
                row => rows.Add(ReadRow(row, query.AsOfUtc)));

            // RowsOnly skips the open-bill summary and the waiting count, returning an empty
            // payables summary and zero.
            if (query.RowsOnly)
            {
                return new PurchaseBillListPage(rows, total, PayablesDue.Of([], query.AsOfUtc, currency), 0);
            }

            // The payables summary ignores the list's date, amount, status and search filters.
            // Only the supplier filter narrows it.
            var open = OpenBills(connection, query.SupplierUid);

            // Receipts in this branch that expect a bill, are not voided and have no live bill yet.
            var waiting = 0;
            // The link service supplies an SQL expression for a receipt's live bill number. NULL
            // there means no live bill claims the receipt.
            var linkCondition = links.LiveBillNumberSql("r.uid");
            SqlitePurchaseOrderReads.Read(
                connection,
                $"""
                SELECT count(*) FROM goods_receipt r
                WHERE r.branch_uid = ?1 AND r.no_bill_expected = 0
                  AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)
                  AND ({linkCondition}) IS NULL
                  AND (?2 = 0 OR r.supplier_uid = ?3);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, branchUid);
                    // ?2 = 0 switches the supplier test off. Guid.Empty only fills ?3 when no
                    // supplier is given.
                    raw.sqlite3_bind_int(statement, 2, query.SupplierUid is null ? 0 : 1);
                    SecurityRowStamp.BindUid(statement, 3, query.SupplierUid ?? Guid.Empty);
                },
                row => waiting = raw.sqlite3_column_int(row, 0));

            return new PurchaseBillListPage(rows, total, PayablesDue.Of(open, query.AsOfUtc, currency), waiting);
        });
    }

    /// <inheritdoc />
    public PurchaseBillDetail? Find(Guid billUid, DateTimeOffset asOfUtc)
    {
        // Produces the SQL expression for a user's display name from an app_user alias, used below
        // for "eu" and "vu".
        Func<string, string> user = SqliteStockNameDirectory.UserDisplay;

        var found = writer.Read(connection =>
        {
            PurchaseBillRow? row = null;
            (Guid DocumentUid, string DocumentNumber, DocumentAct Voiding, DocumentAct? Reversal, string Reason)? extra = null;
            // The LEFT JOINs keep a bill that has no void row or no known user. The void columns
            // then read as NULL.
            SqlitePurchaseOrderReads.Read(
                connection,
                $"""
                SELECT {RowColumns},
                       b.location_uid, b.note, b.user_uid, {user("eu")}, b.occurred_at_utc,
                       v.user_uid, {user("vu")}, v.occurred_at_utc, COALESCE(v.reason, '')
                FROM purchase_bill b
                JOIN supplier s ON s.uid = b.supplier_uid
                LEFT JOIN app_user eu ON eu.uid = b.user_uid
                LEFT JOIN purchase_bill_void v ON v.bill_uid = b.uid
                LEFT JOIN app_user vu ON vu.uid = v.user_uid
                WHERE b.uid = ?1;
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, billUid),
                found =>
                {
                    // The first RowWidth columns map exactly as in List.
                    row = ReadRow(found, asOfUtc);
                    // Built from columns 18–20: the bill's own user uid, that user's display name
                    // and the bill's occurrence time.
                    var voiding = new DocumentAct(
                        ProcurementRead.Uid(found, 18),
                        ProcurementRead.Text(found, 19),
                        DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(found, 20)));
                    // Columns 21–23 come from the void row. A NULL user uid there, which happens
                    // when no void was joined, leaves this null.
                    var reversal = ProcurementRead.OptionalUid(found, 21) is { } reverser
                        ? new DocumentAct(reverser, ProcurementRead.Text(found, 22), DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(found, 23)))
                        : null;
                    // Columns 16 and 17, the bill's location uid and note, go into the fields
                    // named DocumentUid and DocumentNumber. Column 24 is the void reason, or ''
                    // when there is none.
                    extra = (
                        ProcurementRead.Uid(found, RowWidth),
                        ProcurementRead.Text(found, RowWidth + 1),
                        voiding,
                        reversal,
                        ProcurementRead.Text(found, 24));
                });

            var receipts = new List<PurchaseBillReceipt>();
            var lines = new List<RawLine>();
            var payments = new List<PurchaseBillPayment>();
            var devices = 0;
            // When the bill does not exist, the other queries are skipped and Find returns null
            // below.
            if (row is not null)
            {
                // Linked receipts come in receipt order, by received time and then by business
                // number.
                SqlitePurchaseOrderReads.Read(
                    connection,
                    """
                    SELECT r.uid, r.document_number, r.received_at_utc, r.total_e4
                    FROM purchase_bill_receipt k JOIN goods_receipt r ON r.uid = k.receipt_uid
                    WHERE k.bill_uid = ?1
                    ORDER BY r.received_at_utc, r.business_number;
                    """,
                    statement => SecurityRowStamp.BindUid(statement, 1, billUid),
                    found => receipts.Add(new PurchaseBillReceipt(
                        ProcurementRead.Uid(found, 0),
                        ProcurementRead.Text(found, 1),
                        DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(found, 2)),
                        Money.FromScaledUnits(raw.sqlite3_column_int64(found, 3), currency))));

                /*
                 * The bill's own lines as they were written, with the receipt line's
                 * cost and total alongside where the line came from a receipt.
                 */
                SqlitePurchaseOrderReads.Read(
                    connection,
                    """
                    SELECT l.uid, l.line_no, gl.receipt_uid, l.product_uid, COALESCE(p.name, ''), l.quantity_e6,
                           l.unit_cost_e4, l.discount_e4, l.line_total_e4, gl.unit_cost_e4, gl.line_total_e4,
                           l.unit_code, l.unit_factor, l.unit_quantity_e6
                    FROM purchase_bill_line l
                    LEFT JOIN goods_receipt_line gl ON gl.uid = l.receipt_line_uid
                    LEFT JOIN product p ON p.uid = l.product_uid
                    WHERE l.bill_uid = ?1
                    ORDER BY l.line_no;
                    """,
                    statement => SecurityRowStamp.BindUid(statement, 1, billUid),
                    found =>
                    {
                        // Values stay as raw scaled integers here. Conversion to Quantity and
                        // Money happens after the read, where UnitOf looks up each product's base
                        // unit.
                        lines.Add(new RawLine(
                            ProcurementRead.Uid(found, 0),
                            raw.sqlite3_column_int(found, 1),
                            ProcurementRead.OptionalUid(found, 2),
                            ProcurementRead.Uid(found, 3),
                            ProcurementRead.Text(found, 4),
                            raw.sqlite3_column_int64(found, 5),
                            raw.sqlite3_column_int64(found, 6),
                            raw.sqlite3_column_int64(found, 7),
                            raw.sqlite3_column_int64(found, 8),
                            ProcurementRead.OptionalInteger(found, 9),
                            ProcurementRead.OptionalInteger(found, 10),
                            PackedLineColumns.Code(found, 11),
                            PackedLineColumns.Factor(found, 12),
                            PackedLineColumns.Count(found, 13)));
                    });

                // Only original payments are listed (reverses_uid IS NULL). Column 4 flags whether
                // a reversal of the payment exists, and the amount is this allocation's share, not
                // the whole payment.
                SqlitePurchaseOrderReads.Read(
                    connection,
                    $"""
                    SELECT p.uid, p.document_number, a.amount_e4, p.occurred_at_utc,
                           EXISTS (SELECT 1 FROM supplier_payment r WHERE r.reverses_uid = p.uid),
                           COALESCE(p.credit_applied, 0)
                    FROM supplier_payment_allocation a JOIN supplier_payment p ON p.uid = a.payment_uid
                    WHERE a.bill_uid = ?1 AND p.reverses_uid IS NULL
                    ORDER BY p.occurred_at_utc, p.uid;
                    """,
                    statement => SecurityRowStamp.BindUid(statement, 1, billUid),
                    found => payments.Add(new PurchaseBillPayment(
                        ProcurementRead.Uid(found, 0),
                        ProcurementRead.Text(found, 1),
                        Money.FromScaledUnits(raw.sqlite3_column_int64(found, 2), currency),
                        DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(found, 3)),
                        raw.sqlite3_column_int(found, 4) != 0,
                        // a credit drawdown, not cash paid out
                        raw.sqlite3_column_int(found, 5) == 1)));

                /*
                 * The devices the bill booked: serials placed by the bill itself or by
                 * the receipts it took over, each device counted once.
                 */
                SqlitePurchaseOrderReads.Read(
                    connection,
                    """
                    SELECT count(DISTINCT sl.serial_uid)
                    FROM stock_ledger sl
                    WHERE sl.serial_uid IS NOT NULL AND sl.qty_delta_e6 > 0
                      AND (sl.source_uid = ?1 OR sl.source_uid IN (SELECT k.receipt_uid FROM purchase_bill_receipt k WHERE k.bill_uid = ?1));
                    """,
                    statement => SecurityRowStamp.BindUid(statement, 1, billUid),
                    found => devices = raw.sqlite3_column_int(found, 0));
            }

            return (row, extra, receipts, lines, payments, devices);
        });

        // row and extra are set in the same callback, so both are present or both are absent.
        // Either missing means there is no such bill.
        if (found.row is not { } bill || found.extra is not { } extra)
        {
            return null;
        }

        // UnitOf throws InvalidOperationException if a line's product can no longer be found. The
        // written unit is rebuilt from the packed unit code, factor and count together with the
        // product.
        var written = found.lines.Select(line => new PurchaseBillLineView(
                line.LineUid,
                line.LineNo,
                line.ReceiptUid,
                line.ProductUid,
                line.ProductName,
                Quantity.FromScaledUnits(line.QuantityE6, UnitOf(line.ProductUid)),
                Money.FromScaledUnits(line.UnitCostE4, currency),
                Money.FromScaledUnits(line.DiscountE4, currency),
                Money.FromScaledUnits(line.LineTotalE4, currency),
                line.ReceiptUnitCostE4 is { } cost ? Money.FromScaledUnits(cost, currency) : null,
                line.ReceiptLineTotalE4 is { } total ? Money.FromScaledUnits(total, currency) : null,
                PackedLineColumns.Written(line.UnitCode, line.UnitFactor, line.UnitCount, products.Find(line.ProductUid))))
            .ToList();

        return new PurchaseBillDetail(bill, extra.DocumentUid, extra.DocumentNumber, found.receipts, written, found.payments, extra.Voiding, extra.Reversal, extra.Reason, found.devices);
    }

    #endregion

    #region To pay

    /// <inheritdoc />
    public BillsToPay Due(BillsToPayQuery query)
    {
        // A null query throws. A null or blank search matches every supplier.
        ArgumentNullException.ThrowIfNull(query);

        var search = (query.Search ?? string.Empty).Trim();
        // Selects live bills whose total still exceeds the applied amount. An empty ?1 disables
        // the search; otherwise the supplier name matches case-insensitively and any phone number
        // matches as a plain substring.
        var rows = writer.Read(connection =>
        {
            var rows = new List<(BillBalance Balance, string Name, string Phone, string City)>();
            SqlitePurchaseOrderReads.Read(
                connection,
                $$"""
                SELECT b.uid, b.supplier_uid, b.document_number, b.supplier_bill_number, b.total_e4, {{Paid}},
                       b.business_day, b.due_at_utc,
                       {{SupplierNameSql}},
                       COALESCE((SELECT ph.number FROM supplier_phone ph WHERE ph.supplier_uid = s.uid
                                  ORDER BY ph.is_primary DESC, ph.uid LIMIT 1), ''),
                       s.city
                FROM purchase_bill b
                JOIN supplier s ON s.uid = b.supplier_uid
                WHERE {{LiveSql}}
                  AND b.total_e4 > {{Paid}}
                  AND (?1 = '' OR instr(lower(s.name), lower(?1)) > 0
                       OR EXISTS (SELECT 1 FROM supplier_phone ph WHERE ph.supplier_uid = s.uid AND instr(ph.number, ?1) > 0));
                """,
                statement => raw.sqlite3_bind_text(statement, 1, search),
                row => rows.Add((Balance(row), ProcurementRead.Text(row, 8), ProcurementRead.Text(row, 9), ProcurementRead.Text(row, 10))));
            // Every row of one supplier carries the same name, phone and city columns, so the
            // grouping below takes them from each group's first row.
            return rows;
        });

        // One row per supplier: the most overdue first, then the most owed, then by name.
        var page = rows.GroupBy(each => each.Balance.SupplierUid)
            .Select(group => new SupplierDueRow(
                group.Key,
                group.First().Name,
                group.First().Phone,
                group.First().City,
                group.Count(),
                PayablesDue.Of(group.Select(each => each.Balance), query.AsOfUtc, currency),
                group.Max(each => each.Balance.DaysOverdue(query.AsOfUtc))))
            .OrderByDescending(row => row.Due.Late)
            .ThenByDescending(row => row.Due.YouOwe)
            .ThenBy(row => row.SupplierName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The overall summary is computed from every owed bill directly, not by adding up the
        // per-supplier rows.
        return new BillsToPay(
            page,
            PayablesDue.Of(rows.Select(each => each.Balance), query.AsOfUtc, currency));
    }

    #endregion

    #region Plumbing

    /// <summary>
    /// The branches are tried in order, so a voided bill is never Paid and a settled bill is never
    /// Overdue. Overdue outranks PartiallyPaid. For example, with due_at = asOf − 90000, 90000 ≥
    /// 86400 gives Overdue, while asOf − 3600 falls through. PartiallyPaid counts payments only, so
    /// a bill reduced just by a return stays Unpaid. A due time of 0 never becomes overdue.
    /// </summary>
    private static string StatusSql(string asOf) =>
        $"""
        (CASE
           WHEN EXISTS (SELECT 1 FROM purchase_bill_void vs WHERE vs.bill_uid = b.uid) THEN {(int)BillStatus.Voided}
           WHEN b.total_e4 <= {Paid} THEN {(int)BillStatus.Paid}
           WHEN b.due_at_utc > 0 AND {asOf} - b.due_at_utc >= {SecondsPerDay} THEN {(int)BillStatus.Overdue}
           WHEN b.amount_paid_e4 + {AllocatedSql} > 0 THEN {(int)BillStatus.PartiallyPaid}
           ELSE {(int)BillStatus.Unpaid}
         END)
        """;

    /// <summary>
    /// Owed live bills, across all suppliers or for one. The ?1 flag and Guid.Empty follow the same
    /// pattern as the waiting-receipt count.
    /// </summary>
    private List<BillBalance> OpenBills(DatastoreConnection connection, Guid? supplierUid)
    {
        var open = new List<BillBalance>();
        SqlitePurchaseOrderReads.Read(
            connection,
            $"""
            SELECT b.uid, b.supplier_uid, b.document_number, b.supplier_bill_number, b.total_e4, {Paid},
                   b.business_day, b.due_at_utc
            FROM purchase_bill b
            WHERE {LiveSql}
              AND b.total_e4 > {Paid}
              AND (?1 = 0 OR b.supplier_uid = ?2);
            """,
            statement =>
            {
                raw.sqlite3_bind_int(statement, 1, supplierUid is null ? 0 : 1);
                SecurityRowStamp.BindUid(statement, 2, supplierUid ?? Guid.Empty);
            },
            row => open.Add(Balance(row)));
        return open;
    }

    #endregion

    #region Reading a row

    /// <summary>
    /// Reads positions 0–7, which RowColumns, OpenBills and Due all select in the same order.
    /// Column 5 is the applied amount including returns.
    /// </summary>
    private BillBalance Balance(sqlite3_stmt row)
    {
        // 0 stored in due_at_utc means no due date, so it maps to null rather than to the Unix
        // epoch.
        var dueAt = raw.sqlite3_column_int64(row, 7);
        return new BillBalance(
            ProcurementRead.Uid(row, 0),
            ProcurementRead.Uid(row, 1),
            ProcurementRead.Text(row, 2),
            ProcurementRead.Text(row, 3),
            Money.FromScaledUnits(raw.sqlite3_column_int64(row, 4), currency),
            Money.FromScaledUnits(raw.sqlite3_column_int64(row, 5), currency),
            DateOnly.FromDayNumber(raw.sqlite3_column_int(row, 6)),
            dueAt == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(dueAt));
    }

    /// <summary>
    /// Builds a list row from the 16 RowColumns positions.
    /// </summary>
    private PurchaseBillRow ReadRow(sqlite3_stmt row, DateTimeOffset asOfUtc)
    {
        var balance = Balance(row);
        // A voided bill shows zero outstanding and zero days overdue whatever its balance.
        var cancelled = raw.sqlite3_column_int(row, 9) != 0;
        // 0 means the bill has no day of its own. The fallback below then takes the UTC date of
        // received_at_utc.
        var billDay = raw.sqlite3_column_int(row, 10);
        var stockMovedBy = (BillStockSource)raw.sqlite3_column_int(row, 12);
        var returned = Money.FromScaledUnits(raw.sqlite3_column_int64(row, 14), currency);
        // Returns are taken back out of the applied amount and the result is floored at zero. For
        // example, paid 200 plus allocated 300 plus returned 100 gives 600 applied, so 500 is
        // shown as paid.
        var paid = balance.Paid >= returned ? balance.Paid - returned : Money.Zero(currency);
        return new PurchaseBillRow(
            balance.BillUid,
            balance.DocumentNumber,
            balance.SupplierBillNumber,
            balance.SupplierUid,
            ProcurementRead.Text(row, 8),
            /* A bill without a day of its own takes the day its goods were received. */
            billDay > 0 ? DateOnly.FromDayNumber(billDay)
            : DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(row, 11)).UtcDateTime),
            balance.BusinessDay,
            balance.DueAtUtc,
            balance.Total,
            /* What was paid, without what purchase returns took off the bill. */
            paid,
            cancelled ? Money.Zero(currency) : balance.Outstanding,
            SqlitePurchaseBillStore.StatusOf(balance, cancelled, asOfUtc, paid),
            cancelled ? 0 : balance.DaysOverdue(asOfUtc),
            stockMovedBy,
            raw.sqlite3_column_int(row, 13),
            returned,
            /* The sale whose trade-in raised this bill, if any. */
            ProcurementRead.Text(row, 15));
    }

    /// <summary>
    /// Throws rather than guessing a unit when a bill line's product is missing.
    /// </summary>
    private Unit UnitOf(Guid productUid)
    {
        var product = products.Find(productUid);
        return product?.BaseUnit ?? throw new InvalidOperationException($"Product {productUid} on a purchase bill does not exist (X-INT-03).");
    }
    #endregion

    /// <summary>One line as it sits in the file: what was supplied, and what it cost.</summary>
    private sealed record RawLine(
        Guid LineUid,
        int LineNo,
        Guid? ReceiptUid,
        Guid ProductUid,
        string ProductName,
        long QuantityE6,
        long UnitCostE4,
        long DiscountE4,
        long LineTotalE4,
        long? ReceiptUnitCostE4,
        long? ReceiptLineTotalE4,
        string UnitCode,
        long UnitFactor,
        decimal? UnitCount);
}
