using TalroVia.Core.Identity;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// The money-account reads the writers and the books check take inside their own
/// transaction: the active accounts, and one account's net position from its
/// attributed ledger lines.
/// </summary>
internal static class SqliteFinancialAccountStore
{
    private const string ActiveSql = """
        SELECT uid, account_code, name, kind, account_number, bank_name, status,
               settles_into_uid, system_key, card_fee_hundredths, settle_after_days, settle_mode
        FROM financial_account
        WHERE status = ?1
        ORDER BY account_code, name, uid;
        """;

    /// <summary>Every active money account, read on the caller's connection.</summary>
    internal static IReadOnlyList<FinancialAccount> ActiveOn(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return CatalogRead.Many(connection, ActiveSql,
            statement => raw.sqlite3_bind_int(statement, 1, (int)AccountStatus.Active),
            statement => new FinancialAccount(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_int(statement, 1),
                Text(statement, 2),
                (AccountKind)raw.sqlite3_column_int(statement, 3),
                Text(statement, 4),
                Text(statement, 5),
                (AccountStatus)raw.sqlite3_column_int(statement, 6))
            {
                SettlesIntoUid = CatalogRead.NullableUid(statement, 7),
                SystemKey = Text(statement, 8),
                CardFeeHundredths = raw.sqlite3_column_int(statement, 9),
                SettleAfterDays = raw.sqlite3_column_int(statement, 10),
                SettleMode = (CardSettleMode)raw.sqlite3_column_int(statement, 11),
            });
    }

    /// <summary>
    /// The account's net position in scaled units (debits less credits), attributed
    /// by account uid first and by its own legacy code otherwise.
    /// </summary>
    internal static long Net(DatastoreConnection connection, FinancialAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return MoneyAccountReads.Totals(connection, [account])[account.Uid].NetE4;
    }

    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? string.Empty
            : raw.sqlite3_column_text(statement, index).utf8_to_string();
}
