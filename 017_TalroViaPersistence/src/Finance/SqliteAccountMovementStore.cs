/*
 * Reads an account's ledger history: the time of its latest movement, the latest times for a batch
 * of accounts, and its rows within a business-day range together with an opening balance. The
 * single-account queries share the Attribution filter, which BindAttribution fills in as
 * parameters ?1 to ?3. Range parameters therefore start at ?4. Every occurrence time passes
 * through the Seconds expression, so stored values in either unit come back as Unix seconds. The
 * batch lookup takes its figures from MoneyAccountReads.Totals instead. All reads run through
 * DatastoreWriter.Read and finalize their statements in finally blocks.
 */
using TalroVia.Application.Finance;
using TalroVia.Core.Identity;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

public sealed class SqliteAccountMovementStore : IAccountMovementStore
{
    private readonly DatastoreWriter writer;

    public SqliteAccountMovementStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>
    /// A row belongs to the account when its account_uid equals ?1. A row with a NULL account_uid
    /// belongs to it only when ?2 is 1 and its account_code equals ?3.
    /// </summary>
    private const string Attribution =
        "(l.account_uid = ?1 OR (l.account_uid IS NULL AND ?2 = 1 AND l.account_code = ?3))";

    /// <summary>
    /// Values above 100,000,000,000 are divided by 1,000,000 using integer division, so
    /// 1700000000000000 becomes 1700000000, while 1700000000 is kept as it is.
    /// </summary>
    private const string Seconds =
        "CASE WHEN l.occurred_at_utc > 100000000000 THEN l.occurred_at_utc / 1000000 ELSE l.occurred_at_utc END";

