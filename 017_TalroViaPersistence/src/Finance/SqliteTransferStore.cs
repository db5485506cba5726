/*
 * Records money transfers between accounts and their reversals, and reads them back one at a time
 * or as a day-range page with totals. Post and Reverse follow one path. Before the transaction
 * they resolve the numbering series, take a timestamp and open a journal operation. Inside a BEGIN
 * IMMEDIATE transaction they run the refusal checks, allocate the number, insert the row, write
 * the ledger legs, and queue the oplog entry, the upstream outbox item and the operation's
 * resolution. Journalled abandons the operation whenever the write ends in anything but Written or
 * throws, and InTransaction rolls back on any exception.
 */
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Numbering;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Moves between money accounts, in <c>account_transfer</c>: a transfer and its reversal are rows
/// of the one table (the reversal names the transfer in <c>reverses_uid</c>), each numbered from the
/// branch's transfer series and posting its legs to <c>financial_ledger</c> (source types 91 and 92)
/// in the same transaction, with its operation, oplog entry and upstream item for the branch network.
/// </summary>
public sealed class SqliteTransferStore : ITransferStore, IWritesAuditWithinTransaction
{
    private const int TransferSourceType = 91;
    private const int ReversalSourceType = 92;

    /// <summary>
    /// This projection is shared by Find, Read and Reverse; each appends its own WHERE clause. The
    /// actor's name falls back from display name to full name to username, skipping blanks. Column
    /// 14 says whether any reversal names this row. Columns 15 and 16 carry the reversed transfer's
    /// number and the reversal's number, each empty when there is none.
    /// </summary>
    private const string SelectRecord = """
        SELECT t.uid, coalesce(t.document_number, ''), t.from_account_uid, coalesce(t.from_account_name, ''),
               t.to_account_uid, coalesce(t.to_account_name, ''), coalesce(t.amount_e4, 0), coalesce(t.fee_e4, 0),
               coalesce(t.note, ''), t.reverses_uid, coalesce(t.void_reason, ''),
               coalesce((SELECT coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username) FROM app_user u WHERE u.uid = t.user_uid), ''),
               coalesce(t.occurred_at_utc, 0), coalesce(t.business_day, 0),
               EXISTS (SELECT 1 FROM account_transfer v WHERE v.reverses_uid = t.uid),
               coalesce((SELECT o.document_number FROM account_transfer o WHERE o.uid = t.reverses_uid), ''),
               coalesce((SELECT v.document_number FROM account_transfer v WHERE v.reverses_uid = t.uid), '')
        FROM account_transfer t
        """;

    private readonly DatastoreWriter writer;
    private readonly INumberingSeriesStore series;
    /// <summary>
    /// Built from the clock, its confidence and the device ordinal. It supplies each write's
    /// timestamps and the device and time columns bound into every row.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    private readonly BusinessDayCalendar calendar;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    private readonly IIdGenerator ids;
    /// <summary>
    /// Optional; when it is null, AuditsWithinTransaction reports false.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;
    /// <summary>
    /// Invoked at decision time inside Post, so a changed policy applies to the next move without
    /// rebuilding the store.
    /// </summary>
    private readonly Func<BelowZeroPolicy> belowZeroPolicy;

