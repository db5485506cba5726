using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Finalisation;

/// <summary>
/// The one transaction that finalises any operational document: check the operation store,
/// allocate the number, write the rows, note the operation complete.
///
/// <para>The gate is the order inside this method on the single sanctioned writer:
/// a replay is answered from the stored result before anything else runs, so a retry can
/// neither burn a second number nor write the rows twice.</para>
///
/// <para>This method never updates an operational document: a document that had already been
/// finalised by <i>this</i> operation comes back as a replay, so no path re-finalises a
/// non-draft document by mutation.</para>
/// </summary>
[Core.Capabilities.NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class FinalisationTransaction
{
    readonly DatastoreWriter writer;
    readonly int deviceOrdinal;
    readonly OplogWriter oplog;
    readonly IIdGenerator ids;

    public FinalisationTransaction(DatastoreWriter writer, int deviceOrdinal, OplogWriter oplog, IIdGenerator ids)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.deviceOrdinal = deviceOrdinal;
        this.oplog = oplog;
        this.ids = ids;
    }

    public Task<FinalisationResult> CommitAsync(FinalisationCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        return writer.Submit(connection => Commit(connection, command), cancellationToken);
    }

    FinalisationResult Commit(DatastoreConnection connection, FinalisationCommand command)
    {
        var operations = new SqliteOperationStore(connection);

        // IMMEDIATE takes the write lock before the replay check reads, so two attempts with the
        // same key cannot both see no prior operation and both proceed.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            // Admission runs first inside the transaction: a replay or refusal returns before any
            // number is drawn or row written.
            var admission = new OperationReplayGuard(operations).Admit(command.Key);

            var result = admission switch
            {
                ReplayOriginalResult replay => Replayed(connection, replay),
                RefuseFinalisation refusal => Refused(connection, refusal),
                ProceedWithFinalisation proceed => Proceed(connection, command, proceed, operations),
                _ => throw new InvalidOperationException($"No finalisation branch is defined for admission type {admission.GetType().Name}."),
            };

            return result;
        }
        catch
        {
            TryRollback(connection);
            throw;
        }
    }

    FinalisationResult Proceed(
        DatastoreConnection connection,
        FinalisationCommand command,
        ProceedWithFinalisation proceed,
        SqliteOperationStore operations)
    {
        var allocator = new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal));

        // As late as possible: a refusal has already returned before this point
        // and burned nothing.
        var allocation = allocator.Allocate(command.Series, command.EffectiveTime, command.Calendar);

        // BuildRows runs after allocation because the rows carry the drawn number; the rows are
        // written in the order the list gives them.
        var rows = command.BuildRows(connection, allocation.Number, allocation.DocumentNumber);
        foreach (var row in rows)
        {
            Write(connection, row);
        }

        // The oplog entry is appended on the same connection, so it commits or rolls back with the
        // document rows.
        var appended = oplog.Append(connection, OplogEntityKind.Sale, command.DocumentUid, command.Key, command.EffectiveTime);

        // The seam the sync engine opens at: a committed write of an
        // operational document enqueues a LanUpstreamItem onto this same connection, so the
        // outbox change commits atomically with the document and a rolled-back write enqueues
        // nothing.
        new OutboxRepository(connection).Enqueue(ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.Sale, command.DocumentUid)),
            deviceOrdinal, occurredAtUtc: command.EffectiveTime.ToUnixTimeMilliseconds() * 1000L);

        // The operation is marked complete last, just before commit, so a retry that finds it
        // complete always finds the document rows committed with it.
        operations.RecordResolution(proceed.Operation.Complete(command.DocumentUid, command.EffectiveTime));

        SqliteCall.Execute(connection.Handle, "COMMIT;");

        return new FinalisationResult(
            FinalisationOutcome.Committed,
            command.DocumentUid,
            allocation.DocumentNumber,
            command.Calendar.DayOf(command.EffectiveTime),
            command.EffectiveTime,
            Refusal: null);
    }

    FinalisationResult Replayed(DatastoreConnection connection, ReplayOriginalResult replay)
    {
        // The replay reads the document the original operation produced; the command's own
        // DocumentUid and rows are ignored.
        var (found, number, day, occurredAt) = ReadDocument(connection, replay.Original.ResultUid);

        // Commit is used only to end the transaction here; this branch has written nothing.
        SqliteCall.Execute(connection.Handle, "COMMIT;");

        // A completed operation whose document row cannot be found is reported as its own outcome,
        // not treated as a fresh finalisation.
        var outcome = found ? FinalisationOutcome.Replayed : FinalisationOutcome.ReplayedDocumentUnavailable;
        return new FinalisationResult(outcome, replay.Original.ResultUid, number, day, occurredAt, Refusal: null);
    }

    static FinalisationResult Refused(DatastoreConnection connection, RefuseFinalisation refusal)
    {
        // Nothing was written: no number was drawn and no operation was recorded.
        // The caller surfaces the typed refusal, not an exception: a refused
        // finalisation is an outcome.
        SqliteCall.Execute(connection.Handle, "COMMIT;");

        // BusinessDay and OccurredAtUtc are default on a refusal; only Refusal carries meaning.
        return new FinalisationResult(FinalisationOutcome.Refused, Guid.Empty, string.Empty, default, default, refusal.Reason);
    }

    static (bool Found, string Number, DateOnly Day, DateTimeOffset OccurredAtUtc) ReadDocument(DatastoreConnection connection, Guid documentUid)
    {
        var stmt = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT business_number, business_day, occurred_at_utc FROM sale WHERE uid = ?1;");
        try
        {
            // The id is bound as the same 16-byte form the sale table stores, so the lookup
            // matches on the blob.
            var uid = new byte[16];
            Core.Identity.Uuid7Storage.WriteBytes(documentUid, uid);
            SQLitePCL.raw.sqlite3_bind_blob(stmt, 1, uid);

            // A false step means no row: the document is reported missing rather than throwing.
            if (!SqliteCall.Step(stmt, connection.Handle))
            {
                return (false, string.Empty, default, default);
            }

            var number = SQLitePCL.raw.sqlite3_column_text(stmt, 0).utf8_to_string() ?? string.Empty;
            // business_day is stored as a day number; occurred_at_utc is in microseconds and is
            // divided by 1000 to milliseconds, dropping sub-millisecond precision.
            var day = DateOnly.FromDayNumber(SQLitePCL.raw.sqlite3_column_int(stmt, 1));
            var occurredAt = DateTimeOffset.FromUnixTimeMilliseconds(SQLitePCL.raw.sqlite3_column_int64(stmt, 2) / 1000L);

            return (true, number, day, occurredAt);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(stmt);
        }
    }

    internal static void Write(DatastoreConnection connection, FinalisationRow row)
    {
        var stmt = SqliteCall.PrepareForRead(connection.Handle, row.Sql);
        try
        {
            row.Bind(stmt);
            // The step result is ignored, so a write that returns no row is not treated as a
            // failure here.
            SqliteCall.Step(stmt, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(stmt);
        }
    }

    static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // The original error is the one worth reporting; a rollback on a broken
            // connection adds nothing.
        }
    }
}