    /// <summary>
    /// The inner query takes source_type to choose which table holds each row's document number and
    /// actor UID. It also sets is_reversal for rows that undo another record and is_voided for rows
    /// whose source was later voided or reversed. The outer query turns the actor into a name,
    /// preferring display name, then full name, then username, and gives an empty string when none
    /// is found. Read consumes columns 0 to 9 by position. Both ?4 and ?5 are inclusive bounds, and
    /// NULL turns a bound off. Ties on seconds are broken by row UID so the order is stable.
    /// </summary>
    private const string LegsSql =
        $"""
        SELECT
          x.seconds, x.source_type, x.description, x.document_number,
          x.debit_e4, x.credit_e4,
          coalesce((SELECT coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username)
                    FROM app_user u WHERE u.uid = x.actor_uid), ''),
          x.is_reversal, x.is_voided, x.source_uid
        FROM (
          SELECT
            {Seconds} AS seconds,
            l.uid AS leg_uid,
            l.source_type AS source_type,
            l.source_uid AS source_uid,
            l.description AS description,
            l.debit_e4 AS debit_e4,
            l.credit_e4 AS credit_e4,
            CASE l.source_type
              WHEN 2  THEN coalesce((SELECT s.business_number FROM sale s WHERE s.uid = l.source_uid), '')
              WHEN 3  THEN coalesce((SELECT r.business_number FROM return_document r WHERE r.uid = l.source_uid), '')
              WHEN 16 THEN coalesce((SELECT p.document_number FROM supplier_payment p WHERE p.uid = l.source_uid), '')
              WHEN 17 THEN coalesce((SELECT e.document_number FROM expense e WHERE e.uid = l.source_uid), '')
              WHEN 1  THEN coalesce((SELECT v.sale_number FROM void_record v WHERE v.uid = l.source_uid), '')
              WHEN 91 THEN coalesce((SELECT t.document_number FROM account_transfer t WHERE t.uid = l.source_uid), '')
              WHEN 92 THEN coalesce((SELECT t.document_number FROM account_transfer t WHERE t.uid = l.source_uid), '')
              WHEN 93 THEN coalesce((SELECT xv.expense_number FROM expense_void xv WHERE xv.uid = l.source_uid), '')
              WHEN 24 THEN coalesce((SELECT p.document_number FROM payslip p WHERE p.uid = l.source_uid), '')
              WHEN 25 THEN coalesce((SELECT sp.document_number FROM staff_payment sp WHERE sp.uid = l.source_uid), '')
              WHEN 26 THEN coalesce((SELECT sa.document_number FROM staff_advance sa WHERE sa.uid = l.source_uid), '')
              WHEN 27 THEN coalesce((SELECT sl.document_number FROM staff_loan sl WHERE sl.uid = l.source_uid), '')
              WHEN 97 THEN coalesce((SELECT pv.payslip_number FROM payslip_void pv WHERE pv.uid = l.source_uid), '')
              WHEN 100 THEN coalesce((SELECT rv.return_number FROM return_void rv WHERE rv.uid = l.source_uid), '')
              ELSE ''
            END AS document_number,
            CASE l.source_type
              WHEN 2  THEN (SELECT s.user_uid FROM sale s WHERE s.uid = l.source_uid)
              WHEN 3  THEN (SELECT r.user_uid FROM return_document r WHERE r.uid = l.source_uid)
              WHEN 15 THEN (SELECT pl.user_uid FROM party_ledger pl WHERE pl.uid = l.source_uid)
              WHEN 16 THEN (SELECT p.user_uid FROM supplier_payment p WHERE p.uid = l.source_uid)
              WHEN 17 THEN (SELECT e.user_uid FROM expense e WHERE e.uid = l.source_uid)
              WHEN 21 THEN (SELECT cm.user_uid FROM cash_movement cm WHERE cm.uid = l.source_uid)
              WHEN 1  THEN (SELECT v.user_uid FROM void_record v WHERE v.uid = l.source_uid)
              WHEN 91 THEN (SELECT t.user_uid FROM account_transfer t WHERE t.uid = l.source_uid)
              WHEN 92 THEN (SELECT t.user_uid FROM account_transfer t WHERE t.uid = l.source_uid)
              WHEN 93 THEN (SELECT xv.user_uid FROM expense_void xv WHERE xv.uid = l.source_uid)
              WHEN 24 THEN (SELECT p.made_by_uid FROM payslip p WHERE p.uid = l.source_uid)
              WHEN 25 THEN (SELECT sp.paid_by_uid FROM staff_payment sp WHERE sp.uid = l.source_uid)
              WHEN 26 THEN (SELECT sa.given_by_uid FROM staff_advance sa WHERE sa.uid = l.source_uid)
              WHEN 27 THEN (SELECT sl.given_by_uid FROM staff_loan sl WHERE sl.uid = l.source_uid)
              WHEN 94 THEN (SELECT se.entered_by_uid FROM staff_pay_entry se WHERE se.uid = l.source_uid)
              WHEN 95 THEN (SELECT se.entered_by_uid FROM staff_pay_entry se WHERE se.uid = l.source_uid)
              WHEN 96 THEN (SELECT se.entered_by_uid FROM staff_pay_entry se WHERE se.uid = l.source_uid)
              WHEN 97 THEN (SELECT pv.voided_by_uid FROM payslip_void pv WHERE pv.uid = l.source_uid)
              WHEN 100 THEN (SELECT rv.user_uid FROM return_void rv WHERE rv.uid = l.source_uid)
              ELSE NULL
            END AS actor_uid,
            CASE
              WHEN l.source_type = 1 THEN 1
              WHEN l.source_type = 92 THEN 1
              WHEN l.source_type = 93 THEN 1
              WHEN l.source_type = 97 THEN 1
              WHEN l.source_type = 100 THEN 1
              WHEN l.source_type = 16
                   AND EXISTS (SELECT 1 FROM supplier_payment p
                               WHERE p.uid = l.source_uid AND p.reverses_uid IS NOT NULL) THEN 1
              ELSE 0
            END AS is_reversal,
            CASE
              WHEN l.source_type = 2
                   AND EXISTS (SELECT 1 FROM void_record v WHERE v.sale_uid = l.source_uid) THEN 1
              WHEN l.source_type = 16
                   AND EXISTS (SELECT 1 FROM supplier_payment r WHERE r.reverses_uid = l.source_uid) THEN 1
              WHEN l.source_type = 91
                   AND EXISTS (SELECT 1 FROM account_transfer r WHERE r.reverses_uid = l.source_uid) THEN 1
              WHEN l.source_type = 17
                   AND EXISTS (SELECT 1 FROM expense_void xv WHERE xv.expense_uid = l.source_uid) THEN 1
              WHEN l.source_type = 24
                   AND EXISTS (SELECT 1 FROM payslip_void pv WHERE pv.payslip_uid = l.source_uid) THEN 1
              WHEN l.source_type = 3
                   AND EXISTS (SELECT 1 FROM return_void rv WHERE rv.return_uid = l.source_uid) THEN 1
              ELSE 0
            END AS is_voided
          FROM financial_ledger l
          WHERE {Attribution}
            AND (?4 IS NULL OR l.business_day >= ?4)
            AND (?5 IS NULL OR l.business_day <= ?5)
        ) x
        ORDER BY x.seconds, x.leg_uid;
        """;

    /// <summary>
    /// Returns null when no row matches, because max over no rows yields SQL NULL. The code checks
    /// for that through the column type.
    /// </summary>
    public DateTimeOffset? LastMovementOf(FinancialAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);

        var last = this.writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(connection.Handle, FormattableString.Invariant(
                $"SELECT max({Seconds}) FROM financial_ledger l WHERE {Attribution};"));

