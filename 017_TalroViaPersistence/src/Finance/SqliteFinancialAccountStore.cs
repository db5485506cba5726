/*
 * Stores money accounts in the financial_account table and derives what each holds from the ledger
 * lines attributed to it, through MoneyAccountReads.Totals. Each write goes through the shared
 * DatastoreWriter: timestamps are taken from one SecurityRowStamp on the caller's side, then the
 * SQL runs inside Submit while the caller blocks on the result. Write wraps a balance check, the
 * account row, an optional payment method, opening ledger lines and an optional audit entry in one
 * BEGIN IMMEDIATE transaction. ActiveOn and Net run on a connection the caller already holds, so
 * their reads fall inside the caller's own transaction.
 */
using TalroVia.Application.Finance;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// The money accounts (<c>financial_account</c>) of each branch, and what each holds, read from the
/// ledger lines attributed to it. Also the money-account reads the writers and the books check take
/// inside their own transaction: the active accounts, and one account's net position from its
/// attributed ledger lines.
/// </summary>
public sealed class SqliteFinancialAccountStore : IFinancialAccountStore, IWritesAuditWithinTransaction
{
    /// <summary>The ledger's source type for an account's opening balance, as the statements read it back.</summary>
    private const int OpeningSourceType = 90;

    /// <summary>
    /// The order of these twelve columns is the order ReadRow reads them by index, 0 to 11, so a
    /// column added or moved here must be matched there.
    /// </summary>
    private const string Columns = """
        uid, account_code, name, kind, account_number, bank_name, status,
               settles_into_uid, system_key, card_fee_hundredths, settle_after_days, settle_mode
        """;

    /// <summary>
    /// The uid comes last in the ORDER BY so that accounts with the same code and name still come
    /// back in a fixed order.
    /// </summary>
    private const string ActiveSql = $"""
        SELECT {Columns}
        FROM financial_account
        WHERE status = ?1
        ORDER BY account_code, name, uid;
        """;

    /// <summary>
    /// One SecurityRowStamp is built from the clock, the confidence source and the device ordinal,
    /// and Add, Update and Write all share it for their timestamps and device columns.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;
    private readonly Currency currency;
    /// <summary>
    /// When this is null, AuditsWithinTransaction is false and Write skips any audit entry it is
    /// given.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;

