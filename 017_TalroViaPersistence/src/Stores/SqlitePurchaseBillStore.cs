/*
 * Reads purchase bills and supplier payments from SQLite, each through a callback passed to the
 * writer's Read, and turns their rows into balance, listing and void records. Every bill query
 * builds its SQL from the shared fragments PaymentsNet, ReturnedAgainst, NetAllocated and
 * NotVoided, so open, paid and outstanding are judged the same way everywhere. Those fragments are
 * correlated on the alias b, so any query that embeds them must name purchase_bill as b.
 * BillColumns fixes a nine-column prefix that ReadBalance reads by ordinal, and queries that add
 * columns read them from ordinal 9 onward. The static VoidFactsOn, OutstandingOn and StatusOf take
 * a connection or a balance directly, so a caller already holding a connection can use them.
 */
using System.Globalization;

using SQLitePCL;

using TalroVia.Application.Procurement;

using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;

using TalroVia.Domain.Procurement;

using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The SQLite implementation of the purchasing ledger's two ports: the bill the
/// money is measured against and the payment that settles it.
/// </summary>
/// <remarks>
/// <b>Balances are derived, never stored.</b> What is still owed on a bill is its
/// total less what was paid on it, the payments allocated to it (net of any
/// reversal) and the goods returned against it, computed at every read.
/// </remarks>
public sealed class SqlitePurchaseBillStore : IPurchaseBillStore, ISupplierPaymentStore
{
    /// <summary>
    /// Every query runs inside this writer's Read callback, which supplies the connection the
    /// statements are prepared on.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// The queries read no currency column, so every scaled *_e4 integer is wrapped as Money in
    /// this one currency.
    /// </summary>
    private readonly Currency currency;

    /// <summary>
    /// What the payments against a bill have settled, signed: a reversal subtracts the
    /// amount its payment allocated. Correlated on the bill, so the balance is derived at
    /// every read, never stored and never summed by the caller.
    /// </summary>
    internal const string PaymentsNet =
        "COALESCE((\n"
      + "  SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)\n"
      + "  FROM supplier_payment_allocation a\n"
      + "  JOIN supplier_payment p ON p.uid = a.payment_uid\n"
      + "  WHERE a.bill_uid = b.uid\n"
      + "), 0)";

    /// <summary>
    /// Credit from returns against the bill. COALESCE turns the NULL that sum gives over no rows
    /// into 0; without it the NULL would spread through the additions and make every balance
    /// comparison fail.
    /// </summary>
    internal const string ReturnedAgainst =
        "COALESCE((SELECT sum(r.total_e4) FROM purchase_return r WHERE r.bill_uid = b.uid), 0)";

    /// <summary>
    /// The TOTAL allocated against a bill: the payments (net of any reversal) PLUS the credit
    /// its returns gave back.
    /// The outstanding balance is <c>total_e4 − (amount_paid_e4 + NetAllocated)</c>, clamped
    /// at zero.
    /// </summary>
    internal const string NetAllocated = "(" + PaymentsNet + " + " + ReturnedAgainst + ")";

    /// <summary>
    /// A single purchase_bill_void row naming the bill is enough to drop it from any query that
    /// embeds this predicate.
    /// </summary>
    internal const string NotVoided = "NOT EXISTS (SELECT 1 FROM purchase_bill_void bv WHERE bv.bill_uid = b.uid)";

    /// <summary>
    /// Ordinals 0 to 8, in the order ReadBalance reads them; column 5 is the whole allocated
    /// amount. Worked example: amount_paid_e4 200000, a 300000 payment together with its reversal,
    /// and a 100000 return give 200000 + 0 + 100000 = 300000 in column 5 and 100000 in column 8.
    /// </summary>
    private static readonly string BillColumns =
        FormattableString.Invariant(
            $"b.uid, b.supplier_uid, b.document_number, b.supplier_bill_number,\nb.total_e4, b.amount_paid_e4 + {NetAllocated}, b.business_day, b.due_at_utc,\n{ReturnedAgainst}");

