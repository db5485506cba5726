/*
 * Reads the customer roster as a paged book, optionally with each customer's ledger balance and
 * latest entry time, and sums all customer balances into totals. Read builds one CTE named book
 * that applies the archived and search-term filters and, when balances are wanted, joins
 * per-customer net sums from party_ledger. Two queries share that CTE inside a single writer.Read
 * call: one counts the whole filtered roster into all, debtors and creditors, and one returns the
 * requested page with the net filter, order, limit and offset applied. ReadEntry maps each page
 * row by column position, so its indexes must follow the page SELECT list.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Customers;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>SQLite books for the customers roster, inspection and reports.</summary>
public sealed class SqliteCustomerBookStore : ICustomerBookStore
{
    // party_ledger.party_kind of customer rows.
    private const int CustomerPartyKind = 0;

    // Matches the search term against the search text, CNIC, NTN and phones (?2..?6).
    private const string TermPredicate = @"(
    ?2 = ''
 OR instr(search_terms, ?2) > 0
 OR (?3 <> '' AND cnic = ?3)
 OR (?4 <> '' AND ntn = ?4)
 OR EXISTS (
      SELECT 1 FROM customer_phone p
      WHERE p.customer_uid = customer.uid
        AND ((?5 <> '' AND p.canonical = ?5) OR instr(p.typed, ?6) > 0))
)";

    /// <summary>
    /// Every query in this class runs through this writer's Read callback.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Attached to every Money built from the scaled _e4 integer columns.
    /// </summary>
    private readonly Currency currency;

    /// <summary>Creates the store over an owned datastore writer.</summary>
    public SqliteCustomerBookStore(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
    }

    /// <summary>Reads a filtered, ordered, paged book on the calling thread.</summary>
    public CustomerBookPage Read(CustomerBookSearch search, bool withBalances)
    {
        ArgumentNullException.ThrowIfNull(search);

        // The page and the running counters read one search shape. The filter is applied only to
        // the page, after the running counters were counted over the whole roster.
        string balanced = withBalances
            ? @"LEFT JOIN (
    SELECT party_uid,
           coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) AS net,
           max(occurred_at_utc) AS last_at
    FROM party_ledger
    WHERE party_kind = ?7
    GROUP BY party_uid
) bal ON bal.party_uid = customer.uid"
            : string.Empty;
        // A customer with no ledger rows gets no match from the LEFT JOIN, so coalesce turns that
        // into a net of 0 and last_at stays NULL.
        string net = withBalances ? "coalesce(bal.net, 0)" : "0";
        string lastAt = withBalances ? "bal.last_at" : "NULL";

        string book = FormattableString.Invariant($@"WITH book AS (
    SELECT customer.uid AS uid, customer.code AS code, customer.name AS name,
           customer.name_urdu AS name_urdu, customer.group_uid AS group_uid,
           customer.is_walk_in AS is_walk_in, customer.status AS status,
           customer.is_credit_blocked AS is_credit_blocked,
           {net} AS net, {lastAt} AS last_at
    FROM customer
    {balanced}
    WHERE (?1 = 1 OR customer.status = 1)
      AND {TermPredicate}
)");

        // Without balances every net is 0, so a debtor or creditor filter would empty the page;
        // the filter is therefore forced to All.
        CustomerBookFilter filter = withBalances
            ? search.Filter
            : CustomerBookFilter.All;
        // The direction applies to the first sort key only. Name and then uid break ties, which
        // keeps the paging stable when values repeat.
        string direction = search.Descending ? "DESC" : "ASC";

        // Largest running balance first when balances are shown; otherwise name order.
        string order = withBalances && search.Order == CustomerBookOrder.Balance
            ? FormattableString.Invariant($"abs(net) {direction}, name COLLATE NOCASE ASC, uid ASC")
            : FormattableString.Invariant($"name COLLATE NOCASE {direction}, uid ASC");

        // An aggregate with no GROUP BY yields exactly one row, so the [0] index below always has
        // a row to read. Without balances the debtor and creditor counts come out as 0.
        string countSql = book + @"SELECT count(*),
       coalesce(sum(CASE WHEN net > 0 THEN 1 ELSE 0 END), 0),
       coalesce(sum(CASE WHEN net < 0 THEN 1 ELSE 0 END), 0)
FROM book;";

        // The phone column takes a non-empty typed number, primary phones first and then the
        // lowest phone uid. The net filter in this WHERE does not appear in countSql.
        string pageSql = book + FormattableString.Invariant($@"SELECT uid, code, name, name_urdu, group_uid, is_walk_in, status, is_credit_blocked, net, last_at,
       (SELECT p.typed FROM customer_phone p
        WHERE p.customer_uid = book.uid AND p.typed <> ''
        ORDER BY p.is_primary DESC, p.uid
        LIMIT 1) AS phone
FROM book
WHERE (?8 = 0 OR (?8 = 1 AND net > 0) OR (?8 = 2 AND net < 0))
ORDER BY {order}
LIMIT ?9 OFFSET ?10;");

        // Both queries run in one callback on the same connection.
        return writer.Read(connection =>
        {
            (int all, int debtors, int creditors) counts = CatalogRead.Many(
                connection,
                countSql,
                statement =>
                {
                    raw.sqlite3_bind_int(statement, 1, search.IncludeArchived ? 1 : 0);
                    // The count and page queries share the same placeholder numbering, so the same
                    // bindings are repeated for each.
                    CustomerTermMatch.Bind(statement, search.Term);
                    if (withBalances)
                    {
                        // ?7 appears only in the balance join, so it is bound only when that join
                        // is part of the SQL.
                        raw.sqlite3_bind_int(statement, 7, CustomerPartyKind);
                    }
                },
                statement => (
                    raw.sqlite3_column_int(statement, 0),
                    raw.sqlite3_column_int(statement, 1),
                    raw.sqlite3_column_int(statement, 2)))[0];

            IReadOnlyList<CustomerBookEntry> entries = CatalogRead.Many(
                connection,
                pageSql,
                statement =>
                {
                    raw.sqlite3_bind_int(statement, 1, search.IncludeArchived ? 1 : 0);
                    CustomerTermMatch.Bind(statement, search.Term);
                    if (withBalances)
                    {
                        raw.sqlite3_bind_int(statement, 7, CustomerPartyKind);
                    }
                    raw.sqlite3_bind_int(statement, 8, (int)filter);
                    raw.sqlite3_bind_int(statement, 9, search.Limit);
                    raw.sqlite3_bind_int(statement, 10, search.Offset);
                },
                statement => ReadEntry(statement, withBalances));

            // The total for the active filter comes from the whole-roster counters, not from the
            // page. For example, counts of (40, 12, 5) with OweYou give 12, whatever Limit and
            // Offset are.
            int filtered = filter switch
            {
                CustomerBookFilter.OweYou => counts.debtors,
                CustomerBookFilter.YouOwe => counts.creditors,
                _ => counts.all,
            };

            // Running counters are only meaningful when nets were actually summed, so they are
            // null without balances.
            CustomerBookCounts? running = withBalances
                ? new CustomerBookCounts(counts.all, counts.debtors, counts.creditors)
                : null;

            return new CustomerBookPage(entries, filtered, running);
        });
    }

    /// <summary>Reads totals over every customer balance that is not zero.</summary>
    public CustomerBookTotals Totals()
    {
        // Each party's net is computed first. Positive nets are summed and counted as owed to the
        // shop, and negative nets are negated and counted the other way, while zero nets fall into
        // neither. For example, nets of +500, -200 and 0 give (500, 1, 200, 1).
        return writer.Read(connection => CatalogRead.Many(
            connection,
            @"SELECT coalesce(sum(CASE WHEN net > 0 THEN net ELSE 0 END), 0),
       coalesce(sum(CASE WHEN net > 0 THEN 1 ELSE 0 END), 0),
       coalesce(sum(CASE WHEN net < 0 THEN -net ELSE 0 END), 0),
       coalesce(sum(CASE WHEN net < 0 THEN 1 ELSE 0 END), 0)
FROM (
    SELECT coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) AS net
    FROM party_ledger
    WHERE party_kind = ?1
    GROUP BY party_uid
);",
            statement => raw.sqlite3_bind_int(statement, 1, CustomerPartyKind),
            statement => new CustomerBookTotals(
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 0), currency),
                raw.sqlite3_column_int(statement, 1),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
                raw.sqlite3_column_int(statement, 3)))[0]);
    }

    /// <summary>
    /// Column indexes follow pageSql: 0 to 9 come from the book CTE and 10 is the phone subquery.
    /// </summary>
    private CustomerBookEntry ReadEntry(sqlite3_stmt statement, bool withBalances)
    {
        // last_at is NULL for customers with no ledger rows and always NULL when balances are off.
        bool moved = raw.sqlite3_column_type(statement, 9) != raw.SQLITE_NULL;
        // Status 2 is read as archived, and the roster filter passes only status 1 unless archived
        // rows are included. last_at is divided by 1000 before it is read as Unix milliseconds, so
        // a stored value of 1,700,000,000,000,000 becomes 1,700,000,000,000 ms.
        return new CustomerBookEntry(
            Uid: Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            Code: raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
            Name: raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
            NameUrdu: raw.sqlite3_column_text(statement, 3).utf8_to_string() ?? string.Empty,
            Phone: raw.sqlite3_column_text(statement, 10).utf8_to_string() ?? string.Empty,
            GroupUid: CatalogRead.NullableUid(statement, 4),
            IsWalkIn: raw.sqlite3_column_int(statement, 5) != 0,
            IsArchived: raw.sqlite3_column_int(statement, 6) == 2,
            IsCreditBlocked: raw.sqlite3_column_int(statement, 7) != 0,
            Balance: withBalances
                ? LedgerBalance.FromNet(Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 8), currency))
                : null,
            LastEntryAtUtc: withBalances && moved
                ? DateTimeOffset.FromUnixTimeMilliseconds(raw.sqlite3_column_int64(statement, 9) / 1000)
                : null);
    }
}