    public SqliteTransferStore(DatastoreWriter writer, INumberingSeriesStore series, IClock clock,
        Func<TimeConfidence> clockConfidence, BusinessDayCalendar calendar, Currency baseCurrency, Guid branchUid,
        int deviceOrdinal, OperationJournal journal, OplogWriter oplog, IIdGenerator ids, InTransactionAudit? withinAudit,
        Func<BelowZeroPolicy> belowZeroPolicy)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(belowZeroPolicy);
        this.writer = writer;
        this.series = series;
        // The clock and its confidence reach this class only through this stamp.
        stamp = new SecurityRowStamp(clock, clockConfidence, deviceOrdinal);
        this.calendar = calendar;
        currency = baseCurrency;
        this.branchUid = branchUid;
        this.journal = journal;
        this.oplog = oplog;
        this.ids = ids;
        this.withinAudit = withinAudit;
        this.belowZeroPolicy = belowZeroPolicy;
    }

    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <summary>The transfer or reversal <paramref name="uid"/>; <c>null</c> when there is none.</summary>
    public TransferRecord? Find(Guid uid) =>
        writer.Read(connection => CatalogRead.One(connection, SelectRecord + " WHERE t.uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRecord));

    /// <summary>
    /// Up to <paramref name="limit"/> transfers of the business days in <paramref name="range"/>,
    /// newest first, and the money moved and fees taken by every transfer in it that stands (no
    /// reversal, nothing reversed).
    /// </summary>
    public TransferList Read(DateRange range, int limit)
    {
        // A negative limit is treated as zero.
        var take = Math.Max(0, limit);
        return writer.Read(connection =>
        {
            // Shared by the page query and the totals query, which both number the day bounds ?1
            // and ?2.
            void Bind(sqlite3_stmt statement)
            {
                raw.sqlite3_bind_int(statement, 1, range.From.DayNumber);
                raw.sqlite3_bind_int(statement, 2, range.To.DayNumber);
            }

            // One row more than asked for is fetched to tell whether more exist. With a limit of
            // 50, up to 51 rows come back, 50 are kept, and the last argument of the list is true
            // only when the 51st arrived.
            var rows = CatalogRead.Many(connection,
                SelectRecord + " WHERE t.business_day BETWEEN ?1 AND ?2 ORDER BY t.occurred_at_utc DESC, t.uid DESC LIMIT ?3;",
                statement =>
                {
                    Bind(statement);
                    raw.sqlite3_bind_int(statement, 3, take + 1);
                },
                ReadRecord);
            // Totals cover the whole range, not just the returned page. They skip both reversals
            // and transfers that have been reversed, so a move that was later reversed counts zero
            // times. The last column counts the standing transfers that took a fee.
            var totals = CatalogRead.One(connection,
                """
                SELECT coalesce(sum(t.amount_e4), 0), coalesce(sum(t.fee_e4), 0), count(*),
                       coalesce(sum(CASE WHEN t.fee_e4 > 0 THEN 1 ELSE 0 END), 0)
                FROM account_transfer t
                WHERE t.business_day BETWEEN ?1 AND ?2 AND t.reverses_uid IS NULL
                  AND NOT EXISTS (SELECT 1 FROM account_transfer v WHERE v.reverses_uid = t.uid);
                """,
                Bind,
                statement => new TransferTotals(
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 0), currency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency),
                    raw.sqlite3_column_int(statement, 2),
                    raw.sqlite3_column_int(statement, 3)));
            return new TransferList(rows.Take(take).ToList(), totals, rows.Count > take);
        });
    }

    public TransferWriteResult Post(TransferWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // The series is resolved for the branch with no register. A missing or unbuildable series
        // refuses before any timestamp is taken or any operation opened.
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.AccountTransfer, branchUid, registerUid: null);
        if (definition is null || !definition.TryBuild(out var numbering, out _))
        {
            return Refusal(TransferWriteStatus.NoNumberingSeries, Guid.Empty, string.Empty);
        }

        // One stamp gives the row, the ledger legs, the oplog entry and the audit the same times.
        // The business day follows from the occurrence time through the calendar.
        var timestamps = stamp.Take();
        var day = calendar.DayOf(timestamps.OccurredAtUtc);
        // Stored as 32 hex digits without hyphens, the form the replay lookup below matches
        // against.
        var requestKey = write.RequestKey.ToString("N");
        // Opened before the transaction. From here on it is either completed inside the
        // transaction or abandoned by Journalled.
        var operation = journal.Open(stamp.DeviceOrdinal, OplogEntityKind.AccountTransfer, timestamps.OccurredAtUtc);
        // The writer's task is waited on synchronously, so Post returns only after the transaction
        // has committed or rolled back.
        return Journalled(operation, timestamps.OccurredAtUtc, () => writer.Submit(connection => InTransaction(connection, () =>
        {
            // A request sent again under the same key gets back the transfer it recorded.
            if (CatalogRead.One(connection,
                    "SELECT uid, coalesce(document_number, '') FROM account_transfer WHERE request_key = ?1 AND reverses_uid IS NULL;",
                    statement => raw.sqlite3_bind_text(statement, 1, requestKey),
                    statement => ((Guid Uid, string Number)?)(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                        raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty)) is { } replayed)
            {
                // Replayed is not Written, so Journalled abandons the operation opened for this
                // retry, while the earlier transfer's uid and number go back to the caller.
                return Refusal(TransferWriteStatus.Replayed, replayed.Uid, replayed.Number);
            }

            // Both balances are read inside the transaction and returned with the result,
            // including on every refusal from here on.
            var fromBefore = Money.FromScaledUnits(SqliteFinancialAccountStore.Net(connection, write.From), currency);
            var toBefore = Money.FromScaledUnits(SqliteFinancialAccountStore.Net(connection, write.To), currency);
            // A move tied to a card settlement goes ahead only while that settlement is still
            // waiting for the amount plus the fee, in scaled units.
            if (write.Settlement is { } settlement
                && !SqliteCardSettlementStore.IsWaitingFor(connection, settlement.SettlementUid,
                    write.Amount.ScaledUnits + write.Fee.ScaledUnits))
            {
                return Refusal(TransferWriteStatus.SettlementClosed, Guid.Empty, string.Empty, fromBefore, toBefore);
            }

            // Read under the write lock, so two moves cannot both spend the same balance.
            var leaving = write.Amount + write.Fee;
            // Stays null unless the move takes the source below what it held; it then keeps the
            // balance before the move. Example: with 100 held, an amount of 90 and a fee of 20
            // make 110 leaving, so the overdraft decision applies and OverdrawnFrom is 100.
            // Leaving exactly what is held needs no decision.
            Money? overdrawn = null;
            if (fromBefore < leaving)
            {
                // With FollowsBelowZeroPolicy set, the guard weighs the balance, the amount
                // leaving, the caller's overdraft flag and the current policy. Otherwise the
                // caller's flag alone decides.
                var mayProceed = write.FollowsBelowZeroPolicy
                    ? BelowZeroGuard.Decide(fromBefore, leaving, write.AllowOverdraft, belowZeroPolicy()).MayProceed
                    : write.AllowOverdraft;
                if (!mayProceed)
                {
                    return Refusal(TransferWriteStatus.InsufficientBalance, Guid.Empty, string.Empty, fromBefore, toBefore);
                }

                overdrawn = fromBefore;
            }

            // The number is allocated only after every refusal check has passed, so a refused move
            // takes no number. Its counter is written on this same connection, inside the
            // transaction.
            var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, stamp.DeviceOrdinal))
                .Allocate(numbering, timestamps.OccurredAtUtc, calendar);
            InsertRow(connection, write.TransferUid, allocation.DocumentNumber, definition.Uid, allocation.Number, requestKey,
                write.From, write.To, write.Amount, write.Fee, write.Note ?? string.Empty, reversesUid: null, voidReason: null,
                write.ActorUid, day, timestamps, operation.Key.Value);
            // The legs are written in the same transaction as the row, so a failure in any of them
            // rolls back the transfer and its number.
            WriteLegs(connection, write.Journal, write.LedgerUids, TransferSourceType, write.TransferUid, day, timestamps);
            if (write.Settlement is { } link)
            {
                // The settlement is closed against this transfer with the same amount and fee that
                // were checked above.
                SqliteCardSettlementStore.MarkSettled(connection, link.SettlementUid, write.TransferUid, write.ActorUid,
                    write.Amount.ScaledUnits, write.Fee.ScaledUnits, day);
            }

            // Queued only after the row and legs exist. The upstream item and the operation's
            // resolution therefore persist only if the whole transaction commits.
            Queue(connection, operation, write.TransferUid, timestamps.OccurredAtUtc);
            var result = new TransferWriteResult(TransferWriteStatus.Written, write.TransferUid, allocation.DocumentNumber,
                fromBefore, toBefore) { OverdrawnFrom = overdrawn };
            // Appended on the same connection inside the transaction, with the result that goes
            // back to the caller.
            AuditWithin.Append(withinAudit, connection, write.AuditWithin, result, timestamps);
            return result;
        })).GetAwaiter().GetResult());
    }

    public TransferWriteResult Reverse(TransferReversalWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.AccountTransfer, branchUid, registerUid: null);
        if (definition is null || !definition.TryBuild(out var numbering, out _))
        {
            return Refusal(TransferWriteStatus.NoNumberingSeries, Guid.Empty, string.Empty);
        }

        var timestamps = stamp.Take();
        var day = calendar.DayOf(timestamps.OccurredAtUtc);
        var operation = journal.Open(stamp.DeviceOrdinal, OplogEntityKind.AccountTransfer, timestamps.OccurredAtUtc);
        return Journalled(operation, timestamps.OccurredAtUtc, () => writer.Submit(connection => InTransaction(connection, () =>
        {
            // The original is read inside the transaction, so a reversal another write recorded
            // meanwhile is seen.
            var original = CatalogRead.One(connection, SelectRecord + " WHERE t.uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, write.OriginalUid), ReadRecord);
            // A reversal cannot itself be reversed. This refusal comes before the balances are
            // read, so its balances are reported as zero.
            if (original is null || original.IsReversal)
            {
                return Refusal(TransferWriteStatus.UnknownTransfer, Guid.Empty, string.Empty);
            }

            var fromBefore = Money.FromScaledUnits(SqliteFinancialAccountStore.Net(connection, write.From), currency);
            var toBefore = Money.FromScaledUnits(SqliteFinancialAccountStore.Net(connection, write.To), currency);
            if (original.IsVoided)
            {
                return Refusal(TransferWriteStatus.AlreadyVoided, Guid.Empty, string.Empty, fromBefore, toBefore);
            }

            // The money that arrived must still be there to go back.
            if (toBefore < write.Amount)
            {
                // Only the amount is compared, not the fee. Example: if 80 arrived and 30 has
                // since been spent, 50 remains, and a reversal of 80 is refused.
                return Refusal(TransferWriteStatus.DestinationSpent, Guid.Empty, string.Empty, fromBefore, toBefore);
            }

            var allocation = new NumberingAllocator(new SqliteNumberingCounterStore(connection, stamp.DeviceOrdinal))
                .Allocate(numbering, timestamps.OccurredAtUtc, calendar);
            // The reversal carries no request key, so Post's replay check never matches it. It
            // names the original in reverses_uid and stores the caller's reason as its void
            // reason.
            InsertRow(connection, write.ReversalUid, allocation.DocumentNumber, definition.Uid, allocation.Number, requestKey: null,
                write.From, write.To, write.Amount, write.Fee, string.Empty, write.OriginalUid, write.Reason, write.ActorUid, day,
                timestamps, operation.Key.Value);
            WriteLegs(connection, write.Journal, write.LedgerUids, ReversalSourceType, write.ReversalUid, day, timestamps);
            Queue(connection, operation, write.ReversalUid, timestamps.OccurredAtUtc);
            // OverdrawnFrom is never set on a reversal.
            var result = new TransferWriteResult(TransferWriteStatus.Written, write.ReversalUid, allocation.DocumentNumber,
                fromBefore, toBefore);
            AuditWithin.Append(withinAudit, connection, write.AuditWithin, result, timestamps);
            return result;
        })).GetAwaiter().GetResult());
    }

    /// <summary>
    /// Balances not yet read default to zero in the base currency.
    /// </summary>
    private TransferWriteResult Refusal(TransferWriteStatus status, Guid uid, string number, Money? fromBefore = null,
        Money? toBefore = null) =>
        new(status, uid, number, fromBefore ?? Money.Zero(currency), toBefore ?? Money.Zero(currency));

    /// <summary>
    /// Account names are copied into the row beside their uids, and reads return these stored
    /// names. Placeholders ?19 to ?24 are filled by BindDeviceAndTime.
    /// </summary>
    private void InsertRow(DatastoreConnection connection, Guid uid, string documentNumber, Guid seriesUid, long businessNumber,
        string? requestKey, FinancialAccount from, FinancialAccount to, Money amount, Money fee, string note, Guid? reversesUid,
        string? voidReason, Guid actorUid, DateOnly day, DocumentTimestamps timestamps, Guid operationUid) =>
        SecurityRowStamp.Execute(connection, """
            INSERT INTO account_transfer (
              uid, document_number, series_uid, business_number, request_key, from_account_uid, from_account_name,
              to_account_uid, to_account_name, amount_e4, fee_e4, note, reverses_uid, void_reason, user_uid, branch_uid,
              business_day, operation_uid,
              device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22, ?23, ?24);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_text(statement, 2, documentNumber);
                SecurityRowStamp.BindUid(statement, 3, seriesUid);
                raw.sqlite3_bind_int64(statement, 4, businessNumber);
                // Reversals bind NULL here; posted transfers bind their request key.
                if (requestKey is null)
                {
                    raw.sqlite3_bind_null(statement, 5);
                }
                else
                {
                    raw.sqlite3_bind_text(statement, 5, requestKey);
                }

                SecurityRowStamp.BindUid(statement, 6, from.Uid);
                raw.sqlite3_bind_text(statement, 7, from.Name);
                SecurityRowStamp.BindUid(statement, 8, to.Uid);
                raw.sqlite3_bind_text(statement, 9, to.Name);
                raw.sqlite3_bind_int64(statement, 10, amount.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 11, fee.ScaledUnits);
                raw.sqlite3_bind_text(statement, 12, note);
                CatalogRead.BindNullableUid(statement, 13, reversesUid);
                if (voidReason is null)
                {
                    raw.sqlite3_bind_null(statement, 14);
                }
                else
                {
                    raw.sqlite3_bind_text(statement, 14, voidReason);
                }

                SecurityRowStamp.BindUid(statement, 15, actorUid);
                // The store's own branch is used, not one taken from the request.
                SecurityRowStamp.BindUid(statement, 16, branchUid);
                raw.sqlite3_bind_int(statement, 17, day.DayNumber);
                SecurityRowStamp.BindUid(statement, 18, operationUid);
                stamp.BindDeviceAndTime(statement, 19, timestamps);
            });

    /// <summary>
    /// Each row that LedgerRows.Described yields from the journal and ledger uids is written
    /// through FinalisationTransaction on this connection. Every row is tagged with the source
    /// type, the document uid, the branch and the stamp's times.
    /// </summary>
    private void WriteLegs(DatastoreConnection connection, LedgerJournal legs, IReadOnlyList<Guid> ledgerUids, int sourceType,
        Guid sourceUid, DateOnly day, DocumentTimestamps timestamps)
    {
        foreach (var row in LedgerRows.Described(legs, ledgerUids, sourceType, sourceUid, branchUid, stamp.DeviceOrdinal,
                     timestamps.OccurredAtUtc, day, timestamps.SystemClockUtc, timestamps.Monotonic, timestamps.Confidence))
        {
            FinalisationTransaction.Write(connection, row);
        }
    }

    /// <summary>The document's oplog entry and upstream item, then the operation's resolution, on the same connection.</summary>
    private void Queue(DatastoreConnection connection, OpenOperation operation, Guid documentUid, DateTimeOffset occurredAt)
    {
        // The append returns the coordinate that the upstream outbox item carries.
        var appended = oplog.Append(connection, OplogEntityKind.AccountTransfer, documentUid, operation.Key, occurredAt);
        // The outbox time is in microseconds, from milliseconds times 1,000; 1,500 ms becomes
        // 1,500,000.
        new OutboxRepository(connection).Enqueue(
            ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.AccountTransfer, documentUid)),
            stamp.DeviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000L);
        // Completing the operation here, inside the transaction, ties its resolution to the
        // document's commit.
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(documentUid, occurredAt));
    }

    /// <summary>Runs the write; an operation that wrote nothing is recorded as abandoned.</summary>
    private TransferWriteResult Journalled(OpenOperation operation, DateTimeOffset now, Func<TransferWriteResult> write)
    {
        // An exception abandons the operation and is rethrown unchanged.
        try
        {
            var result = write();
            if (result.Status != TransferWriteStatus.Written)
            {
                journal.Abandon(operation, now);
            }

            return result;
        }
        catch
        {
            journal.Abandon(operation, now);
            throw;
        }
    }

    private static T InTransaction<T>(DatastoreConnection connection, Func<T> work)
    {
        // BEGIN IMMEDIATE takes SQLite's write lock at the start, so no other writer runs between
        // the balance reads and the writes that follow. Work that returns normally commits,
        // refusals included.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var result = work();
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }

    /// <summary>
    /// Column order must match SelectRecord. Missing account uids read as Guid.Empty, the time is
    /// stored in microseconds and the business day as a day number.
    /// </summary>
    private TransferRecord ReadRecord(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
        CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
        raw.sqlite3_column_text(statement, 3).utf8_to_string() ?? string.Empty,
        CatalogRead.NullableUid(statement, 4) ?? Guid.Empty,
        raw.sqlite3_column_text(statement, 5).utf8_to_string() ?? string.Empty,
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 6), currency),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), currency),
        raw.sqlite3_column_text(statement, 8).utf8_to_string() ?? string.Empty,
        CatalogRead.NullableUid(statement, 9),
        raw.sqlite3_column_text(statement, 10).utf8_to_string() ?? string.Empty,
        raw.sqlite3_column_text(statement, 11).utf8_to_string() ?? string.Empty,
        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 12)),
        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 13)),
        raw.sqlite3_column_int(statement, 14) != 0,
        raw.sqlite3_column_text(statement, 15).utf8_to_string() ?? string.Empty,
        raw.sqlite3_column_text(statement, 16).utf8_to_string() ?? string.Empty);
}
