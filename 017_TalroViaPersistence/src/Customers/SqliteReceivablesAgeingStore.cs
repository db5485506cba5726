/*
 * Builds the customer receivables ageing report from the party ledger with one shared set of
 * SQLite common table expressions. Those expressions net each customer's rows, keep cancelled
 * payment pairs out of the ageing, spread live credits over debits oldest first, and sort what
 * stays open into four age buckets. Read binds the request's search, view, as-at bound, filters
 * and the shop default into that shared text. It then runs three queries on one background
 * connection: the requested page of rows, totals over every listed row, and headline tiles.
 * ReadRow and the column helpers turn results into money in the store's currency, optional
 * instants and display text.
 */
using System.Globalization;
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Search;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Customers;

/// <summary>
/// The receivables schedule, as a report: who owes, how much, and how old the money is.
///
/// One read answers all three. Each party's debits are walked oldest first, with a running total of the debits up to
/// each one. Each debit is allowed only what is left of the credits once the older debits have been paid (first in,
/// first out). What remains open is bucketed by the age the shop's calendar gives it.
///
/// A reversal is the reversing credit, so a debit the shop cancelled nets to nothing without any special case: its two
/// rows carry the same figure both ways and are dropped before the window runs.
/// </summary>
[EditionFeature(Feature.CreditTermsAndAgeing)]
public sealed class SqliteReceivablesAgeingStore : IReceivablesAgeingStore
{
    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>
    /// Called at each read for the shop's default credit limit in scaled units; when absent or
    /// negative, zero is used.
    /// </summary>
    private readonly Func<long>? shopDefaultLimit;

    /// <param name="currency">
    /// The shop's own currency. Every amount is an exact count of scaled units and is shown in this currency.
    /// </param>
    public SqliteReceivablesAgeingStore(DatastoreWriter writer, Currency currency, Func<long>? shopDefaultLimit = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.shopDefaultLimit = shopDefaultLimit;
    }

