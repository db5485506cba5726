using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The supplier-payment register, summary first and each payment's bills below it.
///
/// The head project runs over every payment: who is owed, the method, the
/// reference, how much of the payment was actually placed on bills. The bills
/// are then read in the one batch for the page rather than once a row.
///
/// A reversal is a payment of its own that points back through `reverses_uid`;
/// its allocations count negatively in a bill's net. A payment reads as voided
/// while a reversal of it exists.
/// </summary>
[EditionFeature(Feature.CreditLedger)]
public sealed class SqliteSupplierPaymentRegister : ISupplierPaymentRegister
{
    /// Net amount allocated to a bill by every payment plus any purchase
    /// return recorded against it. A reversal counts negatively.
    private const string NetAllocated =
        "(COALESCE((\n" +
        "  SELECT sum(CASE WHEN p.reverses_uid IS NULL THEN a.amount_e4 ELSE -a.amount_e4 END)\n" +
        "  FROM supplier_payment_allocation a\n" +
        "  JOIN supplier_payment p ON p.uid = a.payment_uid\n" +
        "  WHERE a.bill_uid = b.uid\n" +
        "), 0) + COALESCE((SELECT sum(r.total_e4) FROM purchase_return r WHERE r.bill_uid = b.uid), 0))";

    /// The same allocation net stopped at the payment being read: payments
    /// strictly before it, or at the same instant and not after it by uid.
    private const string NetThroughThisPayment =
        "COALESCE((\n" +
        "  SELECT sum(CASE WHEN q.reverses_uid IS NULL THEN x.amount_e4 ELSE -x.amount_e4 END)\n" +
        "  FROM supplier_payment_allocation x\n" +
        "  JOIN supplier_payment q ON q.uid = x.payment_uid\n" +
        "  WHERE x.bill_uid = b.uid\n" +
        "    AND (q.occurred_at_utc < p.occurred_at_utc\n" +
        "         OR (q.occurred_at_utc = p.occurred_at_utc AND q.uid <= p.uid))\n" +
        "), 0)";

    private const string PaymentJoins =
        "FROM supplier_payment p\n" +
        "JOIN supplier s ON s.uid = p.supplier_uid\n" +
        "LEFT JOIN financial_account a ON a.uid = p.account_uid\n" +
        "LEFT JOIN app_user u ON u.uid = p.user_uid";

