/*
 * Builds one page of a customer's ledger memos from three queries run inside one writer read:
 * sales with their summed payments, returns with a refunded amount, and purchase bills from linked
 * suppliers. Each query gets the same customer, optional time window and row cap. Read merges the
 * results, sorts them by time and then document uid, and cuts the page. Row readers turn scaled
 * integers into Money in the store's currency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Customers;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Sales;
using static TalroVia.Persistence.Sales.ReturnStanding;

namespace TalroVia.Persistence.Stores;

// SqliteCustomerOtherLines — the ledger's second half. Sales (minus credit-ledger payment rows),
// returns (refunded portion) and supplier bills whose supplier is linked to the customer. A take
// overshooting the filtered set is reported through AnyBeyond.
public sealed class SqliteCustomerOtherLines : ICustomerOtherLines
{
    private readonly DatastoreWriter writer;
    private readonly Currency currency;

    public SqliteCustomerOtherLines(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    public (IReadOnlyList<KhataMemo> Memos, bool HasMore) Read(
        Guid customerUid, DateTimeOffset? since, DateTimeOffset? until, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        // Each query fetches one row past the page so that overflow shows up; a limit of 50 gives
        // a ceiling of 51.
        var ceiling = limit + 1;
        var all = new List<KhataMemo>();
        writer.Read(connection =>
        {
            // The three lists are gathered into all as a side effect, and the callback returns 0
            // only because Read expects a result.
            all.AddRange(CatalogRead.Many(connection, SaleSql, Bind(customerUid, since, until, ceiling), Sale));
            all.AddRange(CatalogRead.Many(connection, ReturnSql, Bind(customerUid, since, until, ceiling), Return));
            all.AddRange(CatalogRead.Many(connection, BillSql, Bind(customerUid, since, until, ceiling), Bill));
            return 0;
        });
        // Example: with limit 50, 30 sales, 15 returns and 10 bills give 55 rows, so the first 50
        // come back with HasMore true; 40 rows in total come back whole with false.
        var ordered = all.OrderBy(memo => memo.OccurredAtUtc).ThenBy(memo => memo.DocumentUid).ToArray();
        return ordered.Length > limit ? (ordered[..limit], true) : (ordered, false);
    }

    private static Action<SQLitePCL.sqlite3_stmt> Bind(
        Guid customerUid, DateTimeOffset? since, DateTimeOffset? until, int ceiling) =>
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, customerUid);
            // A null bound is sent as 0, and each query's (?n = 0 OR ...) test treats 0 as no
            // limit on that side.
            SQLitePCL.raw.sqlite3_bind_int64(statement, 2, Microseconds(since));
            SQLitePCL.raw.sqlite3_bind_int64(statement, 3, Microseconds(until));
            SQLitePCL.raw.sqlite3_bind_int(statement, 4, ceiling);
        };

    /// <summary>
    /// The value goes through whole milliseconds, so finer ticks are dropped: 2,500 ms becomes
    /// 2,500,000.
    /// </summary>
    private static long Microseconds(DateTimeOffset? instant) =>
        instant is null ? 0 : instant.Value.ToUnixTimeMilliseconds() * 1000L;

    /// <summary>
    /// Dividing by 1000 brings the stored value back to milliseconds, so memo times have
    /// millisecond precision.
    /// </summary>
    private static DateTimeOffset At(SQLitePCL.sqlite3_stmt statement, int column) =>
        DateTimeOffset.FromUnixTimeMilliseconds(SQLitePCL.raw.sqlite3_column_int64(statement, column) / 1000L);

    // Columns: uid, business_number, sale standing (0/1/2), occurred_at_utc, paid, methods csv.
    private KhataMemo Sale(SQLitePCL.sqlite3_stmt statement) =>
        new(KhataMemoKind.SalePaid,
            SQLitePCL.raw.sqlite3_column_int(statement, 2) switch
            {
                1 => KhataMemoState.Voided,
                2 => KhataMemoState.Corrected,
                _ => KhataMemoState.Standing,
            },
            Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
            SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
            (SQLitePCL.raw.sqlite3_column_text(statement, 5).utf8_to_string() ?? string.Empty).Replace(",", ", ", StringComparison.Ordinal),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 4), currency),
            At(statement, 3));

    // Columns: uid, business_number, occurred_at_utc, refunded, methods csv, return standing (0/1/2).
    private KhataMemo Return(SQLitePCL.sqlite3_stmt statement) =>
        new(KhataMemoKind.ReturnRefunded,
            SQLitePCL.raw.sqlite3_column_int(statement, 5) switch
            {
                1 => KhataMemoState.Voided,
                2 => KhataMemoState.Corrected,
                _ => KhataMemoState.Standing,
            },
            Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
            SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(),
            (SQLitePCL.raw.sqlite3_column_text(statement, 4).utf8_to_string() ?? string.Empty).Replace(",", ", ", StringComparison.Ordinal),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 3), currency),
            At(statement, 2));

    // Columns: uid, document_number, occurred_at_utc, total, paid, voided (0/1).
    private KhataMemo Bill(SQLitePCL.sqlite3_stmt statement) =>
        new(KhataMemoKind.BoughtFromCustomer,
            SQLitePCL.raw.sqlite3_column_int(statement, 5) == 1 ? KhataMemoState.Voided : KhataMemoState.Standing,
            Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
            SQLitePCL.raw.sqlite3_column_text(statement, 1).utf8_to_string(), string.Empty,
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 3), currency),
            At(statement, 2),
            Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, 4), currency));

    /// <summary>
    /// The sale_correction test runs before the void_record test, so a sale that is both corrected
    /// and voided reads as 2. The reader maps any code other than 1 or 2 to Standing. Payments of
    /// method class 3 are excluded before summing. group_concat lists each method name once, and
    /// the reader widens its commas to comma-space. HAVING paid &gt; 0 drops sales whose remaining
    /// payments total zero or less.
    /// </summary>
    private static readonly string SaleSql = FormattableString.Invariant($@"SELECT s.uid, s.business_number,
       CASE WHEN EXISTS (SELECT 1 FROM sale_correction c WHERE c.replaces_sale_uid = s.uid) THEN 2
            WHEN EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = s.uid) THEN 1
            ELSE 0 END,
       s.occurred_at_utc, sum(p.amount_e4) AS paid, group_concat(DISTINCT p.method_name)
FROM sale s JOIN payment p ON p.sale_uid = s.uid
WHERE s.customer_uid = ?1 AND p.method_class <> {3}
  AND (?2 = 0 OR s.occurred_at_utc >= ?2) AND (?3 = 0 OR s.occurred_at_utc <= ?3)
GROUP BY s.uid
HAVING paid > 0
ORDER BY s.occurred_at_utc, s.uid
LIMIT ?4;");

    /// <summary>
    /// Only returns with a positive refunded_e4 appear. The method list is NULL when a return has
    /// no return_settlement rows, and the reader turns that into an empty string. The replaced test
    /// runs before the voided one, as it does for sales.
    /// </summary>
    private static readonly string ReturnSql = $@"SELECT r.uid, r.business_number, r.occurred_at_utc, r.refunded_e4,
       (SELECT group_concat(DISTINCT s.method_name) FROM return_settlement s WHERE s.return_uid = r.uid),
       CASE WHEN {IsReplaced("r.uid")} THEN 2
            WHEN {IsVoided("r.uid")} THEN 1
            ELSE 0 END
FROM return_document r
WHERE r.customer_uid = ?1 AND r.refunded_e4 > 0
  AND (?2 = 0 OR r.occurred_at_utc >= ?2) AND (?3 = 0 OR r.occurred_at_utc <= ?3)
ORDER BY r.occurred_at_utc, r.uid
LIMIT ?4;";

    /// <summary>
    /// A bill appears once for each party_link row that pairs its supplier with the customer. The
    /// EXISTS column gives 0 or 1, and the reader marks the bill Voided only on 1.
    /// </summary>
    private static readonly string BillSql = @"SELECT b.uid, b.document_number, b.occurred_at_utc, b.total_e4, b.amount_paid_e4,
       EXISTS (SELECT 1 FROM purchase_bill_void v WHERE v.bill_uid = b.uid)
FROM purchase_bill b JOIN party_link l ON l.supplier_uid = b.supplier_uid
WHERE l.customer_uid = ?1
  AND (?2 = 0 OR b.occurred_at_utc >= ?2) AND (?3 = 0 OR b.occurred_at_utc <= ?3)
ORDER BY b.occurred_at_utc, b.uid
LIMIT ?4;";

}