    /// <summary>
    /// A payment row is marked cancelled when a row of the same customer before the bound names it
    /// as its document, and any row naming a payment is marked too; net counts every row, but paid
    /// and the ageing skip marked ones. Example: debits 100, 200, 50 in order with paid 250 give
    /// running totals 100, 300, 350, so open amounts are min(100, 0)=0, min(200, 50)=50 and min(50,
    /// 100)=50, leaving 100 open. Age is whole days from ?3 to the debit's local date, never below
    /// zero; oldest is NULL when nothing is open.
    /// </summary>
    private const string With =
        """
        WITH lines AS (
          SELECT l.uid, l.party_uid, l.entry_type, l.debit_e4, l.credit_e4, l.occurred_at_utc,
                 CASE
                   WHEN l.entry_type = ?2 AND EXISTS (
                        SELECT 1 FROM party_ledger r
                        WHERE r.party_kind = ?1 AND r.party_uid = l.party_uid AND r.document_uid = l.uid
                          AND r.occurred_at_utc < ?12) THEN 1
                   WHEN l.document_uid IS NOT NULL AND EXISTS (
                        SELECT 1 FROM party_ledger p
                        WHERE p.party_kind = ?1 AND p.party_uid = l.party_uid AND p.uid = l.document_uid AND p.entry_type = ?2) THEN 1
                   ELSE 0
                 END AS cancelled
          FROM party_ledger l
          WHERE l.party_kind = ?1 AND l.occurred_at_utc < ?12
        ),
        party AS (
          SELECT party_uid,
                 sum(debit_e4) - sum(credit_e4) AS net,
                 sum(CASE WHEN cancelled = 0 THEN credit_e4 ELSE 0 END) AS paid,
                 max(CASE WHEN entry_type = ?2 AND cancelled = 0 THEN occurred_at_utc END) AS last_in,
                 max(occurred_at_utc) AS last_entry
          FROM lines
          GROUP BY party_uid
          HAVING net <> 0
        ),
        debits AS (
          SELECT l.party_uid, l.debit_e4, l.occurred_at_utc,
                 sum(l.debit_e4) OVER (
                   PARTITION BY l.party_uid ORDER BY l.occurred_at_utc, l.uid
                   ROWS UNBOUNDED PRECEDING) AS upto
          FROM lines l
          WHERE l.cancelled = 0 AND l.debit_e4 > 0
            AND l.party_uid IN (SELECT party_uid FROM party WHERE net > 0)
        ),
        opened AS (
          SELECT d.party_uid,
                 min(d.debit_e4, max(0, d.upto - p.paid)) AS open_e4,
                 max(0, CAST(julianday(?3) - julianday(date(d.occurred_at_utc / 1000000 + ?4, 'unixepoch')) AS INTEGER)) AS age
          FROM debits d JOIN party p ON p.party_uid = d.party_uid
        ),
        aged AS (
          SELECT party_uid,
                 sum(CASE WHEN age <= 30 THEN open_e4 ELSE 0 END) AS b1,
                 sum(CASE WHEN age BETWEEN 31 AND 60 THEN open_e4 ELSE 0 END) AS b2,
                 sum(CASE WHEN age BETWEEN 61 AND 90 THEN open_e4 ELSE 0 END) AS b3,
                 sum(CASE WHEN age > 90 THEN open_e4 ELSE 0 END) AS b4,
                 max(CASE WHEN open_e4 > 0 THEN age END) AS oldest
          FROM opened
          GROUP BY party_uid
        ),
        ledger AS (
          SELECT p.party_uid, p.net, p.last_in, p.last_entry,
                 coalesce(a.b1, 0) AS b1, coalesce(a.b2, 0) AS b2,
                 coalesce(a.b3, 0) AS b3, coalesce(a.b4, 0) AS b4,
                 a.oldest,
                 c.name, c.name_urdu, c.code, c.cnic, c.search_terms,

                 -- The limit IN FORCE, as CreditLimitStorage.Effective states it: -1 stays unlimited, -2 takes the group's limit or
                 -- the shop's default, and anything else below zero is read as no credit. Resolved here so the Credit page and
                 -- every report built on this read show the figure the till refuses on (CUS-GRP-003).
                 -- The Walk-in record never inherits (CUS-015): the resolver holds it at nothing even if a row says otherwise.
                 CASE WHEN c.credit_limit_e4 = -2 THEN CASE WHEN c.is_walk_in = 1 THEN 0 ELSE coalesce(cg.credit_limit_e4, max(0, ?16)) END
                      WHEN c.credit_limit_e4 < -2 THEN 0
                      ELSE c.credit_limit_e4 END AS credit_limit_e4,
                 c.group_uid, coalesce(cg.name, '') AS group_name
          FROM party p
          JOIN customer c ON c.uid = p.party_uid
          LEFT JOIN customer_group cg ON cg.uid = c.group_uid
          LEFT JOIN aged a ON a.party_uid = p.party_uid
        ),
        listed AS (
          SELECT g.*,
                 coalesce((SELECT ph.typed FROM customer_phone ph WHERE ph.customer_uid = g.party_uid
                           ORDER BY ph.is_primary DESC, ph.rowid LIMIT 1), '') AS phone,
                 coalesce((SELECT ph.canonical FROM customer_phone ph WHERE ph.customer_uid = g.party_uid
                           ORDER BY ph.is_primary DESC, ph.rowid LIMIT 1), '') AS canonical
          FROM ledger g
          WHERE ((?9 = 1 AND g.net > 0)
              OR (?9 = 2 AND g.net > 0 AND g.b2 + g.b3 + g.b4 > 0)
              OR (?9 = 3 AND g.net < 0))
            AND (?13 IS NULL OR g.party_uid = ?13)
            AND (?14 IS NULL OR g.group_uid = ?14)
            AND (?5 = ''
              OR instr(g.search_terms, ?5) > 0
              OR (?6 <> '' AND g.cnic = ?6)
              OR EXISTS (
                   SELECT 1 FROM customer_phone p
                   WHERE p.customer_uid = g.party_uid
                     AND ((?7 <> '' AND p.canonical = ?7) OR instr(p.typed, ?8) > 0)))
        )
        """;

    /// <summary>
    /// Derives the search forms and bind values once, then runs the page, totals and tiles queries
    /// with the same filter bindings. Only the page query binds LIMIT and OFFSET. Customers whose
    /// net is zero, or whose rows have no customer record, appear in none of the three.
    /// </summary>
    public ReceivablesAgeing Read(ReceivablesAgeingRequest request)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(request.PageSize);
        ArgumentOutOfRangeException.ThrowIfNegative(request.Offset);

        // A null search becomes empty. Each derived form feeds its own match: folded text against
        // search_terms, cnic for an exact ID, phone for an exact canonical number, and the trimmed
        // text for a substring of the typed number. An empty folded form turns the search off.
        var trimmed = (request.Search ?? string.Empty).Trim();
        var folded = SearchNormaliser.Normalise(trimmed);
        var cnic = CustomerIdentifiers.NormaliseNationalIdForSearch(trimmed);
        var phone = CustomerIdentifiers.NormalisePhone(trimmed);

