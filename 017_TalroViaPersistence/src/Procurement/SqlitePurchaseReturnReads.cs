/*
 * Reads purchase returns from SQLite for one branch. It serves three reads: a filtered, paged list
 * with two money totals, a single return's header and lines, and the non-voided bills of a
 * supplier that a return can be raised against. Each read runs its SQL inside one writer.Read
 * callback and collects raw scaled integers (money ×10⁴, quantity ×10⁶, epoch seconds, day
 * numbers). Those integers are turned into Money and Quantity only after the callback returns,
 * using the session currency and the units from the product query. The list fetches each return's
 * first line in a second, batched query and merges it into the page rows before conversion.
 */
using System.Collections.Generic;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// The SQLite read side of Purchase Returns, browse. Branch-scoped like every purchase surface.
/// Rows and the detail read in priced units, a bill return echoing the bill line, so the printed
/// document reads the exact unit the original purchase used.
/// </summary>
[EditionFeature(Feature.Returns)]
public sealed class SqlitePurchaseReturnReads : IPurchaseReturnReads
{
    /// <summary>
    /// Owns the connection for every read; each public method does all its SQL inside one Read
    /// callback.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Supplies units for quantity conversion; a product it cannot find makes UnitOf throw, which
    /// fails the whole List or Find call.
    /// </summary>
    private readonly IStockedProductQuery products;
    private readonly Currency currency;
    /// <summary>
    /// List and BillsOf filter on this branch, while Find looks a return up by its uid alone.
    /// </summary>
    private readonly Guid branchUid;

    /// <summary>The SQLite purchase-return reads over the shared store, in the session's currency.</summary>
    public SqlitePurchaseReturnReads(
        DatastoreWriter writer, IStockedProductQuery products, Currency currency, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(products);
        this.writer = writer;
        this.products = products;
        this.currency = currency;
        this.branchUid = branchUid;
    }

