/*
 * Answers the financial statements' read-only questions by grouping and summing financial_ledger
 * rows over an inclusive range of business-day numbers, with an optional branch filter. Rollup and
 * AsAt share RollupBetween, and all the queries bind their day range and branch through the same
 * Bind helper, as ?1 to ?3. CashMovements restricts its rows to the chart of accounts' cash codes.
 * PostingsFor pages one account's most recent lines.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Reporting;
using TalroVia.Core.Identity;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// The financial statements' reads over <c>financial_ledger</c>: per-account debits and
/// credits over a range of business days or up to a day, the cash and bank movements by
/// the kind of document that moved them, and one account's postings. A null branch reads
/// every branch.
/// </summary>
public sealed class SqliteFinancialStatementQuery(DatastoreWriter writer) : IFinancialStatementQuery
{
    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <summary>
    /// This list is built once from the chart of accounts, written with the invariant culture and
    /// placed straight into the IN clause. It holds integer codes only, not user input.
    /// </summary>
    private static readonly string CashCodes = string.Join(", ", ChartOfAccounts.All
        .Where(account => ChartOfAccounts.IsCash(account.Code))
        .Select(account => account.Code.ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <inheritdoc />
    public AccountRollup Rollup(ReportRange range, Guid? branchUid) =>
        RollupBetween(range.From.DayNumber, range.To.DayNumber, branchUid);

    /// <inheritdoc />
    public AccountRollup AsAt(DateOnly day, Guid? branchUid) =>
        RollupBetween(int.MinValue, day.DayNumber, branchUid);

    /// <inheritdoc />
    public IReadOnlyList<CashMovementBySource> CashMovements(ReportRange range, Guid? branchUid) =>
        writer.Read<IReadOnlyList<CashMovementBySource>>(connection => CatalogRead.Many(connection,
            $"""
            SELECT source_type, coalesce(sum(debit_e4), 0), coalesce(sum(credit_e4), 0)
            FROM financial_ledger
            WHERE business_day >= ?1 AND business_day <= ?2 AND (?3 IS NULL OR branch_uid = ?3)
              AND account_code IN ({CashCodes})
            GROUP BY source_type
            ORDER BY source_type;
            """,
            statement => Bind(statement, range.From.DayNumber, range.To.DayNumber, branchUid),
            statement => new CashMovementBySource(raw.sqlite3_column_int(statement, 0),
                raw.sqlite3_column_int64(statement, 1), raw.sqlite3_column_int64(statement, 2))));

    /// <inheritdoc />
    public (IReadOnlyList<LedgerPostingRow> Rows, bool HasMore) PostingsFor(int accountCode, ReportRange range, Guid? branchUid, int limit)
    {
        // For example, with a limit of 50 and 60 matching lines, the inner query reads the newest
        // 51. The outer query turns them oldest first, and since 51 is more than 50, the oldest is
        // dropped and HasMore is true. A negative limit is treated as 0, so any match returns an
        // empty list with HasMore true.
        var take = Math.Max(limit, 0);
        var rows = writer.Read(connection => CatalogRead.Many(connection,
            """
            SELECT uid, account_code, debit_e4, credit_e4, source_type, source_uid, business_day
            FROM (
                SELECT uid, account_code, debit_e4, credit_e4, source_type, source_uid, business_day, occurred_at_utc
                FROM financial_ledger
                WHERE business_day >= ?1 AND business_day <= ?2 AND (?3 IS NULL OR branch_uid = ?3) AND account_code = ?4
                ORDER BY business_day DESC, occurred_at_utc DESC, uid DESC
                LIMIT ?5)
            ORDER BY business_day, occurred_at_utc, uid;
            """,
            statement =>
            {
                Bind(statement, range.From.DayNumber, range.To.DayNumber, branchUid);
                raw.sqlite3_bind_int(statement, 4, accountCode);
                raw.sqlite3_bind_int(statement, 5, take + 1);
            },
            statement => new LedgerPostingRow(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_int(statement, 1),
                raw.sqlite3_column_int64(statement, 2),
                raw.sqlite3_column_int64(statement, 3),
                raw.sqlite3_column_int(statement, 4),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 5)),
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 6)))));
        // The newest rows are kept, oldest first; one row beyond the limit, the oldest, is read only
        // to say that more exist.
        return rows.Count > take ? ([.. rows.Skip(1)], true) : (rows, false);
    }

    /// <summary>
    /// The day bounds are inclusive, and AsAt passes int.MinValue as the lower bound so that every
    /// line up to the day is summed. An account with no lines in the range gets no CodeMovement at
    /// all.
    /// </summary>
    private AccountRollup RollupBetween(int fromDay, int toDay, Guid? branchUid) =>
        new(writer.Read(connection => CatalogRead.Many(connection,
            """
            SELECT account_code, coalesce(sum(debit_e4), 0), coalesce(sum(credit_e4), 0)
            FROM financial_ledger
            WHERE business_day >= ?1 AND business_day <= ?2 AND (?3 IS NULL OR branch_uid = ?3)
            GROUP BY account_code;
            """,
            statement => Bind(statement, fromDay, toDay, branchUid),
            statement => new CodeMovement(raw.sqlite3_column_int(statement, 0),
                raw.sqlite3_column_int64(statement, 1), raw.sqlite3_column_int64(statement, 2)))));

    private static void Bind(sqlite3_stmt statement, int fromDay, int toDay, Guid? branchUid)
    {
        raw.sqlite3_bind_int(statement, 1, fromDay);
        raw.sqlite3_bind_int(statement, 2, toDay);
        // When branchUid is null, ?3 is bound as NULL, so "?3 IS NULL" holds for every row and the
        // branch test is switched off.
        CatalogRead.BindNullableUid(statement, 3, branchUid);
    }
}