    /// <summary>Balances are read in <paramref name="currency"/>, the one the business keeps its books in.</summary>
    public SqliteFinancialAccountStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal,
        Currency currency, InTransactionAudit? withinAudit = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.writer = writer;
        this.currency = currency;
        this.withinAudit = withinAudit;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <inheritdoc />
    public FinancialAccount? Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM financial_account WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow));

    /// <summary>The branch's accounts, and those that belong to no branch; archived ones only when asked for.</summary>
    public IReadOnlyList<FinancialAccount> ListOf(Guid branchUid, bool includeArchived) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"""
            SELECT {Columns} FROM financial_account
            WHERE (branch_uid = ?1 OR branch_uid IS NULL) AND (?2 = 1 OR status = ?3)
            ORDER BY account_code, name, uid;
            """),
        statement =>
        {
            // ?1 also matches rows whose branch_uid is NULL. When includeArchived is true, ?2 is 1
            // and the status test always passes. When it is false, ?2 is 0 and only rows whose
            // status equals Active (?3) are returned.
            SecurityRowStamp.BindUid(statement, 1, branchUid);
            raw.sqlite3_bind_int(statement, 2, includeArchived ? 1 : 0);
            raw.sqlite3_bind_int(statement, 3, (int)AccountStatus.Active);
        },
        ReadRow));

    /// <inheritdoc />
    public void Add(FinancialAccount account, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(account);
        // The timestamps are taken before the work is queued, so they record when the call was
        // made, not when the writer gets to it.
        var timestamps = stamp.Take();
        // Submit needs a result, so the lambda returns a dummy 0. GetAwaiter().GetResult() blocks
        // the caller until the insert has run and passes on any exception it throws.
        writer.Submit(connection =>
        {
            Insert(connection, account, branchUid, timestamps);
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void Update(FinancialAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            Change(connection, account, timestamps);
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public Money BalanceOf(FinancialAccount account) => BalancesOf([account])[account.Uid];

    /// <inheritdoc />
    public bool HasMovement(FinancialAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // LastSeconds is null exactly when Totals found no ledger line attributed to the account.
        // The indexer assumes Totals returns an entry for every account it is asked about.
        return writer.Read(connection => MoneyAccountReads.Totals(connection, [account])[account.Uid].LastSeconds is not null);
    }

    /// <summary>One walk over the ledger for every account asked about.</summary>
    public IReadOnlyDictionary<Guid, Money> BalancesOf(IReadOnlyCollection<FinancialAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        // NetE4 is a count of scaled units, debits less credits. FromScaledUnits turns it into
        // Money in the books' currency, and every balance is keyed by the account's uid.
        return writer.Read(connection => MoneyAccountReads.Totals(connection, accounts))
            .ToDictionary(pair => pair.Key, pair => Money.FromScaledUnits(pair.Value.NetE4, currency));
    }

    /// <summary>
    /// The account, its counter method and its opening balance in one transaction, refused without a
    /// trace when the balance must be zero and is not, or the account must not have moved and has.
    /// </summary>
    public AccountWriteResult Write(AccountWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var timestamps = stamp.Take();
        return writer.Submit(connection =>
        {
            // BEGIN IMMEDIATE takes SQLite's write lock before the balance is read, so no other
            // writer can add ledger lines between the check below and the writes that follow it.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // A new account has no ledger lines yet, so default gives NetE4 0 and a null
                // LastSeconds, and both refusal checks pass for it.
                var held = write.IsNew ? default : MoneyAccountReads.Totals(connection, [write.Account])[write.Account.Uid];
                if (write.RequireZeroBalance && held.NetE4 != 0)
                {
                    // The transaction is rolled back before the refusal is returned, so a refused
                    // write leaves nothing behind.
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return AccountWriteResult.BalanceNotZero;
                }

                if (write.RequireNoMovement && held.LastSeconds is not null)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return AccountWriteResult.HasMovement;
                }

                if (write.IsNew)
                {
                    Insert(connection, write.Account, write.BranchUid, timestamps);
                }
                else
                {
                    Change(connection, write.Account, timestamps);
                }

                // The payment method is saved on the same connection and with the same timestamps,
                // so it commits or rolls back together with the account.
                if (write.Method is { } method)
                {
                    SqlitePaymentMethodStore.SaveOn(connection, method, stamp, timestamps);
                }

                // Opening ledger lines are written only when the opening has at least one line.
                // They carry the opening source type and are attributed to this account's uid and
                // branch.
                if (write.Opening is { Lines.Count: > 0 } opening)
                {
                    foreach (var row in LedgerRows.Described(opening, write.OpeningLedgerUids, OpeningSourceType, write.Account.Uid,
                                 write.BranchUid, stamp.DeviceOrdinal, write.OpeningAt, write.OpeningDay, timestamps.SystemClockUtc,
                                 timestamps.Monotonic, timestamps.Confidence))
                    {
                        FinalisationTransaction.Write(connection, row);
                    }
                }

                if (write.AuditWithin is { } audit)
                {
                    // If the store was built without an in-transaction audit, the null-conditional
                    // call drops the audit entry and the write still commits.
                    withinAudit?.Append(connection, audit, timestamps);
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return AccountWriteResult.Written;
            }
            catch
            {
                // Any failure after BEGIN rolls the whole unit back before the exception is
                // rethrown, so there is never a partial account, method or opening.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void SetSystemKey(Guid uid, string systemKey)
    {
        ArgumentNullException.ThrowIfNull(systemKey);
        writer.Submit(connection =>
        {
            // Only system_key changes here. Unlike Update, the device and time columns are not
            // restamped, and an unknown uid simply matches no row.
            SecurityRowStamp.Execute(connection, "UPDATE financial_account SET system_key = ?2 WHERE uid = ?1;", statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_text(statement, 2, systemKey);
            });
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>Every active money account, read on the caller's connection.</summary>
    internal static IReadOnlyList<FinancialAccount> ActiveOn(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // No transaction is opened here, so the list reflects the caller's transaction on this
        // connection.
        return CatalogRead.Many(connection, ActiveSql,
            statement => raw.sqlite3_bind_int(statement, 1, (int)AccountStatus.Active),
            ReadRow);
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

    /// <summary>
    /// A NULL text column reads back as an empty string. settles_into_uid is the one column that
    /// keeps its null.
    /// </summary>
    private static FinancialAccount ReadRow(sqlite3_stmt statement) => new(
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
    };

    /// <summary>
    /// Parameters ?1 to ?12 are the account's own columns, ?13 is the branch, and the six device
    /// and time columns ?14 to ?19 are bound from BindDeviceAndTime's starting index of 14.
    /// </summary>
    private void Insert(DatastoreConnection connection, FinancialAccount account, Guid branchUid, DocumentTimestamps timestamps) =>
        SecurityRowStamp.Execute(connection, """
            INSERT INTO financial_account (
              uid, account_code, name, kind, account_number, bank_name, status, settles_into_uid, system_key,
              card_fee_hundredths, settle_after_days, settle_mode, branch_uid,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19);
            """,
            statement =>
            {
                Bind(statement, account);
                SecurityRowStamp.BindUid(statement, 13, branchUid);
                stamp.BindDeviceAndTime(statement, 14, timestamps);
            });

    /// <summary>
    /// branch_uid is not in this SET list, so an update never moves an account to another branch.
    /// The device and time columns here start at ?13.
    /// </summary>
    private void Change(DatastoreConnection connection, FinancialAccount account, DocumentTimestamps timestamps) =>
        SecurityRowStamp.Execute(connection, """
            UPDATE financial_account SET
              account_code = ?2, name = ?3, kind = ?4, account_number = ?5, bank_name = ?6, status = ?7,
              settles_into_uid = ?8, system_key = ?9, card_fee_hundredths = ?10, settle_after_days = ?11, settle_mode = ?12,
              device_ordinal = ?13, occurred_at_utc = ?14, sys_clock_utc = ?15, boot_session_id = ?16, mono_ticks = ?17,
              time_confidence = ?18
            WHERE uid = ?1;
            """,
            statement =>
            {
                Bind(statement, account);
                stamp.BindDeviceAndTime(statement, 13, timestamps);
            });

    /// <summary>Binds the account's own columns, ?1 to ?12.</summary>
    private static void Bind(sqlite3_stmt statement, FinancialAccount account)
    {
        SecurityRowStamp.BindUid(statement, 1, account.Uid);
        raw.sqlite3_bind_int(statement, 2, account.Code);
        // A null Name, AccountNumber, BankName or SystemKey is stored as an empty string, so after
        // a round trip null and empty cannot be told apart, which matches how Text reads them
        // back.
        raw.sqlite3_bind_text(statement, 3, account.Name ?? string.Empty);
        raw.sqlite3_bind_int(statement, 4, (int)account.Kind);
        raw.sqlite3_bind_text(statement, 5, account.AccountNumber ?? string.Empty);
        raw.sqlite3_bind_text(statement, 6, account.BankName ?? string.Empty);
        raw.sqlite3_bind_int(statement, 7, (int)account.Status);
        CatalogRead.BindNullableUid(statement, 8, account.SettlesIntoUid);
        raw.sqlite3_bind_text(statement, 9, account.SystemKey ?? string.Empty);
        raw.sqlite3_bind_int(statement, 10, account.CardFeeHundredths);
        raw.sqlite3_bind_int(statement, 11, account.SettleAfterDays);
        raw.sqlite3_bind_int(statement, 12, (int)account.SettleMode);
    }

    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? string.Empty
            : raw.sqlite3_column_text(statement, index).utf8_to_string();
}
