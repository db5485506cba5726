using System.Runtime.CompilerServices;

using TalroVia.Core.Identity;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Attributes ledger lines to money accounts by UUIDv7 first and a covered legacy code
/// only when the line has no uid. The stored clock and the microsecond clock are both
/// legal on the same axis, so every read here normalizes through it. Uids and codes are
/// bound in chunks so that each generated IN list stays under the engine's bind-slot
/// ceiling.
/// </summary>
internal static class MoneyAccountReads
{
    /// <summary>A second-epoch value is below 10^11 until the year 5138; the two
    /// domains never overlap, so the ternary splits them exactly.</summary>
    internal const string Seconds =
        "CASE WHEN l.occurred_at_utc > 100000000000 THEN l.occurred_at_utc / 1000000 ELSE l.occurred_at_utc END";

    /// <summary>
    /// Each IN list binds at most this many parameters, numbered ?1 to ?500 within its own
    /// statement.
    /// </summary>
    private const int Chunk = 500;

    /// <summary>
    /// An empty SystemKey means the account owns no legacy code, so its code alone never attracts
    /// lines.
    /// </summary>
    internal static bool OwnsLegacyLines(FinancialAccount account) =>
        account.SystemKey.Length > 0 && MoneyAccountKeys.CodeOf(account.SystemKey) == account.Code;

    /// <summary>
    /// One entry per requested account with its attributed lines. Uid wins a line;
    /// the code votes only for an account whose code it owns. Duplicate uids are
    /// tolerated.
    /// </summary>
    internal static Dictionary<Guid, AttributedTotals> Totals(
        DatastoreConnection connection,
        IReadOnlyCollection<FinancialAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(accounts);

        var byUid = new Dictionary<Guid, AttributedTotals>();
        // Distinct keeps a duplicate uid from taking two bind slots; the final loop still writes
        // one result entry per distinct uid.
        foreach (var chunk in accounts.Select(account => account.Uid).Distinct().Chunk(Chunk))
        {
            Group(
                connection,
                $"""
            SELECT l.account_uid, coalesce(sum(l.debit_e4), 0), coalesce(sum(l.credit_e4), 0), max({Seconds})
            FROM financial_ledger l
            WHERE l.account_uid IS NOT NULL AND l.account_uid IN ({Placeholders(chunk.Length)})
            GROUP BY l.account_uid;
            """,
                statement =>
                {
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        SecurityRowStamp.BindUid(statement, i + 1, chunk[i]);
                    }
                },
                (statement, totals) => byUid[Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0))] = totals);
        }

        // Only lines with a null account_uid are read here, so a line carrying a uid is never
        // counted twice even if its code also matches an owning account.
        var byCode = new Dictionary<int, AttributedTotals>();
        foreach (var chunk in accounts
                     .Where(OwnsLegacyLines)
                     .Select(account => account.Code)
                     .Distinct()
                     .Chunk(Chunk))
        {
            Group(
                connection,
                $"""
            SELECT l.account_code, coalesce(sum(l.debit_e4), 0), coalesce(sum(l.credit_e4), 0), max({Seconds})
            FROM financial_ledger l
            WHERE l.account_uid IS NULL AND l.account_code IN ({Placeholders(chunk.Length)})
            GROUP BY l.account_code;
            """,
                statement =>
                {
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        raw.sqlite3_bind_int(statement, i + 1, chunk[i]);
                    }
                },
                (statement, totals) => byCode[raw.sqlite3_column_int(statement, 0)] = totals);
        }

        var result = new Dictionary<Guid, AttributedTotals>();
        foreach (var account in accounts)
        {
            // An account with no uid-matched lines reads default totals rather than failing the
            // lookup.
            var byUidTotals = byUid.GetValueOrDefault(account.Uid);
            // An account that does not own its code gets default totals, whose zero sums and null
            // time leave the uid totals unchanged.
            var byCodeTotals = OwnsLegacyLines(account)
                ? byCode.GetValueOrDefault(account.Code)
                : default(AttributedTotals);
            // checked makes a summed debit or credit that overflows long throw OverflowException
            // instead of wrapping, so a wrapped total never reaches the result.
            result[account.Uid] = checked(new AttributedTotals(
                byUidTotals.DebitE4 + byCodeTotals.DebitE4,
                byUidTotals.CreditE4 + byCodeTotals.CreditE4,
                Later(byUidTotals.LastSeconds, byCodeTotals.LastSeconds)));
        }
        return result;
    }

    /// <summary>
    /// A null time means the group had no rows or no timestamp; the later of two values wins, and
    /// one null side yields the other.
    /// </summary>
    private static long? Later(long? left, long? right) => left is { } a && right is { } b
        ? Math.Max(a, b)
        : left ?? right;

    private static string Placeholders(int count) => string.Join(", ",
        Enumerable.Range(1, count).Select(index => FormattableString.Invariant($"?{index}")));

    private static void Group(
        DatastoreConnection connection,
        string sql,
        Action<sqlite3_stmt> bind,
        Action<sqlite3_stmt, AttributedTotals> take)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try
        {
            bind(statement);
            while (SqliteCall.Step(statement, connection.Handle))
            {
                take(statement, new AttributedTotals(
                    raw.sqlite3_column_int64(statement, 1),
                    raw.sqlite3_column_int64(statement, 2),
                    raw.sqlite3_column_type(statement, 3) == raw.SQLITE_NULL
                        ? null
                        : raw.sqlite3_column_int64(statement, 3)));
            }
        }
        finally
        {
            // Finalizing in finally releases the prepared statement even when binding, stepping or
            // the row callback throws.
            raw.sqlite3_finalize(statement);
        }
    }
}