        // The shop's local date, bound as text for julianday; a debit dated after it ages as 0.
        var today = request.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Added to each entry's UTC seconds before date(), so an entry at 20:30 UTC with +300
        // minutes is dated the next local day.
        var offsetSeconds = request.UtcOffsetMinutes * 60L;
        // A missing provider or a negative default counts as zero.
        var shopDefault = Math.Max(0, shopDefaultLimit?.Invoke() ?? 0);

        // The search is bound, never concatenated: the filter is optional rather than a dynamic SQL fragment.
        void BindFilter(sqlite3_stmt statement)
        {
            // Parameters: 1 party kind, 2 payment entry type, 3 today, 4 offset seconds, 5 to 8
            // search forms, 9 view, 12 as-at bound in microseconds, 13 and 14 optional customer
            // and group, 15 sort, 16 shop default. Indices 10 and 11 are left to the page query.
            SQLitePCL.raw.sqlite3_bind_int(statement, 1, (int)PartyKind.Customer);
            SQLitePCL.raw.sqlite3_bind_int(statement, 2, (int)LedgerEntryType.PaymentReceived);
            SQLitePCL.raw.sqlite3_bind_text(statement, 3, today);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 4, offsetSeconds);
            SQLitePCL.raw.sqlite3_bind_text(statement, 5, folded);
            SQLitePCL.raw.sqlite3_bind_text(statement, 6, cnic);
            SQLitePCL.raw.sqlite3_bind_text(statement, 7, phone);
            SQLitePCL.raw.sqlite3_bind_text(statement, 8, trimmed);
            SQLitePCL.raw.sqlite3_bind_int(statement, 9, (int)request.View);
            // Without an as-at bound, long.MaxValue lets the strict less-than admit every ledger
            // row.
            SQLitePCL.raw.sqlite3_bind_int64(statement, 12, request.AsAtBoundMicroseconds ?? long.MaxValue);
            SqliteReceivablesAgeingStore.BindOptionalUid(statement, 13, request.CustomerUid);
            SqliteReceivablesAgeingStore.BindOptionalUid(statement, 14, request.GroupUid);
            // A null sort binds 0, which puts no key ahead of the view's own order.
            SQLitePCL.raw.sqlite3_bind_int(statement, 15, (int?)request.Sort ?? 0);
            SQLitePCL.raw.sqlite3_bind_int64(statement, 16, shopDefault);
        }

        return writer.ReadInBackground(connection =>
        {
            // A sort of 1 puts the oldest open debt first and 2 the largest amount over 30 days
            // first. View 2 then orders by oldest age and overdue amount, view 3 by net ascending
            // so the largest credit leads, and other views by net descending. Name,
            // case-insensitive, and then party_uid break ties, keeping the order total so pages
            // split rows consistently.
            var rows = CatalogRead.Many(
                connection,
                With + """

                SELECT party_uid, name, name_urdu, code, phone, canonical, net, b1, b2, b3, b4,
                       credit_limit_e4, oldest, last_in, last_entry, group_name
                FROM listed
                ORDER BY CASE ?15 WHEN 1 THEN -coalesce(oldest, 0) WHEN 2 THEN -(b2 + b3 + b4) ELSE 0 END,
                         CASE ?9 WHEN 2 THEN -coalesce(oldest, 0) WHEN 3 THEN net ELSE -net END,
                         CASE ?9 WHEN 2 THEN -(b2 + b3 + b4) ELSE 0 END,
                         name COLLATE NOCASE, party_uid
                LIMIT ?10 OFFSET ?11;
                """,
                statement =>
                {
                    BindFilter(statement);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 10, request.PageSize);
                    SQLitePCL.raw.sqlite3_bind_int(statement, 11, request.Offset);
                },
                ReadRow);

            // The age buckets are mutually exclusive, so summing them needs no guard against double-counting.
            var total = CatalogRead.Many(
                connection,
                With + """

                SELECT count(*), coalesce(sum(abs(net)), 0),
                       coalesce(sum(b1), 0), coalesce(sum(b2), 0), coalesce(sum(b3), 0), coalesce(sum(b4), 0)
                FROM listed;
                """,
                BindFilter,
                statement => new ReceivablesTotal(
                    SQLitePCL.raw.sqlite3_column_int(statement, 0),
                    Amount(statement, 1),
                    Amount(statement, 2),
                    Amount(statement, 3),
                    Amount(statement, 4),
                    Amount(statement, 5))).Single();

            // The totals above count every listed row regardless of paging, with abs(net) keeping
            // the credit view's sum positive. These tiles read ledger instead, so view, search,
            // customer and group filters do not narrow them; only the as-at bound and shop default
            // apply. They give amount and count owed to the shop, owed by it, and overdue beyond
            // 30 days.
            var tiles = CatalogRead.Many(
                connection,
                With + """

                SELECT coalesce(sum(CASE WHEN net > 0 THEN net END), 0),
                       count(CASE WHEN net > 0 THEN 1 END),
                       coalesce(sum(CASE WHEN net < 0 THEN -net END), 0),
                       count(CASE WHEN net < 0 THEN 1 END),
                       coalesce(sum(CASE WHEN net > 0 THEN b2 + b3 + b4 END), 0),
                       count(CASE WHEN net > 0 AND b2 + b3 + b4 > 0 THEN 1 END)
                FROM ledger;
                """,
                BindFilter,
                statement => new ReceivablesTiles(
                    Amount(statement, 0),
                    SQLitePCL.raw.sqlite3_column_int(statement, 1),
                    Amount(statement, 2),
                    SQLitePCL.raw.sqlite3_column_int(statement, 3),
                    Amount(statement, 4),
                    SQLitePCL.raw.sqlite3_column_int(statement, 5))).Single();

            return new ReceivablesAgeing(request.View, rows, total, tiles, request.Offset);
        });
    }

    /// <summary>
    /// Binds a uid, or NULL when the filter is to be open, so one predicate serves both the whole book and a
    /// filter to one party or one group.
    /// </summary>
    private static void BindOptionalUid(sqlite3_stmt statement, int index, Guid? uid)
    {
        if (uid is { } value)
        {
            SecurityRowStamp.BindUid(statement, index, value);
        }
        else
        {
            SQLitePCL.raw.sqlite3_bind_null(statement, index);
        }
    }

    /// <summary>
    /// Column positions follow the page query's SELECT list: 0 uid, 1 to 5 names, code and phones,
    /// 6 net, 7 to 10 buckets, 11 limit, 12 oldest age, 13 last payment, 14 last entry, 15 group
    /// name.
    /// </summary>
    private ReceivableRow ReadRow(sqlite3_stmt statement)
    {
        var name = Text(statement, 1);
        var urdu = Text(statement, 2);
        var code = Text(statement, 3);
        var phone = Text(statement, 4);
        // After the SQL resolves it, -1 still means unlimited and becomes null; any other
        // negative, such as a group's negative limit, is shown as zero.
        var limit = SQLitePCL.raw.sqlite3_column_int64(statement, 11);

        // The display name falls back from name to Urdu name to phone to code, so a row is
        // labelled whenever any one of them is set.
        return new ReceivableRow(
            Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
            name.Length > 0 ? name : urdu.Length > 0 ? urdu : phone.Length > 0 ? phone : code,
            phone,
            Text(statement, 5),
            LedgerBalance.FromNet(Amount(statement, 6)),
            Amount(statement, 7),
            Amount(statement, 8),
            Amount(statement, 9),
            Amount(statement, 10),
            limit == -1 ? null : Money.FromScaledUnits(Math.Max(0, limit), this.currency),
            SQLitePCL.raw.sqlite3_column_type(statement, 12) == SQLitePCL.raw.SQLITE_NULL ? null : SQLitePCL.raw.sqlite3_column_int(statement, 12),
            Instant(statement, 13),
            Instant(statement, 14) ?? DateTimeOffset.UnixEpoch,
            Text(statement, 15));
    }

    /// <summary>
    /// Reads scaled units as int64; a NULL column reads as 0.
    /// </summary>
    private Money Amount(sqlite3_stmt statement, int index) => Money.FromScaledUnits(SQLitePCL.raw.sqlite3_column_int64(statement, index), this.currency);

    /// <summary>
    /// NULL text becomes empty, so the name fallback can test Length.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) => SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL ? string.Empty : SQLitePCL.raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Ledger times are microseconds since the epoch; integer division to milliseconds drops the
    /// last three digits, and NULL gives null.
    /// </summary>
    private static DateTimeOffset? Instant(sqlite3_stmt statement, int index) => SQLitePCL.raw.sqlite3_column_type(statement, index) == SQLitePCL.raw.SQLITE_NULL ? null : DateTimeOffset.FromUnixTimeMilliseconds(SQLitePCL.raw.sqlite3_column_int64(statement, index) / 1000);
}