    /// <inheritdoc />
    public PurchaseReturnListPage List(PurchaseReturnQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        SqlArguments arguments = new();
        // The branch condition is always first, so the WHERE text built later is never empty. Each
        // arguments.Add call records a value and returns the placeholder text spliced into the
        // condition, which keeps conditions and bound values paired in order.
        List<string> conditions = ["r.branch_uid = " + arguments.Add(this.branchUid)];
        if (query.SupplierUid is { } supplierUid)
        {
            conditions.Add("r.supplier_uid = " + arguments.Add(supplierUid));
        }

        // A null or whitespace-only reason adds no filter; otherwise the trimmed text must equal
        // the stored reason exactly.
        string reason = (query.Reason ?? string.Empty).Trim();
        if (reason.Length > 0)
        {
            conditions.Add("r.reason = " + arguments.Add(reason));
        }

        if (query.From is { } from)
        {
            // Both date bounds are inclusive and compared as day numbers, so a From later than To
            // matches no rows.
            conditions.Add("r.business_day >= " + arguments.Add(from.DayNumber));
        }

        if (query.To is { } to)
        {
            conditions.Add("r.business_day <= " + arguments.Add(to.DayNumber));
        }

        string search = (query.Search ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            // One bound value is referenced three times. The search matches, case-insensitively
            // via lower(), a substring of the document number, the supplier display name (the
            // name, or the primary phone when the name is empty), or any line's product name. For
            // example, "ab" matches document number "PR-AB12".
            string needle = arguments.Add(search);
            conditions.Add(
                "(instr(lower(r.document_number), lower(" + needle + ")) > 0 OR "
                + "instr(lower((CASE WHEN s.name <> '' THEN s.name\n      "
                + "ELSE COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid\n                      "
                + "ORDER BY p.is_primary DESC LIMIT 1), '') END)), lower(" + needle + ")) > 0 OR "
                + "EXISTS (SELECT 1 FROM purchase_return_line sl JOIN product sp ON sp.uid = sl.product_uid "
                + "WHERE sl.return_uid = r.uid AND instr(lower(sp.name), lower(" + needle + ")) > 0))");
        }

        string where = " WHERE " + string.Join(" AND ", conditions);
        // Keeps the page size between 1 and 500 (0 becomes 1, 1000 becomes 500); a negative offset
        // becomes 0.
        int limit = Math.Clamp(query.Limit, 1, 500);
        int offset = Math.Max(0, query.Offset);
        string user = SqliteStockNameDirectory.UserDisplay("u");
        // The month tile uses its own arguments and ignores every list filter except the branch.
        // It has only a lower bound at MonthFrom, so it covers every return dated on or after that
        // day.
        SqlArguments tileArguments = new();
        string tileWhere = " WHERE r.branch_uid = " + tileArguments.Add(this.branchUid)
            + " AND r.business_day >= " + tileArguments.Add(query.MonthFrom.DayNumber);

        (List<HeaderRow> rows, int count, long monthSum, int monthRows, long listed) = this.writer.Read(connection =>
        {
            // The count repeats the page's join and WHERE so it agrees with the filtered rows. The
            // supplier join is needed because the search condition refers to s. No row yields 0.
            long total = Scalar(
                connection,
                "SELECT count(*) FROM purchase_return r JOIN supplier s ON s.uid = r.supplier_uid" + where
                    + ";",
                arguments) ?? 0;
            List<HeaderRow> page = [];
            // Newest first, with business_number breaking ties between returns that share a
            // timestamp. limit and offset are already clamped integers and are formatted
            // invariantly into the SQL.
            SqlitePurchaseOrderReads.Read(
                connection,
                FormattableString.Invariant($"""
                    SELECT r.uid, r.document_number, r.supplier_uid, {"(CASE WHEN s.name <> '' THEN s.name\n      ELSE COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid\n                      ORDER BY p.is_primary DESC LIMIT 1), '') END)"}, r.bill_uid,
                           COALESCE(b.document_number, ''), r.reason, r.occurred_at_utc, r.total_e4, {user},
                           (SELECT count(*) FROM purchase_return_line l WHERE l.return_uid = r.uid)
                    FROM purchase_return r
                    JOIN supplier s ON s.uid = r.supplier_uid
                    LEFT JOIN purchase_bill b ON b.uid = r.bill_uid
                    LEFT JOIN app_user u ON u.uid = r.user_uid
                    {where}
                    ORDER BY r.occurred_at_utc DESC, r.business_number DESC
                    LIMIT {limit} OFFSET {offset};
                    """),
                arguments,
                statement => page.Add(new HeaderRow(
                    ProcurementRead.Uid(statement, 0),
                    ProcurementRead.Text(statement, 1),
                    ProcurementRead.Uid(statement, 2),
                    ProcurementRead.Text(statement, 3),
                    ProcurementRead.Uid(statement, 4),
                    ProcurementRead.Text(statement, 5),
                    ProcurementRead.Text(statement, 6),
                    raw.sqlite3_column_int64(statement, 7),
                    raw.sqlite3_column_int64(statement, 8),
                    ProcurementRead.Text(statement, 9),
                    raw.sqlite3_column_int(statement, 10))));
            long monthSum = 0;
            int monthRows = 0;
            SqlitePurchaseOrderReads.Read(
                connection,
                "SELECT r.total_e4 FROM purchase_return r" + tileWhere + ";",
                tileArguments,
                statement =>
                {
                    // checked makes an overflowing total throw OverflowException instead of
                    // wrapping to a wrong sum.
                    monthSum = checked(monthSum + raw.sqlite3_column_int64(statement, 0));
                    monthRows++;
                });
            long listed = 0;
            // Sums totals over every filtered row, not just the current page, so the figure stays
            // the same while paging.
            SqlitePurchaseOrderReads.Read(
                connection,
                "SELECT r.total_e4 FROM purchase_return r JOIN supplier s ON s.uid = r.supplier_uid" + where + ";",
                arguments,
                statement => listed = checked(listed + raw.sqlite3_column_int64(statement, 0)));
            // One batched query fetches first lines for the page's returns only, rather than one
            // query per row.
            Dictionary<Guid, FirstLine> firsts = FirstLines(
                connection, [.. page.Select(header => header.Uid)]);
            for (int index = 0; index < page.Count; index++)
            {
                // Returns with no line numbered 1 keep First as null.
                if (firsts.TryGetValue(page[index].Uid, out FirstLine first))
                {
                    page[index] = page[index] with { First = first };
                }
            }

            // The count is narrowed from long to int for the page result.
            return (page, (int)total, monthSum, monthRows, listed);
        });

        List<PurchaseReturnRow> built = [];
        foreach (HeaderRow row in rows)
        {
            // A missing first line becomes an empty product uid and name, and the quantity below
            // is then left at default instead of calling UnitOf.
            FirstLine first = row.First ?? new FirstLine(Guid.Empty, string.Empty, 0);
            built.Add(new PurchaseReturnRow(
                row.Uid,
                row.Number,
                row.Supplier,
                row.SupplierName,
                row.Bill,
                row.BillNumber,
                row.Reason,
                DateTimeOffset.FromUnixTimeSeconds(row.OccurredAtUtc),
                Money.FromScaledUnits(row.TotalE4, this.currency),
                row.ByName,
                row.LineCount,
                first.ProductName,
                first.ProductUid == Guid.Empty
                    ? default
                    : Quantity.FromScaledUnits(first.QuantityE6, this.UnitOf(first.ProductUid)),
                Math.Max(0, row.LineCount - 1)));
        }

        return new PurchaseReturnListPage(
            built,
            count,
            new PurchaseReturnTiles(
                Money.FromScaledUnits(monthSum, this.currency),
                monthRows),
            Money.FromScaledUnits(listed, this.currency));
    }