    /// <summary>
    /// Column order here is positional and must match the indexes in ReadHead; inserting a column
    /// shifts every later index.
    /// </summary>
    private static readonly string PaymentColumns =
        "p.uid, p.document_number, p.supplier_uid, COALESCE(s.name, ''),\n" +
        "p.amount_e4, p.allocated_e4, p.method_name,\n" +
        "p.account_uid, COALESCE(a.name, ''), p.cash_movement_uid IS NOT NULL,\n" +
        "p.occurred_at_utc, p.business_day,\n" +
        // The short name of who recorded it.
        "COALESCE(" + SqliteStockNameDirectory.UserDisplay("u") + ", ''),\n" +
        "p.reference, p.note,\n" +
        "p.reverses_uid IS NOT NULL,\n" +
        "EXISTS (SELECT 1 FROM supplier_payment v WHERE v.reverses_uid = p.uid),\n" +
        "COALESCE((SELECT v.void_reason FROM supplier_payment v WHERE v.reverses_uid = p.uid), p.void_reason),\n" +
        "COALESCE((SELECT v.document_number FROM supplier_payment v WHERE v.reverses_uid = p.uid), ''),\n" +
        "COALESCE((SELECT o.document_number FROM supplier_payment o WHERE o.uid = p.reverses_uid), ''),\n" +
        "COALESCE(p.credit_applied, 0),\n" +
        "COALESCE((SELECT s2.business_number FROM trade_in t2 JOIN sale s2 ON s2.uid = t2.sale_uid\n" +
        "           WHERE t2.settlement_payment_uid = p.uid OR t2.payout_payment_uid = p.uid LIMIT 1), '')";

    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    public SqliteSupplierPaymentRegister(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    public IReadOnlyList<SupplierPaymentRow> Matching(SupplierPaymentFilter filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Limit is clamped to 1..201, so a zero or negative limit still returns one row and an
        // oversized one is capped at 201.
        var bound = Math.Clamp(filter.Limit, 1, 201);
        // The term is lowercased here in ASCII only, as lower() in SQL is, so matching on document
        // number or supplier name ignores ASCII case; a null term becomes empty and disables that
        // filter.
        var term = AsciiLower((filter.Term ?? string.Empty).Trim());
        string sql =
            "SELECT " + PaymentColumns + "\n" +
            PaymentJoins + "\n" +
            "WHERE (?1 = 0 OR p.supplier_uid = ?2)\n" +
            "  AND (?3 = '' OR p.method_name = ?3)\n" +
            "  AND (?4 = 0 OR p.business_day >= ?5)\n" +
            "  AND (?6 = 0 OR p.business_day <= ?7)\n" +
            "  AND (?8 = '' OR instr(lower(p.document_number), ?8) > 0 OR instr(lower(s.name), ?8) > 0)\n" +
            "ORDER BY p.occurred_at_utc DESC, p.uid DESC\n" +
            "LIMIT ?9;";
        // Heads and their bills are read inside one Read callback on the same connection, so both
        // queries see the same state.
        return writer.Read(connection =>
        {
            IReadOnlyList<SupplierPaymentRow> heads = CatalogRead.Many(connection, sql, statement =>
            {
                // Each optional filter binds a 0/1 flag next to its value, so an absent supplier
                // or date turns its clause into a no-op rather than matching a zero value.
                raw.sqlite3_bind_int(statement, 1, filter.SupplierUid.HasValue ? 1 : 0);
                CatalogRead.BindNullableUid(statement, 2, filter.SupplierUid);
                raw.sqlite3_bind_text(statement, 3, filter.Method ?? string.Empty);
                raw.sqlite3_bind_int(statement, 4, filter.From.HasValue ? 1 : 0);
                // Business days are stored as DayNumber integers, so the from/to bounds compare as
                // plain integers and both ends are inclusive.
                raw.sqlite3_bind_int(statement, 5, filter.From?.DayNumber ?? 0);
                raw.sqlite3_bind_int(statement, 6, filter.To.HasValue ? 1 : 0);
                raw.sqlite3_bind_int(statement, 7, filter.To?.DayNumber ?? 0);
                raw.sqlite3_bind_text(statement, 8, term);
                raw.sqlite3_bind_int64(statement, 9, bound);
            }, ReadHead);
            return Assemble(connection, heads);
        });
    }

    public SupplierPaymentRow? Find(Guid paymentUid)
    {
        string sql =
            "SELECT " + PaymentColumns + "\n" +
            PaymentJoins + "\n" +
            "WHERE p.uid = ?1\n" +
            "LIMIT 1;";
        IReadOnlyList<SupplierPaymentRow> rows = writer.Read(connection =>
        {
            IReadOnlyList<SupplierPaymentRow> heads = CatalogRead.Many(
                connection, sql, statement => SecurityRowStamp.BindUid(statement, 1, paymentUid), ReadHead);
            return Assemble(connection, heads);
        });
        // The query is limited to one row, so a missing uid yields null rather than an exception.
        return rows.Count > 0 ? rows[0] : null;
    }

    /// Payments that are neither reversals nor reversed, between the first and
    /// the last business day inclusive. Credit-applied clearings are excluded
    /// because they never left the cash drawer.
    public SupplierPaymentsPaid PaidBetween(DateOnly firstDay, DateOnly lastDay)
    {
        (long amountE4, int count) = writer.Read(connection =>
        {
            IReadOnlyList<(long, int)> rows = CatalogRead.Many(
                connection,
                "SELECT COALESCE(sum(p.amount_e4), 0), count(*)\n" +
                "FROM supplier_payment p\n" +
                "WHERE p.reverses_uid IS NULL\n" +
                "  AND COALESCE(p.credit_applied, 0) = 0\n" +
                "  AND p.business_day >= ?1 AND p.business_day <= ?2\n" +
                "  AND NOT EXISTS (SELECT 1 FROM supplier_payment v WHERE v.reverses_uid = p.uid);",
                statement =>
                {
                    raw.sqlite3_bind_int(statement, 1, firstDay.DayNumber);
                    raw.sqlite3_bind_int(statement, 2, lastDay.DayNumber);
                },
                statement => (raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int(statement, 1)));
            // An aggregate without GROUP BY always returns one row; the fallback only guards an
            // empty result.
            return rows.Count > 0 ? rows[0] : (0L, 0);
        });
        // The sum is in scaled units (e4), so 12345000 reads as 1234.5 in the register's currency.
        return new SupplierPaymentsPaid(Money.FromScaledUnits(amountE4, currency), count);
    }

    private IReadOnlyList<SupplierPaymentRow> Assemble(
        DatastoreConnection connection, IReadOnlyList<SupplierPaymentRow> heads)
    {
        // With no heads there is nothing to bind, and an empty IN list would be invalid SQL, so
        // return early.
        if (heads.Count == 0)
        {
            return Array.Empty<SupplierPaymentRow>();
        }
        // One numbered placeholder per head, e.g. three heads give "?1,?2,?3"; the bind loop below
        // fills them in the same order.
        string placeholders = string.Join(",", Enumerable.Range(1, heads.Count).Select(index => FormattableString.Invariant($"?{index}")));
        string sql =
            "SELECT a.payment_uid, a.bill_uid, b.document_number, b.business_day, b.total_e4, a.amount_e4,\n" +
            "       b.amount_paid_e4 + " + NetThroughThisPayment + ",\n" +
            "       b.amount_paid_e4 + " + NetAllocated + "\n" +
            "FROM supplier_payment_allocation a\n" +
            "JOIN supplier_payment p ON p.uid = a.payment_uid\n" +
            "JOIN purchase_bill b ON b.uid = a.bill_uid\n" +
            "WHERE a.payment_uid IN (" + placeholders + ")\n" +
            "ORDER BY b.due_at_utc, b.business_day, b.document_number;";
        IReadOnlyList<(Guid PaymentUid, SupplierPaymentBillLine Bill)> lines = CatalogRead.Many(
            connection, sql,
            statement =>
            {
                for (var index = 0; index < heads.Count; index++)
                {
                    SecurityRowStamp.BindUid(statement, index + 1, heads[index].PaymentUid);
                }
            },
            statement =>
            {
                var total = Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), currency);
                var allocated = Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), currency);
                // Column 6 is the bill's paid amount plus allocations up to and including this
                // payment, so a bill shows as settled on the payment that finished it, not on
                // earlier ones.
                var paid = Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 6), currency);
                // Column 7 counts every allocation and purchase return, so the outstanding figure
                // is today's balance, floored at zero; e.g. total 100, net 60 leaves 40, net 120
                // leaves 0.
                var net = Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), currency);
                return (
                    Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                    new SupplierPaymentBillLine(
                        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                        raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 3)),
                        total,
                        allocated,
                        // Settled once everything through this payment covers the bill.
                        paid >= total,
                        net >= total ? Money.Zero(currency) : total - net));
            });
        // BillDay is the bill's own date, as the bills list gives it: the day on the supplier's bill, else
        // the day its goods were received; not the day it was entered.
        Dictionary<Guid, DateOnly> dated = CatalogRead.Many(
            connection,
            "SELECT DISTINCT b.uid, COALESCE(b.bill_day, 0), b.received_at_utc FROM purchase_bill b\n" +
            "JOIN supplier_payment_allocation a ON a.bill_uid = b.uid\n" +
            "WHERE a.payment_uid IN (" + placeholders + ");",
            statement =>
            {
                for (var index = 0; index < heads.Count; index++)
                {
                    SecurityRowStamp.BindUid(statement, index + 1, heads[index].PaymentUid);
                }
            },
            statement => (Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)), Day: raw.sqlite3_column_int(statement, 1) > 0
                ? DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 1))
                : DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 2)).UtcDateTime)))
            .ToDictionary(bill => bill.Uid, bill => bill.Day);
        ILookup<Guid, SupplierPaymentBillLine> byPayment = lines.ToLookup(pair => pair.PaymentUid, pair => pair.Bill with { BillDay = dated[pair.Bill.BillUid] });
        var rows = new List<SupplierPaymentRow>();
        // Heads keep their query order; a head with no allocations gets an empty bill array from
        // the lookup rather than a missing entry.
        rows.AddRange(heads.Select(head => head with { Bills = byPayment[head.PaymentUid].ToArray() }));
        return rows;
    }

    private static string AsciiLower(string value)
    {
        return new string(value.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c).ToArray());
    }

    private SupplierPaymentRow ReadHead(sqlite3_stmt statement)
    {
        // The bill list starts empty here and is filled by Assemble; columns 20 and 21 come after
        // it because of the record's parameter order.
        return new SupplierPaymentRow(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            raw.sqlite3_column_text(statement, 1).utf8_to_string(),
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
            raw.sqlite3_column_text(statement, 3).utf8_to_string(),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), currency),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 5), currency),
            raw.sqlite3_column_text(statement, 6).utf8_to_string(),
            CatalogRead.NullableUid(statement, 7),
            raw.sqlite3_column_text(statement, 8).utf8_to_string(),
            raw.sqlite3_column_int(statement, 9) == 1,
            DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 10)),
            DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 11)),
            raw.sqlite3_column_text(statement, 12).utf8_to_string(),
            raw.sqlite3_column_text(statement, 13).utf8_to_string(),
            raw.sqlite3_column_text(statement, 14).utf8_to_string(),
            raw.sqlite3_column_int(statement, 15) == 1,
            raw.sqlite3_column_int(statement, 16) == 1,
            // A payment never voided has no reason stored, so it reads as empty.
            raw.sqlite3_column_text(statement, 17).utf8_to_string() ?? string.Empty,
            raw.sqlite3_column_text(statement, 18).utf8_to_string(),
            raw.sqlite3_column_text(statement, 19).utf8_to_string(),
            Array.Empty<SupplierPaymentBillLine>(),
            raw.sqlite3_column_int(statement, 20) == 1,
            raw.sqlite3_column_text(statement, 21).utf8_to_string());
    }
}
