/*
 * Posts money into or out of a financial account as ledger rows inside one immediate SQLite
 * transaction, and can also write an audit entry in that same transaction. Post builds the ledger
 * rows and timestamps first, then hands a callback to the DatastoreWriter. That callback takes the
 * write lock, reads the account's net balance and rejects replays, inactive accounts and
 * overdrawing withdrawals by rolling back. Otherwise it inserts the rows, appends the audit entry
 * and commits. Post waits on Submit's task synchronously, and every returned result carries the
 * balance read before any row was inserted.
 */
using TalroVia.Application.Finance;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

public sealed class SqliteAccountFundingStore : IAccountFundingStore, IWritesAuditWithinTransaction
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Each Post takes one set of timestamps from this, and the ledger rows and the audit entry
    /// share that set.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly InTransactionAudit? withinAudit;

    public SqliteAccountFundingStore(DatastoreWriter writer, IClock clock,
        Func<TalroVia.Core.Time.TimeConfidence> confidence, int deviceOrdinal, Currency currency,
        Guid branchUid, InTransactionAudit? withinAudit = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);

        this.writer = writer;
        this.currency = currency;
        this.branchUid = branchUid;
        this.withinAudit = withinAudit;
        this.stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// True only when an in-transaction audit target was passed to the constructor.
    /// </summary>
    public bool AuditsWithinTransaction => this.withinAudit is not null;

    public AccountFundingWriteResult Post(AccountFundingWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);

        // The timestamps and ledger rows are built before Submit, so they are fixed before the
        // transaction starts.
        var timestamps = this.stamp.Take();
        // Inflows are written as source type 101 and outflows as 102, and AlreadyWritten matches
        // either code.
        var sourceType = write.Direction == AccountFundingDirection.In ? 101 : 102;
        var legs = LedgerRows.Described(write.Journal, write.LedgerUids, sourceType,
            write.FundingUid, this.branchUid, this.stamp.DeviceOrdinal, write.At, write.Day,
            timestamps.SystemClockUtc, timestamps.Monotonic, timestamps.Confidence);

        return this.writer.Submit(connection =>
        {
            // BEGIN IMMEDIATE takes the write lock at the start, so no other writer can add rows
            // between the balance read, the checks and the inserts.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var locked = SqliteFinancialAccountStore.Net(connection, write.Account);
                var balance = Money.FromScaledUnits(locked, this.currency);

                // Re-checked while the write lock is held, so two writers cannot both rule
                // against the same pre-write figure.
                if (AlreadyWritten(connection, write.Account.Uid, write.FundingUid))
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return new AccountFundingWriteResult(
                        AccountFundingWriteStatus.Replayed, balance);
                }

                // A missing account row also fails IsActive and is reported as AccountArchived.
                if (IsActive(connection, write.Account.Uid) == false)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return new AccountFundingWriteResult(
                        AccountFundingWriteStatus.AccountArchived, balance);
                }

                // Only outflows are limited, and the test is strict. With 5000 units held, a
                // withdrawal of 5000 passes and one of 7500 returns InsufficientBalance.
                if (write.Direction == AccountFundingDirection.Out
                    && locked < write.Amount.ScaledUnits)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    return new AccountFundingWriteResult(
                        AccountFundingWriteStatus.InsufficientBalance, balance);
                }

                foreach (var row in legs)
                {
                    SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
                }

                var result = new AccountFundingWriteResult(
                    AccountFundingWriteStatus.Written, balance);

                // The audit entry is appended before COMMIT, so it commits or rolls back together
                // with the ledger rows.
                AuditWithin.Append(this.withinAudit, connection, write.AuditWithin, result, timestamps);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return result;
            }
            catch
            {
                // Any exception, including one from the audit append, rolls the transaction back
                // before it is rethrown.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    private static bool AlreadyWritten(DatastoreConnection connection, Guid accountUid,
        Guid fundingUid)
    {
        // Both directions count: a contribution and a withdrawal posted under one operating
        // UID are one operation.
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            """
            SELECT 1 FROM financial_ledger
            WHERE account_uid = ?1 AND source_uid = ?2 AND source_type IN (101, 102)
            LIMIT 1;
            """);

        try
        {
            SecurityRowStamp.BindUid(statement, 1, accountUid);
            SecurityRowStamp.BindUid(statement, 2, fundingUid);
            // Step returns true as soon as one matching row exists. LIMIT 1 stops the scan there.
            return SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            // Finalizing in finally releases the statement even when binding or stepping throws.
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Only a status of exactly 1 counts as active. Any other value is treated as archived.
    /// </summary>
    private const int ActiveStatus = 1;

    private static bool IsActive(DatastoreConnection connection, Guid accountUid)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT status FROM financial_account WHERE uid = ?1;");

        try
        {
            SecurityRowStamp.BindUid(statement, 1, accountUid);
            return SqliteCall.Step(statement, connection.Handle)
                && raw.sqlite3_column_int(statement, 0) == ActiveStatus;
        }
        finally
        {
            raw.sqlite3_finalize(statement);
        }
    }
}