    /// <inheritdoc />
    public PurchaseReturnDetail Find(Guid returnUid)
    {
        string user = SqliteStockNameDirectory.UserDisplay("u");
        (Header header, List<LineRow> lines) = this.writer.Read(connection =>
        {
            // found stays null when no return has this uid, and the line query is then skipped.
            Header? found = null;
            SqlitePurchaseOrderReads.Read(
                connection,
                FormattableString.Invariant($"""
                    SELECT r.uid, r.document_number, r.supplier_uid, {"(CASE WHEN s.name <> '' THEN s.name\n      ELSE COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid\n                      ORDER BY p.is_primary DESC LIMIT 1), '') END)"},
                           COALESCE((SELECT p.number FROM supplier_phone p WHERE p.supplier_uid = s.uid
                                      ORDER BY p.is_primary DESC LIMIT 1), ''),
                           r.bill_uid, COALESCE(b.document_number, ''), COALESCE(b.business_day, r.business_day),
                           r.reason, r.note, r.total_e4, r.occurred_at_utc, r.business_day, {user}
                    FROM purchase_return r
                    JOIN supplier s ON s.uid = r.supplier_uid
                    LEFT JOIN purchase_bill b ON b.uid = r.bill_uid
                    LEFT JOIN app_user u ON u.uid = r.user_uid
                    WHERE r.uid = ?1;
                    """),
                statement => SecurityRowStamp.BindUid(statement, 1, returnUid),
                statement => found = new Header(
                    ProcurementRead.Uid(statement, 0),
                    ProcurementRead.Text(statement, 1),
                    ProcurementRead.Uid(statement, 2),
                    ProcurementRead.Text(statement, 3),
                    ProcurementRead.Text(statement, 4),
                    ProcurementRead.Uid(statement, 5),
                    ProcurementRead.Text(statement, 6),
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 7)),
                    ProcurementRead.Text(statement, 8),
                    ProcurementRead.Text(statement, 9),
                    raw.sqlite3_column_int64(statement, 10),
                    raw.sqlite3_column_int64(statement, 11),
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 12)),
                    ProcurementRead.Text(statement, 13)));

            List<LineRow> detail = [];
            if (found is not null)
            {
                // Unit code and factor come from the linked bill line through a left join. Device
                // codes are joined with ", " in their stored position order, or become an empty
                // string when there are none.
                SqlitePurchaseOrderReads.Read(
                    connection,
                    """
                    SELECT l.uid, l.line_no, l.product_uid, COALESCE(p.name, ''), l.quantity_e6, l.unit_cost_e4, l.line_total_e4,
                           bl.unit_code, bl.unit_factor,
                           COALESCE((SELECT group_concat(c.code, ', ') FROM
                                       (SELECT code FROM serial_code WHERE serial_uid = l.serial_uid ORDER BY position) c), '')
                    FROM purchase_return_line l
                    LEFT JOIN product p ON p.uid = l.product_uid
                    LEFT JOIN purchase_bill_line bl ON bl.uid = l.bill_line_uid
                    WHERE l.return_uid = ?1
                    ORDER BY l.line_no;
                    """,
                    statement => SecurityRowStamp.BindUid(statement, 1, returnUid),
                    statement => detail.Add(new LineRow(
                        ProcurementRead.Uid(statement, 0),
                        raw.sqlite3_column_int(statement, 1),
                        ProcurementRead.Uid(statement, 2),
                        ProcurementRead.Text(statement, 3),
                        raw.sqlite3_column_int64(statement, 4),
                        raw.sqlite3_column_int64(statement, 5),
                        raw.sqlite3_column_int64(statement, 6),
                        PackedLineColumns.Code(statement, 7),
                        PackedLineColumns.Factor(statement, 8),
                        ProcurementRead.Text(statement, 9))));
            }

            return (found, detail);
        });

        if (header is null)
        {
            // An unknown uid returns null through the non-nullable return type.
            return null!;
        }

        // Quantities use the product's base unit, while ReturnedAs adds the bill's pack unit when
        // one applies.
        List<PurchaseReturnLineView> built =
        [
            .. lines.Select(line => new PurchaseReturnLineView(
                line.Uid,
                line.LineNo,
                line.ProductUid,
                line.ProductName,
                Quantity.FromScaledUnits(line.QuantityE6, this.UnitOf(line.ProductUid)),
                Money.FromScaledUnits(line.UnitCostE4, this.currency),
                Money.FromScaledUnits(line.LineTotalE4, this.currency),
                this.ReturnedAs(line),
                line.DeviceCodes.Length > 0 ? [line.DeviceCodes] : null)),
        ];
        return new PurchaseReturnDetail(
            header.Uid,
            header.Number,
            header.Supplier,
            header.SupplierName,
            header.SupplierPhone,
            header.Bill,
            header.BillNumber,
            header.BillDay,
            header.Reason,
            header.Note,
            Money.FromScaledUnits(header.TotalE4, this.currency),
            DateTimeOffset.FromUnixTimeSeconds(header.OccurredAtUtc),
            header.BusinessDay,
            header.ByName,
            built);
    }

    /// <inheritdoc />
    public IReadOnlyList<ReturnableBillChoice> BillsOf(Guid supplierUid, int limit)
    {
        // Keeps the choice count between 1 and 200; a limit of 0 still returns up to one bill.
        int bound = Math.Clamp(limit, 1, 200);
        return this.writer.Read<IReadOnlyList<ReturnableBillChoice>>(connection =>
        {
            List<ReturnableBillChoice> found = [];
            // Only this branch's bills are offered, and any bill with a purchase_bill_void row is
            // excluded. Newest bills come first.
            SqlitePurchaseOrderReads.Read(
                connection,
                FormattableString.Invariant($"""
                    SELECT b.uid, b.document_number, b.supplier_bill_number, b.business_day, b.total_e4
                    FROM purchase_bill b
                    WHERE b.supplier_uid = ?1
                      AND b.branch_uid = ?2
                      AND NOT EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid)
                    ORDER BY b.occurred_at_utc DESC, b.business_number DESC
                    LIMIT {bound};
                    """),
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, supplierUid);
                    SecurityRowStamp.BindUid(statement, 2, this.branchUid);
                },
                statement => found.Add(new ReturnableBillChoice(
                    ProcurementRead.Uid(statement, 0),
                    ProcurementRead.Text(statement, 1),
                    ProcurementRead.Text(statement, 2),
                    DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 3)),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), this.currency))));
            return found;
        });
    }

    /// <summary>
    /// Maps each return uid to its line numbered 1, which is what the list shows as the first line.
    /// </summary>
    private static Dictionary<Guid, FirstLine> FirstLines(DatastoreConnection connection, IReadOnlyList<Guid> returns)
    {
        Dictionary<Guid, FirstLine> firsts = [];
        // An empty page skips the query and returns an empty map.
        if (returns.Count == 0)
        {
            return firsts;
        }

        SqlArguments arguments = new();
        // Each uid gets its own placeholder, so the IN list grows with the page size (at most 500
        // after clamping).
        string list = string.Join(",", returns.Select(uid => arguments.Add(uid)));
        SqlitePurchaseOrderReads.Read(
            connection,
            FormattableString.Invariant($"""
                SELECT l.return_uid, l.product_uid, COALESCE(p.name, ''), l.quantity_e6
                FROM purchase_return_line l
                LEFT JOIN product p ON p.uid = l.product_uid
                WHERE l.return_uid IN ({list}) AND l.line_no = 1;
                """),
            arguments,
            statement => firsts[ProcurementRead.Uid(statement, 0)] = new FirstLine(
                ProcurementRead.Uid(statement, 1),
                ProcurementRead.Text(statement, 2),
                raw.sqlite3_column_int64(statement, 3)));
        // Returns without a line numbered 1 are absent from the map; if two such lines exist, the
        // last one read wins.
        return firsts;
    }

    /// <summary>
    /// Prepares the SQL, binds the arguments and steps once, returning the first column of the
    /// first row or null when there is no row. The finally block finalizes the statement even when
    /// binding or stepping throws.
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
            _ = raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>The unit a return line was originally written in, echoed from the purchase bill.</summary>
    private WrittenPack ReturnedAs(LineRow line)
        => PackedLines.IsOwnUnit(line.UnitCode) || line.UnitFactor < 2
            ? WrittenPack.None
            : PackedLines.TryExpress(line.QuantityE6, line.UnitFactor, out decimal n)
                ? new WrittenPack(line.UnitCode, line.UnitFactor, n, this.products.Find(line.ProductUid)?.ProductUnit)
                : WrittenPack.None;

    /// <summary>
    /// Resolves a product's base unit. A missing product throws an InvalidOperationException
    /// carrying the product uid, rather than returning a quantity without a unit.
    /// </summary>
    private Unit UnitOf(Guid productUid)
        => this.products.Find(productUid)?.BaseUnit
            ?? throw new InvalidOperationException(FormattableString.Invariant(
                $"Product {productUid} on a purchase return does not exist (X-INT-03)."));

    /// <summary>
    /// A return's first line: its product and its quantity in millionths of the base unit.
    /// </summary>
    private readonly record struct FirstLine(Guid ProductUid, string ProductName, long QuantityE6);

    /// <summary>
    /// Raw list columns as read, with money in ten-thousandths and time in Unix seconds; List
    /// converts them after the read.
    /// </summary>
    private sealed record HeaderRow(
        Guid Uid,
        string Number,
        Guid Supplier,
        string SupplierName,
        Guid Bill,
        string BillNumber,
        string Reason,
        long OccurredAtUtc,
        long TotalE4,
        string ByName,
        int LineCount)
    {
        /// <summary>
        /// Set after construction with a with expression once the batched first-line query has run.
        /// </summary>
        public FirstLine? First { get; init; }
    }

    /// <summary>
    /// Raw detail header. BillDay already holds the return's own day when no bill is linked.
    /// </summary>
    private sealed record Header(
        Guid Uid,
        string Number,
        Guid Supplier,
        string SupplierName,
        string SupplierPhone,
        Guid Bill,
        string BillNumber,
        DateOnly BillDay,
        string Reason,
        string Note,
        long TotalE4,
        long OccurredAtUtc,
        DateOnly BusinessDay,
        string ByName);

    /// <summary>
    /// Raw detail line. UnitCode and UnitFactor come from the bill line and feed ReturnedAs;
    /// DeviceCodes is the joined serial text.
    /// </summary>
    private sealed record LineRow(
        Guid Uid,
        int LineNo,
        Guid ProductUid,
        string ProductName,
        long QuantityE6,
        long UnitCostE4,
        long LineTotalE4,
        string UnitCode,
        long UnitFactor,
        string DeviceCodes);
}