            try
            {
                BindAttribution(statement, account);
                return SqliteCall.Step(statement, connection.Handle)
                    && raw.sqlite3_column_type(statement, 0) != raw.SQLITE_NULL
                        ? (long?)raw.sqlite3_column_int64(statement, 0)
                        : null;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });

        return last.HasValue ? DateTimeOffset.FromUnixTimeSeconds(last.Value) : null;
    }

    /// <summary>
    /// Each value is null when the totals for that account carry no LastSeconds.
    /// </summary>
    public IReadOnlyDictionary<Guid, DateTimeOffset?> LastMovementsOf(IReadOnlyCollection<FinancialAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        // Empty is answerable without a read.
        if (accounts.Count == 0)
        {
            return new Dictionary<Guid, DateTimeOffset?>();
        }

        // The dictionary keys come from the pairs returned by Totals.
        return this.writer.Read(connection => MoneyAccountReads.Totals(connection, accounts)).ToDictionary(
            pair => pair.Key,
            pair => pair.Value.LastSeconds is long last
                ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(last)
                : null);
    }

    /// <summary>
    /// Without a range, every row is listed and the opening balance is zero, because nothing lies
    /// before the list.
    /// </summary>
    public AccountLegs Read(FinancialAccount account, DateRange? range)
    {
        ArgumentNullException.ThrowIfNull(account);

        return this.writer.Read(connection =>
        {
            // The opening covers only rows dated strictly before From. Rows dated on From itself
            // appear in the list.
            var opening = range.HasValue
                ? OpeningBefore(connection, account, range.Value.From)
                : 0L;

            var roster = SqliteCall.PrepareForRead(connection.Handle, LegsSql);
            var legs = new List<AccountLeg>();

            try
            {
                BindAttribution(roster, account);

                // Dates are bound as DateOnly day numbers, the same scale the query compares
                // business_day against.
                if (range.HasValue)
                {
                    raw.sqlite3_bind_int(roster, 4, range.Value.From.DayNumber);
                    raw.sqlite3_bind_int(roster, 5, range.Value.To.DayNumber);
                }
                else
                {
                    // Binding NULL to both bounds makes each range test true, so all of the
                    // account's rows are returned.
                    raw.sqlite3_bind_null(roster, 4);
                    raw.sqlite3_bind_null(roster, 5);
                }

                while (SqliteCall.Step(roster, connection.Handle))
                {
                    // The text of column 3 is never null, because the SQL coalesces a missing
                    // document number to an empty string.
                    legs.Add(new AccountLeg(
                        DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(roster, 0)),
                        raw.sqlite3_column_int(roster, 1),
                        raw.sqlite3_column_text(roster, 2).utf8_to_string()!,
                        raw.sqlite3_column_text(roster, 3).utf8_to_string()!,
                        raw.sqlite3_column_int64(roster, 4),
                        raw.sqlite3_column_int64(roster, 5),
                        // Empty rather than null when the actor resolves no user.
                        raw.sqlite3_column_text(roster, 6).utf8_to_string() ?? string.Empty,
                        raw.sqlite3_column_int(roster, 7) != 0,
                        raw.sqlite3_column_int(roster, 8) != 0)
                    {
                        // Column 9 is the raw source_uid blob, turned back into a Guid by
                        // Uuid7Storage.
                        SourceUid = Uuid7Storage.FromBytes(raw.sqlite3_column_blob(roster, 9)),
                    });
                }
            }
            finally
            {
                raw.sqlite3_finalize(roster);
            }

            return new AccountLegs(opening, legs);
        });
    }

    /// <summary>
    /// Debits minus credits of the matched rows dated before from. For example, 10000 in debits and
    /// 2500 in credits give an opening of 7500.
    /// </summary>
    private static long OpeningBefore(DatastoreConnection connection, FinancialAccount account,
        DateOnly from)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, FormattableString.Invariant(
            $"""
            SELECT coalesce(sum(l.debit_e4), 0) - coalesce(sum(l.credit_e4), 0)
            FROM financial_ledger l
            WHERE {Attribution} AND l.business_day < ?4;
            """));

        try
        {
            BindAttribution(statement, account);
            raw.sqlite3_bind_int(statement, 4, from.DayNumber);
            // A sum query always returns one row, and coalesce turns a range with no earlier rows
            // into 0 rather than NULL.
            return SqliteCall.Step(statement, connection.Handle)
                ? raw.sqlite3_column_int64(statement, 0)
                : 0L;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Must be called on every statement that embeds Attribution, because that filter reads
    /// parameters ?1, ?2 and ?3.
    /// </summary>
    private static void BindAttribution(
        SQLitePCL.sqlite3_stmt statement, FinancialAccount account)
    {
        SecurityRowStamp.BindUid(statement, 1, account.Uid);
        // The flag is 1 only when MoneyAccountReads.OwnsLegacyLines accepts the account. Only then
        // can rows without an account UID match by code.
        raw.sqlite3_bind_int(
            statement, 2, MoneyAccountReads.OwnsLegacyLines(account) ? 1 : 0);
        raw.sqlite3_bind_int(statement, 3, account.Code);
    }
}
