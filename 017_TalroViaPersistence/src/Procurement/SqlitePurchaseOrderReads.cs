/*
 * Reads purchase orders for one branch from SQLite and builds several views from them: a filtered,
 * paged list with dashboard tile figures, the full detail of one order with its lines and
 * receipts, per-product quantities still on order at a location, and per-product supplier facts
 * for building order lines. Every query runs inside a writer.Read callback, and the private Read
 * and Scalar helpers prepare, bind, step and finalize each statement. Quantities and money are
 * stored as scaled integers. They become Quantity and Money through the product's base unit from
 * IStockedProductQuery and the configured currency. The outstanding quantity of a line is its
 * ordered quantity minus the quantity received on non-voided receipts, clamped at zero, and
 * OutstandingValue turns that quantity into money.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Core;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

public sealed class SqlitePurchaseOrderReads : IPurchaseOrderReads, IOpenOrderQuantities
{
    /// <summary>
    /// SQL fragment for a supplier's display name, which needs the supplier joined as alias s. It
    /// gives the name when that is non-empty, otherwise the phone number sorted first by is_primary
    /// descending, otherwise an empty string. When the LEFT JOIN finds no supplier, the phone
    /// subquery matches nothing and the result is ''.
    /// </summary>
    internal const string SupplierName =
        """
        (CASE WHEN s.name <> '' THEN s.name
              ELSE COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid
                              ORDER BY p.is_primary DESC LIMIT 1), '') END)
        """;

    /// <summary>
    /// Correlated subquery, which needs the order line aliased as l. It sums receipt-line
    /// quantities against that line and skips every line whose receipt has a goods_receipt_void
    /// row; the sum is 0 when there are none. Example: receipts of 4 and 3 with the 3 voided gives
    /// 4.
    /// </summary>
    internal const string ReceivedAgainstLine =
        """
        (SELECT COALESCE(SUM(gl.quantity_e6), 0)
           FROM goods_receipt_line gl
          WHERE gl.order_line_uid = l.uid
            AND NOT EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = gl.receipt_uid))
        """;

    private readonly DatastoreWriter writer;
    private readonly IStockedProductQuery products;
    private readonly Currency currency;
    /// <summary>
    /// List, Tiles and OnOrderAt are limited to this branch, and LineFacts passes it to OnOrderOn.
    /// Find looks up an order by uid alone.
    /// </summary>
    private readonly Guid branchUid;

    public SqlitePurchaseOrderReads(DatastoreWriter writer, IStockedProductQuery products,
        Currency currency,
        Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        this.writer = writer;
        this.products = products;
        this.currency = currency;
        this.branchUid = branchUid;
    }

    /// <summary>
    /// Builds the WHERE clause as a list of conditions joined with AND. SqlArguments.Add returns
    /// the placeholder text that is put into each condition. The matching total is counted
    /// separately from the page, and both statements reuse the same arguments.
    /// </summary>
    public PurchaseOrderListPage List(PurchaseOrderQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        SqlArguments arguments = new();
        // The branch condition is always present, so the WHERE clause built below is never empty.
        List<string> conditions = new() { $"o.branch_uid = {arguments.Add(branchUid)}" };
        if (query.SupplierUid is { } supplier)
        {
            conditions.Add($"o.supplier_uid = {arguments.Add(supplier)}");
        }

        IReadOnlyList<PurchaseOrderStatus>? statuses = query.Statuses;
        // A null or empty status list means no status filter. Distinct keeps a repeated status
        // from adding a second parameter.
        if (statuses is { Count: > 0 })
        {
            conditions.Add(
                $"o.status IN ({string.Join(",", statuses.Distinct().Select(status => arguments.Add((int)status)))})");
        }

        if (query.LocationUid is { } location)
        {
            conditions.Add($"o.location_uid = {arguments.Add(location)}");
        }

        if (query.From is { } from)
        {
            // Dates are compared as day numbers, and both bounds are inclusive.
            conditions.Add($"o.order_day >= {arguments.Add(from.DayNumber)}");
        }

        if (query.To is { } to)
        {
            conditions.Add($"o.order_day <= {arguments.Add(to.DayNumber)}");
        }

        if (query.MinimumTotal is { } minimum)
        {
            // Totals are compared in stored scaled units against the bound's ScaledUnits.
            conditions.Add($"o.total_e4 >= {arguments.Add(minimum.ScaledUnits)}");
        }

        if (query.MaximumTotal is { } maximum)
        {
            conditions.Add($"o.total_e4 <= {arguments.Add(maximum.ScaledUnits)}");
        }

        if (query.LateOnly)
        {
            // Open, expected in the past. Delivered and ended are closed on their own terms.
            conditions.Add($"o.status IN (2,3) AND o.expected_day IS NOT NULL AND o.expected_day < {arguments.Add(query.Today.DayNumber)}");
        }

        if (query.DemandListsOnly)
        {
            // The needsSupplier tile in Tiles uses this same condition, so the filter and the tile
            // count agree.
            conditions.Add("o.status = 1 AND o.supplier_uid IS NULL");
        }

        // The withUnknownCost tile in Tiles uses this same condition.
        if (query.CostsToConfirmOnly)
        {
            // Documents still in play that hold at least one line whose cost is unknown.
            conditions.Add(
                "o.status IN (1,2,3) AND EXISTS (SELECT 1 FROM purchase_order_line cl WHERE cl.order_uid = o.uid AND cl.cost_unknown = 1)");
        }

        // A null search counts as empty. instr is a plain substring test, so % and _ match
        // literally, and lower() on both sides makes the match case-insensitive.
        string search = (query.Search ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            conditions.Add($"instr(lower(o.document_number), lower({arguments.Add(search)})) > 0");
        }

        string where = " WHERE " + string.Join(" AND ", conditions);
        // Limit is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500. A negative offset
        // becomes 0. Both are ints put straight into the SQL text.
        int limit = Math.Clamp(query.Limit, 1, 500);
        int offset = Math.Max(0, query.Offset);
        return writer.Read(connection =>
        {
            // count(*) always returns one row, and GetValueOrDefault still turns a missing value
            // into 0.
            int total = (int)Scalar(connection, $"SELECT count(*) FROM purchase_order o{where};", arguments)
                .GetValueOrDefault();
            // Invariant formatting keeps limit and offset as plain digits. Rows are ordered newest
            // order day first, with ties broken by business_number descending. Column 9 counts all
            // lines and column 11 counts lines whose cost is unknown.
            string sql = FormattableString.Invariant(
                $"""
                SELECT o.uid, o.document_number, o.supplier_uid, {SupplierName}, o.location_uid, o.order_day,
                       o.expected_day, o.status, o.total_e4,
                       (SELECT count(*) FROM purchase_order_line l WHERE l.order_uid = o.uid),
                       o.shared_at_utc,
                       (SELECT count(*) FROM purchase_order_line u WHERE u.order_uid = o.uid AND u.cost_unknown = 1)
                FROM purchase_order o
                LEFT JOIN supplier s ON s.uid = o.supplier_uid
                {where}
                ORDER BY o.order_day DESC, o.business_number DESC
                LIMIT {limit} OFFSET {offset};
                """);
            List<HeaderRow> headers = new();
            // Columns map by position to HeaderRow. An order with no supplier gets Guid.Empty.
            Read(connection, sql, arguments, statement => headers.Add(new HeaderRow(
                ProcurementRead.Uid(statement, 0),
                ProcurementRead.Text(statement, 1),
                ProcurementRead.OptionalUid(statement, 2) ?? Guid.Empty,
                ProcurementRead.Text(statement, 3),
                ProcurementRead.Uid(statement, 4),
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 5)),
                ProcurementRead.OptionalDay(statement, 6),
                (PurchaseOrderStatus)raw.sqlite3_column_int(statement, 7),
                raw.sqlite3_column_int64(statement, 8),
                raw.sqlite3_column_int(statement, 9),
                ProcurementRead.OptionalInteger(statement, 10),
                raw.sqlite3_column_int(statement, 11))));
            // Line amounts for every order on the page are loaded at once so StillToCome can price
            // what is undelivered. An order with no lines is absent and gets zero.
            Dictionary<Guid, List<LineAmounts>> lines = LinesOf(connection, headers.Select(header => header.Uid).ToList());
            // Days late is measured against query.Today. shared_at_utc is read as Unix seconds,
            // and a null stays null.
            List<PurchaseOrderRow> rows = headers.Select(header => new PurchaseOrderRow(
                header.Uid, header.Number, header.Supplier, header.SupplierName, header.Location, header.OrderDay,
                header.ExpectedDay, header.Status, Money.FromScaledUnits(header.TotalE4, currency),
                StillToCome(header.Status, lines.GetValueOrDefault(header.Uid)), header.LineCount,
                DaysLate(header.Status, header.ExpectedDay, query.Today),
                header.SharedAt is { } shared ? DateTimeOffset.FromUnixTimeSeconds(shared) : null,
                header.Unpriced)).ToList();
            // The tiles cover every order of the branch, not just the rows that passed the
            // filters.
            return new PurchaseOrderListPage(rows, total, Tiles(connection, query.Today));
        });
    }

    /// <summary>
    /// Reads the header, lines and receipts inside one Read callback, then does the unit lookups
    /// and money totals after the callback returns. Returns null when no order has this uid.
    /// </summary>
    public PurchaseOrderDetail? Find(Guid orderUid)
    {
        // Produces the display-name column text for the app_user alias it is given. Each alias is
        // LEFT JOINed below.
        Func<string, string> user = SqliteStockNameDirectory.UserDisplay;
        (OrderHeader? header, List<DetailLine> lines, List<PurchaseOrderReceipt> receipts) = writer.Read(connection =>
        {
            string sql = FormattableString.Invariant(
                $"""
                SELECT o.uid, o.document_number, o.status, o.supplier_uid, {SupplierName}, o.location_uid,
                       o.order_day, o.expected_day, o.note, o.total_e4,
                       o.created_by, {user("cu")}, o.created_at_utc,
                       o.edited_by, {user("eu")}, o.edited_at_utc,
                       o.approved_by, {user("au")}, o.approved_at_utc,
                       o.sent_by, {user("su")}, o.sent_at_utc,
                       o.shared_by, {user("hu")}, o.shared_at_utc,
                       o.ended_by, {user("nu")}, o.ended_at_utc, o.end_reason
                FROM purchase_order o
                LEFT JOIN supplier s ON s.uid = o.supplier_uid
                LEFT JOIN app_user cu ON cu.uid = o.created_by
                LEFT JOIN app_user eu ON eu.uid = o.edited_by
                LEFT JOIN app_user au ON au.uid = o.approved_by
                LEFT JOIN app_user su ON su.uid = o.sent_by
                LEFT JOIN app_user hu ON hu.uid = o.shared_by
                LEFT JOIN app_user nu ON nu.uid = o.ended_by
                WHERE o.uid = ?1;
                """);
            // Each actor takes three columns: a uid, a display name and a Unix-seconds time. Act
            // reads them from offsets 10, 13, 16, 19, 22 and 25.
            OrderHeader? head;
            sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
            try
            {
                SecurityRowStamp.BindUid(statement, 1, orderUid);
                // When Step finds no row, head stays null.
                head = SqliteCall.Step(statement, connection.Handle) ? new OrderHeader(
                    ProcurementRead.Uid(statement, 0),
                    ProcurementRead.Text(statement, 1),
                    (PurchaseOrderStatus)raw.sqlite3_column_int(statement, 2),
                    ProcurementRead.OptionalUid(statement, 3) ?? Guid.Empty,
                    ProcurementRead.Text(statement, 4),
                    ProcurementRead.Uid(statement, 5),
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 6)),
                    ProcurementRead.OptionalDay(statement, 7),
                    ProcurementRead.Text(statement, 8),
                    raw.sqlite3_column_int64(statement, 9),
                    Act(statement, 10), Act(statement, 13), Act(statement, 16), Act(statement, 19), Act(statement, 22),
                    Act(statement, 25), ProcurementRead.Text(statement, 28)) : null;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }

            // Without a header, the line and receipt queries are skipped.
            if (head is null)
            {
                return (Header: null, Lines: new List<DetailLine>(), Receipts: new List<PurchaseOrderReceipt>());
            }

            // Lines come back in line_no order. The product is LEFT JOINed, so a line whose
            // product row is missing still appears.
            List<DetailLine> lines = new();
            Read(connection,
                $"""
                 SELECT l.uid, l.line_no, l.product_uid, p.name, l.quantity_e6, l.unit_cost_e4, l.line_total_e4,
                        {ReceivedAgainstLine}, l.unit_code, l.unit_factor, l.unit_quantity_e6, l.cost_unknown
                 FROM purchase_order_line l
                 LEFT JOIN product p ON p.uid = l.product_uid
                 WHERE l.order_uid = ?1
                 ORDER BY l.line_no;
                 """,
                Bind(orderUid),
                row => lines.Add(new DetailLine(
                    ProcurementRead.Uid(row, 0),
                    raw.sqlite3_column_int(row, 1),
                    ProcurementRead.Uid(row, 2),
                    ProcurementRead.Text(row, 3),
                    raw.sqlite3_column_int64(row, 4),
                    raw.sqlite3_column_int64(row, 5),
                    raw.sqlite3_column_int64(row, 6),
                    raw.sqlite3_column_int64(row, 7),
                    PackedLineColumns.Code(row, 8), PackedLineColumns.Factor(row, 9),
                    PackedLineColumns.Count(row, 10), raw.sqlite3_column_int(row, 11) != 0)));

            // Receipts are listed by receipt time, then business number. Voided receipts are still
            // returned, with their flag set from EXISTS on goods_receipt_void.
            List<PurchaseOrderReceipt> receipts = new();
            Read(connection,
                """
                SELECT r.uid, r.document_number, r.received_at_utc, r.total_e4,
                       EXISTS (SELECT 1 FROM goods_receipt_void v WHERE v.receipt_uid = r.uid)
                FROM goods_receipt r
                WHERE r.order_uid = ?1
                ORDER BY r.received_at_utc, r.business_number;
                """,
                Bind(orderUid),
                row => receipts.Add(new PurchaseOrderReceipt(
                    ProcurementRead.Uid(row, 0),
                    ProcurementRead.Text(row, 1),
                    DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(row, 2)),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(row, 3), currency),
                    raw.sqlite3_column_int(row, 4) != 0)));
            return (Header: head, Lines: lines, Receipts: receipts);
        });

        if (header is null)
        {
            return null;
        }

        // total gathers the money still to come. It is filled only while the order is open, and
        // lines with unknown cost are left out and shown with a null cost and line total.
        List<PurchaseOrderLineView> views = new();
        Money total = Money.Zero(currency);
        foreach (DetailLine line in lines)
        {
            // UnitOf throws when the product is not stocked, so one such line makes the whole Find
            // fail.
            Unit unit = UnitOf(line.ProductUid);
            // Over-receipt clamps to zero. Example: ordered 5_000_000 and received 6_000_000 gives
            // 0, not -1_000_000.
            long outstanding = Math.Max(0, line.OrderedE6 - line.ReceivedE6);
            Money? unitCost = line.CostUnknown ? null : Money.FromScaledUnits(line.UnitCostE4, currency);
            if (!line.CostUnknown && header.Status.IsOpen())
            {
                total += OutstandingValue(line.LineTotalE4, line.UnitCostE4, line.OrderedE6, outstanding, currency);
            }

            views.Add(new PurchaseOrderLineView(line.LineUid, line.LineNo, line.ProductUid, line.ProductName,
                Quantity.FromScaledUnits(line.OrderedE6, unit), Quantity.FromScaledUnits(line.ReceivedE6, unit),
                Quantity.FromScaledUnits(outstanding, unit), unitCost,
                line.CostUnknown ? null : Money.FromScaledUnits(line.LineTotalE4, currency),
                PackedLineColumns.Written(line.UnitCode, line.UnitFactor, line.UnitCount, products.Find(line.ProductUid))));
        }

        // received adds up only the receipts that are not voided.
        Money received = Money.Zero(currency);
        foreach (PurchaseOrderReceipt receipt in receipts)
        {
            if (!receipt.IsVoided)
            {
                received += receipt.Total;
            }
        }

        // The stored order total, the value received and the value still to come are returned side
        // by side.
        return new PurchaseOrderDetail(header.Uid, header.Number, header.Status, header.Supplier,
            header.SupplierName, header.Location, header.OrderDay, header.ExpectedDay, header.Note,
            Money.FromScaledUnits(header.TotalE4, currency), received, total, views, receipts, header.Created,
            header.Edited, header.Approved, header.Sent, header.Shared, header.Ended, header.EndReason);
    }

    public IReadOnlyDictionary<Guid, long> OnOrderAt(Guid locationUid)
    {
        return writer.Read(connection => OnOrderOn(connection, locationUid, branchUid));
    }

    /// <summary>
    /// Input duplicates are removed for the queries, but the output loop walks the original list,
    /// so a repeated product gives repeated rows. An empty list returns without touching the
    /// database.
    /// </summary>
    public IReadOnlyList<PurchaseLineFacts> LineFacts(Guid supplierUid, Guid locationUid, IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        Guid[] wanted = productUids.Distinct().ToArray();
        if (wanted.Length == 0)
        {
            return Array.Empty<PurchaseLineFacts>();
        }

        (Dictionary<Guid, long> held, Dictionary<Guid, long> onOrder, List<Delivery> deliveries,
                Dictionary<Guid, SupplierAgreement> agreements) =
            writer.Read(connection =>
            {
                // Stock held per product at the location. A product with no stock_position row is
                // missing here and reads as zero later.
                Dictionary<Guid, long> held = new();
                {
                    SqlArguments arguments = new();
                    string location = arguments.Add(locationUid);
                    string uids = string.Join(",", wanted.Select(arguments.Add));
                    Read(connection,
                        FormattableString.Invariant(
                            $"SELECT product_uid, total_qty_e6 FROM stock_position WHERE location_uid = {location} AND product_uid IN ({uids});"),
                        arguments,
                        row => held[ProcurementRead.Uid(row, 0)] = raw.sqlite3_column_int64(row, 1));
                }

                // The four reads share one connection inside one Read callback.
                return (Held: held, OnOrder: OnOrderOn(connection, locationUid, branchUid),
                    Deliveries: SupplierDeliveries.Read(connection, supplierUid, wanted),
                    Agreements: SupplierAgreements.Read(connection, supplierUid, wanted));
            });

        // Only the first and second delivery entries per product, in the order ByProduct returns
        // them, supply the two costs below.
        Dictionary<Guid, List<Delivery>> byProduct = SupplierDeliveries.ByProduct(deliveries);
        List<PurchaseLineFacts> rows = new();
        foreach (Guid product in productUids)
        {
            if (products.Find(product) is not { } stocked)
            {
                continue; // An absent product X-INT-03 would reject if added to a paper; leave it out of the slip.
            }

            List<Delivery> facts = byProduct.GetValueOrDefault(product);
            // Without an agreement, the agreed cost is null, the code is empty and both flags are
            // false. An agreement without CostE4 still sets the third flag but gives no agreed
            // cost.
            agreements.TryGetValue(product, out SupplierAgreement? agreement);
            rows.Add(new PurchaseLineFacts(product,
                Quantity.FromScaledUnits(held.GetValueOrDefault(product), stocked.BaseUnit),
                Quantity.FromScaledUnits(onOrder.GetValueOrDefault(product), stocked.BaseUnit),
                facts is { Count: > 0 } ? facts[0].UnitCost(currency) : null,
                facts is { Count: > 1 } ? facts[1].UnitCost(currency) : null,
                agreement?.CostE4 is { } agreed ? AgreementOf(agreement, agreed) : null,
                agreement?.Code ?? string.Empty,
                agreement is not null,
                agreement?.IsPreferred ?? false));
        }

        return rows;
    }

    /// <summary>
    /// A quoted cost is built only when both QuotedCostE4 and QuotedFactor are present. The
    /// effective day converts from its stored day number.
    /// </summary>
    private AgreedCost AgreementOf(SupplierAgreement agreement, long costE4)
    {
        Money cost = Money.FromScaledUnits(costE4, currency);
        QuotedCost? quoted = agreement.QuotedCostE4 is { } quotedMinor && agreement.QuotedFactor is { } against
            ? new QuotedCost(Money.FromScaledUnits(quotedMinor, currency), against, agreement.PackUid)
            : null;
        return new AgreedCost(cost, quoted, DateOnly.FromDayNumber(agreement.EffectiveDay));
    }

    /// <summary>
    /// Sums the quantity still to come per product over orders of status 2 or 3 at this location
    /// and branch, in scaled units. It is internal static so that callers holding a connection can
    /// use it inside their own read.
    /// </summary>
    internal static Dictionary<Guid, long> OnOrderOn(DatastoreConnection connection, Guid locationUid, Guid branchUid)
    {
        Dictionary<Guid, long> onOrder = new();
        Read(connection,
            FormattableString.Invariant(
                $"""
                 SELECT l.product_uid, l.quantity_e6, {ReceivedAgainstLine}
                 FROM purchase_order o
                 JOIN purchase_order_line l ON l.order_uid = o.uid
                 WHERE o.location_uid = ?1 AND o.branch_uid = ?2 AND o.status IN (2,3);
                 """),
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, locationUid);
                SecurityRowStamp.BindUid(statement, 2, branchUid);
            },
            row =>
            {
                // Example: lines of 10 and 4 for one product, with 3 received on the first, give 7
                // + 4 = 11. Fully received or over-received lines add nothing, and checked makes
                // an overflow throw.
                long open = Math.Max(0, raw.sqlite3_column_int64(row, 1) - raw.sqlite3_column_int64(row, 2));
                if (open > 0)
                {
                    Guid product = ProcurementRead.Uid(row, 0);
                    onOrder[product] = checked(onOrder.GetValueOrDefault(product) + open);
                }
            });
        return onOrder;
    }

    /// <summary>
    /// Looks at every order of the branch with status 1, 2 or 3. Draft orders count as proposals
    /// and add their stored total to inProgress. Each other order adds to the outstanding count,
    /// the committed value, the count of unpriced outstanding lines and the late count.
    /// </summary>
    private PurchaseOrderTiles Tiles(DatastoreConnection connection, DateOnly today)
    {
        List<(Guid Uid, PurchaseOrderStatus Status, DateOnly? Expected, long Total)> open = new();
        Read(connection,
            "SELECT uid, status, expected_day, total_e4 FROM purchase_order WHERE branch_uid = ?1 AND status IN (1,2,3);",
            Bind(branchUid),
            row => open.Add((ProcurementRead.Uid(row, 0), (PurchaseOrderStatus)raw.sqlite3_column_int(row, 1),
                ProcurementRead.OptionalDay(row, 2), raw.sqlite3_column_int64(row, 3))));
        // Line amounts are loaded only for the non-draft orders, because drafts are valued by
        // their stored total instead.
        Dictionary<Guid, List<LineAmounts>> lines = LinesOf(connection, open.Where(order => order.Status != PurchaseOrderStatus.Draft).Select(order => order.Uid).ToList());
        int outstanding = 0;
        int late = 0;
        int proposals = 0;
        int withSupplier = 0;
        Money committed = Money.Zero(currency);
        Money inProgress = Money.Zero(currency);
        foreach ((Guid order, PurchaseOrderStatus status, DateOnly? expected, long total) in open)
        {
            if (status == PurchaseOrderStatus.Draft)
            {
                proposals++;
                inProgress += Money.FromScaledUnits(total, currency);
                continue;
            }

            outstanding++;
            committed += StillToCome(status, lines.GetValueOrDefault(order));
            withSupplier += UnpricedOutstanding(status, lines.GetValueOrDefault(order));
            if (DaysLate(status, expected, today) > 0)
            {
                late++;
            }
        }

        // These counts come from separate statements, each with fresh arguments. A missing value
        // becomes 0 and is cast to int for the tiles.
        long needsSupplier = Scalar(connection,
            "SELECT count(*) FROM purchase_order WHERE branch_uid = ?1 AND status = 1 AND supplier_uid IS NULL;",
            BranchArguments()) ?? 0;
        long withUnknownCost = Scalar(connection,
                                   """
                                   SELECT count(*) FROM purchase_order o
                                    WHERE o.branch_uid = ?1 AND o.status IN (1,2,3)
                                      AND EXISTS (SELECT 1 FROM purchase_order_line l WHERE l.order_uid = o.uid AND l.cost_unknown = 1);
                                   """,
                                   BranchArguments())
                               ?? 0;
        long linesWithUnknownCost = Scalar(connection,
                                        """
                                        SELECT count(*) FROM purchase_order_line l
                                          JOIN purchase_order o ON o.uid = l.order_uid
                                         WHERE o.branch_uid = ?1 AND o.status = 1 AND l.cost_unknown = 1;
                                        """,
                                        BranchArguments())
                                    ?? 0;
        return new PurchaseOrderTiles(outstanding, committed, late, proposals, inProgress, (int)needsSupplier,
            (int)withUnknownCost, withSupplier, (int)linesWithUnknownCost);
    }

    /// <summary>
    /// The SQL uses ?1 literally, so branchUid must be the first and only argument added here.
    /// </summary>
    private SqlArguments BranchArguments()
    {
        SqlArguments arguments = new();
        arguments.Add(branchUid);
        return arguments;
    }

    /// <summary>
    /// Order uids are queried in groups of 500 to limit the parameters per statement. Orders with
    /// no lines are left out of the result.
    /// </summary>
    private static Dictionary<Guid, List<LineAmounts>> LinesOf(DatastoreConnection connection, IReadOnlyList<Guid> orders)
    {
        Dictionary<Guid, List<LineAmounts>> found = new();
        foreach (Guid[] group in orders.Chunk(500))
        {
            SqlArguments arguments = new();
            string uids = string.Join(",", group.Select(arguments.Add));
            Read(connection,
                FormattableString.Invariant(
                    $"""
                     SELECT l.order_uid, l.quantity_e6, l.unit_cost_e4, {ReceivedAgainstLine}, l.line_total_e4, l.cost_unknown
                     FROM purchase_order_line l
                     WHERE l.order_uid IN ({uids});
                     """),
                arguments,
                row =>
                {
                    Guid order = ProcurementRead.Uid(row, 0);
                    if (!found.TryGetValue(order, out List<LineAmounts>? lines))
                    {
                        found[order] = lines = new List<LineAmounts>();
                    }

                    lines.Add(new LineAmounts(raw.sqlite3_column_int64(row, 1), raw.sqlite3_column_int64(row, 2),
                        raw.sqlite3_column_int64(row, 3), raw.sqlite3_column_int64(row, 4),
                        raw.sqlite3_column_int(row, 5) != 0));
                });
        }

        return found;
    }

    /// <summary>Money still to be delivered: each line's undelivered quantity at its own price.</summary>
    private Money StillToCome(PurchaseOrderStatus status, List<LineAmounts>? lines)
    {
        Money total = Money.Zero(currency);
        // Closed statuses and orders with no lines give zero. Lines with unknown cost are skipped.
        if (!status.IsOpen() || lines is null)
        {
            return total;
        }

        foreach (LineAmounts line in lines)
        {
            if (!line.CostUnknown)
            {
                long outstanding = Math.Max(0, line.OrderedE6 - line.ReceivedE6);
                total += OutstandingValue(line.TotalE4, line.UnitCostE4, line.OrderedE6, outstanding, currency);
            }
        }

        return total;
    }

    /// <summary>How many outstanding lines of an order are owed no price of any kind.</summary>
    private static int UnpricedOutstanding(PurchaseOrderStatus status, List<LineAmounts>? lines)
    {
        // Counts lines with unknown cost that are still short of their ordered quantity. Closed
        // orders and orders with no lines give 0.
        return status.IsOpen() && lines is not null
            ? lines.Count(line => line.CostUnknown && line.OrderedE6 > line.ReceivedE6)
            : 0;
    }

    /// <summary>
    /// One product's outstanding value, read off its own line: the unit cost times what is still to
    /// come when the unit cost reproduces the stored total, otherwise that share of the stored total.
    /// </summary>
    internal static Money OutstandingValue(long totalE4, long unitCostE4, long orderedE6, long outstandingE6,
        Currency currency)
    {
        // Example in scaled units: unit cost 25000 and ordered 3_000_000 give 75000. If the stored
        // total is 75000, an outstanding 1_000_000 is valued at 25000. If the stored total is
        // 70000, it gets the share 70000 × 1_000_000 / 3_000_000 = 23333.33, rounded to 23333.
        Money unitCost = Money.FromScaledUnits(unitCostE4, currency);
        // A zero ordered quantity returns here, before any division by it.
        if (outstandingE6 <= 0 || orderedE6 <= 0)
        {
            return Money.Zero(currency);
        }

        return unitCost.Multiply(orderedE6 / 1_000_000m, RoundingMode.HalfAwayFromZero)
                   .ScaledUnits ==
               totalE4
            ? unitCost.Multiply(outstandingE6 / 1_000_000m, RoundingMode.HalfAwayFromZero)
            : Money.FromScaledUnits(
                (long)decimal.Round(totalE4 * (decimal)outstandingE6 / orderedE6, 0, MidpointRounding.AwayFromZero),
                currency);
    }

    /// <summary>
    /// Example: expected on day N and today is N+3 gives 3. Due today, closed, or with no expected
    /// day gives 0.
    /// </summary>
    private static int DaysLate(PurchaseOrderStatus status, DateOnly? expected, DateOnly today)
        => status.IsOpen() && expected is { } due && due < today ? today.DayNumber - due.DayNumber : 0;

    /// <summary>
    /// Throws, rather than guessing a unit, when the product is not found.
    /// </summary>
    private Unit UnitOf(Guid productUid)
        => products.Find(productUid)?.BaseUnit
           ?? throw new InvalidOperationException($"Product {productUid} on a purchase document does not exist (X-INT-03).");

    /// <summary>
    /// Reads an actor's uid, name and Unix-seconds time from three columns in a row starting at
    /// first. A null uid means no act is returned.
    /// </summary>
    private static DocumentAct? Act(sqlite3_stmt statement, int first)
        => ProcurementRead.OptionalUid(statement, first) is { } by
            ? new DocumentAct(by, ProcurementRead.Text(statement, first + 1),
                DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, first + 2)))
            : null;

    /// <summary>
    /// Binds the uid to parameter ?1, which matches the statements that use ?1 alone.
    /// </summary>
    private static Action<sqlite3_stmt> Bind(Guid uid) => statement => SecurityRowStamp.BindUid(statement, 1, uid);

    /// <summary>
    /// Returns the first column of the first row, or null when there is no row. The statement is
    /// finalized even if binding or stepping throws.
    /// </summary>
    private static long? Scalar(DatastoreConnection connection, string sql, SqlArguments arguments)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            arguments.Bind(statement);
            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_int64(statement, 0) : null;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    internal static void Read(DatastoreConnection connection, string sql, SqlArguments arguments,
        Action<sqlite3_stmt> row)
        => Read(connection, sql, arguments.Bind, row);

    /// <summary>
    /// Calls row once per result row while Step returns true. The finally block finalizes the
    /// statement even if bind or the row callback throws.
    /// </summary>
    internal static void Read(DatastoreConnection connection, string sql, Action<sqlite3_stmt> bind,
        Action<sqlite3_stmt> row)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                row(statement);
            }
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Field order matches the column order of the List query.
    /// </summary>
    private sealed record HeaderRow(Guid Uid, string Number, Guid Supplier, string SupplierName, Guid Location,
        DateOnly OrderDay, DateOnly? ExpectedDay, PurchaseOrderStatus Status, long TotalE4, int LineCount,
        long? SharedAt, int Unpriced);

    /// <summary>
    /// Each DocumentAct is null when that actor column is null.
    /// </summary>
    private sealed record OrderHeader(Guid Uid, string Number, PurchaseOrderStatus Status, Guid Supplier,
        string SupplierName, Guid Location, DateOnly OrderDay, DateOnly? ExpectedDay, string Note, long TotalE4,
        DocumentAct? Created, DocumentAct? Edited, DocumentAct? Approved, DocumentAct? Sent, DocumentAct? Shared,
        DocumentAct? Ended, string EndReason);

    /// <summary>
    /// UnitCode, UnitFactor and UnitCount come from PackedLineColumns and are passed on to
    /// PackedLineColumns.Written for display.
    /// </summary>
    private sealed record DetailLine(Guid LineUid, int LineNo, Guid ProductUid, string ProductName, long OrderedE6,
        long UnitCostE4, long LineTotalE4, long ReceivedE6, string UnitCode, long UnitFactor, decimal? UnitCount,
        bool CostUnknown);

    /// <summary>
    /// CostUnknown has a default of false, but LinesOf always passes it explicitly.
    /// </summary>
    private readonly record struct LineAmounts(long OrderedE6, long UnitCostE4, long ReceivedE6, long TotalE4,
        bool CostUnknown = false);
}