    public SqlitePurchaseBillStore(DatastoreWriter writer, Currency currency)
    {
        // Only the writer is checked here; the currency is stored as passed.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <inheritdoc />
    public BillBalance? Find(Guid billUid)
    {
        // No NotVoided predicate here, so a voided bill is still found and returned with its
        // balance.
        IReadOnlyList<BillBalance> balance = this.writer.Read<IReadOnlyList<BillBalance>>(connection =>
            CatalogRead.Many(
                connection,
                FormattableString.Invariant(
                    $"SELECT {BillColumns} FROM purchase_bill b WHERE b.uid = ?1 LIMIT 1;"),
                statement => SecurityRowStamp.BindUid(statement, 1, billUid),
                this.ReadBalance));

        // No row means the uid names no bill, reported as null rather than as an empty balance.
        return balance.Count > 0 ? balance[0] : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<BillBalance> OpenBillsOf(Guid supplierUid, int limit)
    {
        // A zero or negative limit falls back to 100, so -5 and 0 both read at most 100 bills.
        int bound = limit > 0 ? limit : 100;
        // A bill is open only while its total strictly exceeds everything allocated: total 500000
        // with 500000 allocated is excluded, and with 499999 allocated it is listed.
        string sql = string.Format(
            CultureInfo.InvariantCulture,
            "SELECT {0}\n"
          + "FROM purchase_bill b\n"
          + "WHERE b.supplier_uid = ?1\n"
          + "  AND b.total_e4 > b.amount_paid_e4 + {1}\n"
          + "  AND {2}\n"
          + "ORDER BY\n"
          + "  -- BR3: the total order a payment allocates in. due_at_utc = 0 means \"due on\n"
          + "  -- receipt\", which sorts FIRST here and not last -- unlike the planner, which\n"
          + "  -- has the whole set in hand and can push undated bills behind the dated ones.\n"
          + "  -- This clause exists only to make the BOUND take the oldest debt, and the\n"
          + "  -- oldest debt is the one that has been owed longest.\n"
          + "  b.due_at_utc, b.business_day, b.document_number\n"
          + "LIMIT ?2;",
            BillColumns, NetAllocated, NotVoided);

        return this.writer.Read<IReadOnlyList<BillBalance>>(connection =>
        {
            // Both queries run on the same connection inside one Read callback, filtered on the
            // same supplier.
            IReadOnlyList<BillBalance> open = CatalogRead.Many(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, supplierUid);
                raw.sqlite3_bind_int(statement, 2, bound);
            }, this.ReadBalance);
            // Each bill is named by its own date, as the bills list shows it: the day on the supplier's
            // bill, else the day its goods were received; not the day it was entered.
            Dictionary<Guid, DateOnly> dated = CatalogRead.Many(
                connection,
                "SELECT uid, COALESCE(bill_day, 0), received_at_utc FROM purchase_bill WHERE supplier_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, supplierUid),
                statement => (Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), Day: raw.sqlite3_column_int(statement, 1) > 0
                    ? DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 1))
                    : DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 2)).UtcDateTime)))
                .ToDictionary(bill => bill.Uid, bill => bill.Day);
            // The second query loaded every bill of the supplier, open or not, so each open bill's
            // uid is present in the dictionary. The stored business_day has already fixed the SQL
            // order, so the returned list keeps that order even after BusinessDay is replaced.
            return open.Select(bill => bill with { BusinessDay = dated[bill.BillUid] }).ToList();
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<DueBill> DueBy(DateTimeOffset asOfUtc, int limit)
    {
        // Same fallback as OpenBillsOf: a non-positive limit reads at most 100 bills.
        int bound = limit > 0 ? limit : 100;

        // The supplier's primary phone rides along with its name: the flagged one first,
        // then the oldest by uid. A supplier's phones are a small set, so the correlated
        // per-row lookup is the whole cost of the phone.
        string sql = string.Format(
            CultureInfo.InvariantCulture,
            "SELECT {0},\n"
          + "       COALESCE(s.name, ''),\n"
          + "       COALESCE((\n"
          + "         SELECT ph.number FROM supplier_phone ph\n"
          + "         WHERE ph.supplier_uid = b.supplier_uid\n"
          + "         ORDER BY ph.is_primary DESC, ph.uid\n"
          + "         LIMIT 1\n"
          + "       ), '')\n"
          + "FROM purchase_bill b\n"
          + "JOIN supplier s ON s.uid = b.supplier_uid\n"
          + "WHERE b.total_e4 > b.amount_paid_e4 + {1}\n"
          + "  AND {2}\n"
          + "  AND b.due_at_utc <= ?1\n"
          + "ORDER BY b.due_at_utc, b.business_day, b.document_number\n"
          + "LIMIT ?2;",
            BillColumns, NetAllocated, NotVoided);

        // Since due_at_utc <= ?1, a bill stored with due_at_utc 0 passes for any as-of at or after
        // the Unix epoch. The inner join on supplier drops any bill whose supplier row is missing.
        return this.writer.Read<IReadOnlyList<DueBill>>(connection =>
            CatalogRead.Many(connection, sql, statement =>
            {
                // A parameter rather than a baked constant: the figure has to be the caller's
                // tick, the way a sale stamps its receipt.
                raw.sqlite3_bind_int64(statement, 1, asOfUtc.ToUnixTimeSeconds());
                // Columns 9 and 10 follow the BillColumns prefix: the supplier name, then the
                // phone, each '' when absent.
                raw.sqlite3_bind_int(statement, 2, bound);
            }, statement => new DueBill(
                this.ReadBalance(statement),
                raw.sqlite3_column_text(statement, 9).utf8_to_string(),
                raw.sqlite3_column_text(statement, 10).utf8_to_string())));
    }

    /// <inheritdoc />
    public IReadOnlyList<SupplierPaymentSummary> RecentFor(Guid supplierUid, int limit)
    {
        // Payments default to at most 50 rows when the limit is zero or negative.
        int bound = limit > 0 ? limit : 50;
        // The ledger's own columns, not the balance reader's: a payment has no business day
        // or due date.
        return this.writer.Read<IReadOnlyList<SupplierPaymentSummary>>(connection =>
            CatalogRead.Many(
                connection,
                "SELECT p.uid, p.document_number, p.amount_e4, p.method_name, p.occurred_at_utc,\n"
                + "       p.reverses_uid IS NOT NULL,\n"
                + "       EXISTS (SELECT 1 FROM supplier_payment v WHERE v.reverses_uid = p.uid),\n"
                + "       COALESCE(p.credit_applied, 0)\n"
                + "FROM supplier_payment p\n"
                + "WHERE p.supplier_uid = ?1\n"
                + "ORDER BY p.occurred_at_utc DESC, p.uid DESC\n"
                + "LIMIT ?2;",
                statement =>
                {
                    // Newest first, with uid DESC deciding between payments stamped in the same
                    // second. Column 5 marks a reversal row, and column 6 marks a payment that
                    // some other row reverses. Column 7 maps a NULL credit_applied to 0; because
                    // the reader compares with == 1, any value other than 1 reads as false.
                    SecurityRowStamp.BindUid(statement, 1, supplierUid);
                    raw.sqlite3_bind_int(statement, 2, bound);
                },
                statement => new SupplierPaymentSummary(
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    raw.sqlite3_column_text(statement, 1).utf8_to_string(),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), this.currency),
                    raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                    DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 4)),
                    raw.sqlite3_column_int(statement, 5) == 1,
                    raw.sqlite3_column_int(statement, 6) == 1,
                    raw.sqlite3_column_int(statement, 7) == 1)));
    }

    /// <inheritdoc />
    public IReadOnlyList<ListedBill> Matching(BillQuery query, DateTimeOffset asOfUtc)
    {
        // A non-positive query limit falls back to 100 rows.
        int bound = query.Limit > 0 ? query.Limit : 100;

        // The status filter restates StatusOf's grading as SQL predicates.
        const int AnyStatus = 1;
        // Each optional filter pairs a flag parameter with a value, so ?1 = 0 switches off the
        // supplier test and one statement serves every query shape. The status branches grade
        // paid-ness on PaymentsNet, and open-ness on NetAllocated, which includes returns. Worked
        // example: total 1000000, no payments, a 400000 return gives 0 from PaymentsNet, so the
        // Unpaid branch passes with 600000 still outstanding. Rows come newest first by
        // occurred_at_utc.
        string sql = string.Format(
            CultureInfo.InvariantCulture,
            "SELECT {0},\n"
          + "       COALESCE(s.name, ''),\n"
          + "       CASE WHEN v.uid IS NULL THEN 0 ELSE 1 END\n"
          + "FROM purchase_bill b\n"
          + "JOIN supplier s ON s.uid = b.supplier_uid\n"
          + "LEFT JOIN purchase_bill_void v ON v.bill_uid = b.uid\n"
          + "WHERE (?1 = 0 OR b.supplier_uid = ?2)\n"
          + "  AND (?3 = 0 OR b.business_day >= ?4)\n"
          + "  AND (?5 = 0 OR b.business_day <= ?6)\n"
          + "  AND (?7 = 0 OR b.total_e4 >= ?8)\n"
          + "  AND (\n"
          + "        ?9 = {1}\n"
          + "     OR (?9 = {2} AND v.uid IS NOT NULL)\n"
          + "     OR (?9 = {3}\n"
          + "         AND v.uid IS NULL\n"
          + "         AND b.amount_paid_e4 + {4} = 0\n"
          + "         AND b.total_e4 > b.amount_paid_e4 + {5})\n"
          + "     OR (?9 = {6}\n"
          + "         AND v.uid IS NULL\n"
          + "         AND b.amount_paid_e4 + {7} > 0\n"
          + "         AND b.total_e4 > b.amount_paid_e4 + {8})\n"
          + "     OR (?9 = {9}\n"
          + "         AND v.uid IS NULL\n"
          + "         AND b.total_e4 <= b.amount_paid_e4 + {10})\n"
          + "     OR (?9 = {11}\n"
          + "         AND v.uid IS NULL\n"
          + "         AND b.total_e4 > b.amount_paid_e4 + {12}\n"
          + "         AND b.due_at_utc > 0\n"
          + "         AND b.due_at_utc < ?10)\n"
          + "      )\n"
          + "ORDER BY b.occurred_at_utc DESC, b.uid DESC\n"
          + "LIMIT ?11;",
            BillColumns,
            AnyStatus,
            (int)BillStatus.Voided,
            (int)BillStatus.Unpaid, PaymentsNet, NetAllocated,
            (int)BillStatus.PartiallyPaid, PaymentsNet, NetAllocated,
            (int)BillStatus.Paid, NetAllocated,
            (int)BillStatus.Overdue, NetAllocated);

        return this.writer.Read<IReadOnlyList<ListedBill>>(connection =>
            CatalogRead.Many(connection, sql, statement =>
            {
                // Every parameter is bound even when its filter is off: Guid.Empty and 0 stand in,
                // and the paired flag keeps them from being tested.
                SecurityRowStamp.BindUid(statement, 2, query.SupplierUid);
                raw.sqlite3_bind_int(statement, 1, query.SupplierUid == Guid.Empty ? 0 : 1);
                raw.sqlite3_bind_int(statement, 3, query.From is null ? 0 : 1);
                // Dates are compared as day numbers, the same encoding ReadBalance reads back with
                // DateOnly.FromDayNumber.
                raw.sqlite3_bind_int(statement, 4, query.From.HasValue ? query.From.Value.DayNumber : 0);
                raw.sqlite3_bind_int(statement, 5, query.To is null ? 0 : 1);
                raw.sqlite3_bind_int(statement, 6, query.To.HasValue ? query.To.Value.DayNumber : 0);
                raw.sqlite3_bind_int(statement, 7, query.MinimumTotal is null ? 0 : 1);
                raw.sqlite3_bind_int64(statement, 8, query.MinimumTotal is { } low ? low.ScaledUnits : 0);
                raw.sqlite3_bind_int(statement, 9, (int)query.Status);
                // The same as-of instant drives the SQL Overdue branch here and the StatusOf and
                // DaysOverdue calls below, so the filter and the reported grade use one clock.
                raw.sqlite3_bind_int64(statement, 10, asOfUtc.ToUnixTimeSeconds());
                raw.sqlite3_bind_int(statement, 11, bound);
            }, statement =>
            {
                // ReadBalance takes columns 0 to 8; this query adds the supplier name at 9 and the
                // void flag at 10.
                BillBalance balance = this.ReadBalance(statement);
                bool voided = raw.sqlite3_column_int(statement, 10) == 1;

                // The status reported for each row is graded in C# by StatusOf, separately from
                // the SQL filter that selected the row.
                return new ListedBill(
                    balance,
                    raw.sqlite3_column_text(statement, 9).utf8_to_string(),
                    StatusOf(balance, voided, asOfUtc),
                    balance.DaysOverdue(asOfUtc));
            }));
    }

    /// <inheritdoc />
    public BillVoidFacts? VoidFactsOf(Guid billUid)
        => this.writer.Read<BillVoidFacts?>(connection => VoidFactsOn(connection, billUid, this.currency));

    /// <summary>
    /// Static so a caller can run it on a connection it already holds. No NotVoided predicate, so a
    /// voided bill still yields facts, with its void flag set.
    /// </summary>
    internal static BillVoidFacts? VoidFactsOn(DatastoreConnection connection, Guid billUid, Currency currency)
    {
        // Column 7 is the document number of the earliest allocated payment that is neither a
        // reversal nor reversed, or '' when there is none. Column 10 is the business number of a
        // sale linked through trade_in, or '' when there is none. The constructor takes the void
        // flag and that payment number before the paid amount, so column 5 is read after columns 6
        // and 7; keep the ordinals in step with the BillVoidFacts parameter order.
        IReadOnlyList<BillVoidFacts> rows = CatalogRead.Many(
            connection,
            "SELECT b.uid, b.supplier_uid, b.location_uid, b.document_number, b.total_e4,\n"
          + "       b.amount_paid_e4,\n"
          + "       CASE WHEN v.uid IS NULL THEN 0 ELSE 1 END,\n"
          + "       COALESCE((\n"
          + "         SELECT p.document_number\n"
          + "         FROM supplier_payment_allocation a\n"
          + "         JOIN supplier_payment p ON p.uid = a.payment_uid\n"
          + "         WHERE a.bill_uid = b.uid AND p.reverses_uid IS NULL\n"
          + "           AND NOT EXISTS (\n"
          + "             SELECT 1 FROM supplier_payment r WHERE r.reverses_uid = p.uid)\n"
          + "         ORDER BY p.occurred_at_utc\n"
          + "         LIMIT 1\n"
          + "       ), ''),\n"
          + "       EXISTS (SELECT 1 FROM purchase_return r WHERE r.bill_uid = b.uid),\n"
          + "       b.stock_moved_by,\n"
          + "       COALESCE((SELECT s2.business_number FROM trade_in t2 JOIN sale s2 ON s2.uid = t2.sale_uid WHERE t2.bill_uid = b.uid LIMIT 1), '')\n"
          + "FROM purchase_bill b\n"
          + "LEFT JOIN purchase_bill_void v ON v.bill_uid = b.uid\n"
          + "WHERE b.uid = ?1\n"
          + "LIMIT 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, billUid),
            statement => new BillVoidFacts(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                raw.sqlite3_column_text(statement, 3).utf8_to_string(),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), currency),
                raw.sqlite3_column_int(statement, 6) == 1,
                raw.sqlite3_column_text(statement, 7).utf8_to_string(),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), currency),
                raw.sqlite3_column_int(statement, 8) == 1,
                (BillStockSource)raw.sqlite3_column_int(statement, 9),
                raw.sqlite3_column_text(statement, 10).utf8_to_string()));

        // At most one row comes back because of LIMIT 1 on the bill uid.
        return rows.Count > 0 ? rows[0] : null;
    }

    /// <summary>The outstanding balance on a bill, derived from the same totals the bill reads select,
    /// or <c>null</c> when the bill does not exist or is voided -- so a caller refuses on absence
    /// rather than treating a missing bill as settled.</summary>
    internal static Money? OutstandingOn(DatastoreConnection connection, Guid billUid, Currency currency)
    {
        // Allocation net of reversal, so un-recording a payment restores what the bill still owes.
        IReadOnlyList<(long Total, long Allocated)> rows = CatalogRead.Many(
            connection,
            string.Format(
                CultureInfo.InvariantCulture,
                "SELECT b.total_e4, b.amount_paid_e4 + {0}\n"
              + "FROM purchase_bill b\n"
              + "WHERE b.uid = ?1 AND {1}\n"
              + "LIMIT 1;",
                NetAllocated, NotVoided),
            statement => SecurityRowStamp.BindUid(statement, 1, billUid),
            statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1)));

        // The bill is missing or has a void row; NotVoided in the WHERE makes both look the same
        // here.
        if (rows.Count == 0)
        {
            return null;
        }

        long total = rows[0].Total;
        long allocated = rows[0].Allocated;
        // Clamped at zero: total 500000 with 650000 allocated owes 0, and with 200000 allocated
        // owes 300000.
        return Money.FromScaledUnits(allocated >= total ? 0 : total - allocated, currency);
    }

    /// <summary>
    /// The checks run in a fixed precedence: voided, then Paid, then Overdue, then partially paid
    /// or unpaid. Each earlier grade hides the later ones.
    /// </summary>
    internal static BillStatus StatusOf(
        BillBalance balance, bool voided, DateTimeOffset asOfUtc, Money? paidByPayments = null)
    {
        // A voided bill is graded Voided whatever its balance or due date.
        if (voided)
        {
            return BillStatus.Voided;
        }

        // This runs before the overdue check, so a balance that is not open is graded Paid even
        // when its due date has passed.
        if (!balance.IsOpen)
        {
            return BillStatus.Paid;
        }

        // Overdue outranks any payment state, so a part-paid bill past its due date is graded
        // Overdue.
        if (balance.DaysOverdue(asOfUtc) > 0)
        {
            return BillStatus.Overdue;
        }

        // Payment state is orthogonal to the calendar. Without an explicit figure
        // the balance's own payments decide.
        return (paidByPayments ?? balance.PaidByPayments).ScaledUnits > 0
            ? BillStatus.PartiallyPaid
            : BillStatus.Unpaid;
    }

    /// <summary>
    /// Relies on the BillColumns ordinals 0 to 8; a query that selects anything before that prefix
    /// would shift every field read here.
    /// </summary>
    private BillBalance ReadBalance(sqlite3_stmt statement)
    {
        // A stored 0 is read as no due date and becomes null rather than the Unix epoch.
        long dueAt = raw.sqlite3_column_int64(statement, 7);

        return new BillBalance(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
            raw.sqlite3_column_text(statement, 2).utf8_to_string(),
            raw.sqlite3_column_text(statement, 3).utf8_to_string(),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), this.currency),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), this.currency),
            DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 6)),
            dueAt == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(dueAt),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 8), this.currency));
    }
}
