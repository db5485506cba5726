/*
 * Applies one replicated chunk of oplog operations, and optionally their sale-document bodies,
 * inside a single immediate SQLite transaction run through the datastore writer. Place drives the
 * work. Usable bodies are written first, each under its own savepoint. The operations that kept a
 * body are then planned against the stream's highest held seq: ready ones are placed in the oplog,
 * the rest are parked in the deferral store, and parked operations that have become ready are
 * placed and released. A refused chunk or any exception rolls everything back, so oplog entries,
 * document rows and deferrals change together or not at all.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Lands a replication batch in one SQLite transaction. A batch that is
/// refused is rolled back whole.
/// </summary>
[EditionFeature(Feature.Sync3d)]
public sealed class SqliteOplogSink : IOplogSink
{
    /// <summary>
    /// Highest seq recorded for one stream, identified by device ordinal and install epoch;
    /// coalesce turns an empty stream into 0, so 0 means nothing is held.
    /// </summary>
    private const string HeldThroughSql = """
        SELECT coalesce(max(seq), 0) FROM oplog
        WHERE device_ordinal = ?1 AND install_epoch = ?2;
        """;

    private readonly DatastoreWriter writer;
    private readonly OplogWriter oplog;
    private readonly IClock clock;
    private readonly IIdGenerator? ids;

    public SqliteOplogSink(
        DatastoreWriter writer,
        OplogWriter oplog,
        IClock clock,
        IIdGenerator? ids = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(clock);

        this.writer = writer;
        this.oplog = oplog;
        this.clock = clock;
        this.ids = ids;
    }

    public Task<ChunkApplyResult> ApplyAsync(ReplicationChunk chunk, DocumentChunk? documents, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chunk);

        // The chunk is checked before Submit is called, so a null chunk fails without reaching the
        // writer; Atomically is the work handed over together with the token.
        return writer.Submit(
            connection => Atomically(connection, chunk, documents),
            cancellationToken);
    }

    private ChunkApplyResult Atomically(
        DatastoreConnection connection,
        ReplicationChunk chunk,
        DocumentChunk? documents)
    {
        // IMMEDIATE takes the write lock at the start, so the held-through reads inside Place see
        // a state no other writer can change before commit.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var result = Place(connection, chunk, documents);
            // A refusal arrives as a result rather than an exception, so its rollback happens here
            // and the result is still returned to the caller.
            if (result.Rejection != ChunkRejection.None)
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                return result;
            }

            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            // Any failure undoes the whole chunk, including bodies already released from their
            // savepoints, before the exception continues up.
            TryRollback(connection);
            throw;
        }
    }

    /// <summary>
    /// Best-effort rollback on the failure path, so an error from the rollback itself does not
    /// replace the exception being rethrown.
    /// </summary>
    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // The transaction already ended; nothing was written.
        }
    }

    private ChunkApplyResult Place(
        DatastoreConnection connection,
        ReplicationChunk chunk,
        DocumentChunk? documents)
    {
        // Without a document chunk there is no body writer and no carried index, so every
        // operation goes straight to planning and bodyless stays 0.
        var bodies = documents is null ? null : new SaleDocumentWriter(connection);
        // Collects stock-batch placements reported by written bodies; it is trimmed whenever a
        // body is rolled back and is returned in the result.
        var touched = new List<BatchPlacement>();
        var carried = Carried(documents);

        // Bodies land first, each in a savepoint of its own, so the dependency
        // read below judges the rows against what actually landed. An
        // operation whose body is not usable is left out and counted as
        // bodyless.
        IReadOnlyList<ReplicationOperation> operations = chunk.Operations;
        var bodyless = 0;
        if (carried is not null)
        {
            operations = WithBodies(chunk.Operations, carried);
            if (bodies is not null)
            {
                operations = WriteBodies(connection, bodies, operations, carried, touched);
            }

            // Counts operations dropped for lack of a usable or writable body; 10 operations, 6
            // with usable bodies and 4 of those written, gives 6 bodyless.
            bodyless = chunk.Operations.Count - operations.Count;
        }

        // Read after the bodies are written and inside the same transaction, so planning sees the
        // stream's current highest seq.
        var heldThrough = HeldThrough(connection, chunk.DeviceOrdinal, chunk.InstallEpoch);
        // The plan supplies the operations ready to place now, those to park, and the first
        // missing seq when there is a gap.
        var plan = DeferralPolicy.Plan(operations, heldThrough);

        int applied = 0, alreadyHeld = 0, clamped = 0;
        var conflicts = new List<TalroVia.Core.Sync.OplogCoordinate>();
        var deferrals = new SqliteDeferralStore(connection);

        foreach (var operation in plan.Ready)
        {
            // A placement the oplog reports as anything other than inserted, already held or
            // conflicted refuses the whole chunk, which Atomically then rolls back.
            if (!Place(connection, operation, ref applied, ref alreadyHeld, ref clamped, conflicts))
                return ChunkApplyResult.Refused(ChunkRejection.Impossible);
        }

        // What cannot be placed against a missing parent is held here rather
        // than dropped, recorded against the first missing seq, and the row
        // leaves when it is finally placed.
        if (plan.FirstMissingSeq is { } gap)
        {
            var now = ToMicroseconds(clock.Effective);
            foreach (var operation in plan.Deferred)
            {
                deferrals.Defer(operation, gap, now);
            }
        }

        // Runs once, after the new placements may have advanced the stream, so operations parked
        // by earlier chunks can land in this same transaction.
        foreach (var operation in Releasable(connection, deferrals, chunk))
        {
            if (!Place(connection, operation, ref applied, ref alreadyHeld, ref clamped, conflicts))
                return ChunkApplyResult.Refused(ChunkRejection.Impossible);
            // Removed from the store only after a successful placement; on refusal the rollback
            // keeps the parked row.
            deferrals.Release(operation.Coordinate);
        }

        // Re-read after both placement passes; this is the position reported back to the sender.
        var advance = HeldThrough(connection, chunk.DeviceOrdinal, chunk.InstallEpoch);
        var outstanding = deferrals.ReadAfter(chunk.DeviceOrdinal, chunk.InstallEpoch, advance);

        // With advance 41 and three parked operations still beyond it, the result reports 3
        // deferred and awaits seq 42; with advance 0 the coordinate is None.
        return new ChunkApplyResult(applied, alreadyHeld, conflicts, ChunkRejection.None,
            advance == 0 ? TalroVia.Core.Sync.OplogCoordinate.None
                         : new TalroVia.Core.Sync.OplogCoordinate(chunk.DeviceOrdinal, chunk.InstallEpoch, advance))
        {
            Deferred = outstanding.Count,
            AwaitingSeq = outstanding.Count > 0 ? advance + 1 : null,
            Clamped = clamped,
            Bodyless = bodyless,
            TouchedBatches = touched,
        };
    }

    /// <summary>
    /// Indexes the carried documents by seq; a later document at the same
    /// seq replaces an earlier one.
    /// </summary>
    private static Dictionary<long, ReplicationDocument>? Carried(DocumentChunk? documents)
    {
        if (documents is null)
        {
            return null;
        }

        var byCoordinate = new Dictionary<long, ReplicationDocument>();
        foreach (var document in documents.Documents)
        {
            // Keyed by seq alone, so documents are matched to operations by seq and not by device
            // or epoch.
            byCoordinate[document.Coordinate.Seq] = document;
        }

        return byCoordinate;
    }

    /// <summary>
    /// Keeps the leading operations whose body is usable, stopping at the
    /// first whose body is absent, not whole, of a different kind, or does
    /// not decode.
    /// </summary>
    private static List<ReplicationOperation> WithBodies(
        IReadOnlyList<ReplicationOperation> operations,
        Dictionary<long, ReplicationDocument> carried)
    {
        var usable = new List<ReplicationOperation>(operations.Count);
        foreach (var operation in operations)
        {
            // Breaking instead of skipping keeps the result a prefix of the chunk, so no operation
            // is planned ahead of an earlier one that lacks a body.
            if (!carried.TryGetValue(operation.Coordinate.Seq, out var document) ||
                !document.IsWhole ||
                document.Kind != operation.Kind)
            {
                break;
            }

            // Decoding here only tests that the body is readable; Body decodes it again to get the
            // rows.
            if (!SaleDocumentCodec.TryDecode(document.Body.Span, operation.Kind, operation.EntityUid, out _, out _))
            {
                break;
            }

            usable.Add(operation);
        }

        return usable;
    }

    /// <summary>
    /// Writes each document inside a savepoint of its own. A body whose
    /// dependencies are missing, or that trips a foreign key, is rolled back
    /// and ends the run; it and the operations after it are left out.
    /// </summary>
    private List<ReplicationOperation> WriteBodies(
        DatastoreConnection connection,
        SaleDocumentWriter bodies,
        IReadOnlyList<ReplicationOperation> operations,
        Dictionary<long, ReplicationDocument> carried,
        List<BatchPlacement> touched)
    {
        var draftsAreHeld = new List<ReplicationOperation>(operations.Count);
        foreach (var operation in operations)
        {
            // The savepoint nests inside the chunk's transaction, so one document's rows can be
            // undone without losing earlier documents.
            SqliteCall.Execute(connection.Handle, "SAVEPOINT document_body;");
            // Remembers how many placements existed, so a rollback can drop only those this
            // document added.
            var touchedBefore = touched.Count;
            try
            {
                Body(connection, bodies, carried[operation.Coordinate.Seq], operation, touched);
                // Release folds the document's rows into the outer transaction; they still vanish
                // if the chunk is later rolled back.
                SqliteCall.Execute(connection.Handle, "RELEASE document_body;");
            }
            catch (DocumentDependencyMissingException)
            {
                // The first document that cannot land stops the run, keeping the result a prefix
                // as in WithBodies; any other exception passes out to Atomically and rolls back
                // the chunk.
                HoldBack(connection, touched, touchedBefore);
                break;
            }
            catch (SqliteOperationException exception)
                when (exception.ExtendedResultCode == SQLITE_CONSTRAINT_FOREIGNKEY)
            {
                // A row names a parent this peer does not hold yet.
                HoldBack(connection, touched, touchedBefore);
                break;
            }

            draftsAreHeld.Add(operation);
        }

        return draftsAreHeld;
    }

    /// <summary>
    /// Undoes one document's write and gives back the placements it had
    /// already reported.
    /// </summary>
    private static void HoldBack(
        DatastoreConnection connection,
        List<BatchPlacement> touched,
        int batchesBefore)
    {
        // ROLLBACK TO undoes the writes but leaves the savepoint open, so the release after it is
        // needed before the next SAVEPOINT document_body.
        SqliteCall.Execute(connection.Handle, "ROLLBACK TO document_body;");
        SqliteCall.Execute(connection.Handle, "RELEASE document_body;");
        // With 3 placements before and 5 now, the two added by this document are removed.
        touched.RemoveRange(batchesBefore, touched.Count - batchesBefore);
    }

    private void Body(
        DatastoreConnection connection,
        SaleDocumentWriter bodies,
        ReplicationDocument document,
        ReplicationOperation operation,
        List<BatchPlacement> touched)
    {
        // A document already stored is not written again, and its operation still counts as having
        // a body.
        if (bodies.HoldsDocument(operation.Kind, operation.EntityUid))
            return;

        // Only the rows are used from the decode; null rows leave nothing to write, and the
        // operation still counts as having a body.
        SaleDocumentCodec.TryDecode(document.Body.Span, operation.Kind, operation.EntityUid, out var rows, out _);
        if (rows is null)
            return;

        // A document that is not admitted is recorded as refused, with its rows and raw body kept,
        // and returns normally so its operation still goes on to the oplog.
        if (!SalesDocumentEffects.Admits(connection, operation.Kind, rows))
        {
            SalesDocumentEffects.Refused(connection, ids, ToMicroseconds(clock.Effective), operation.Coordinate.DeviceOrdinal, operation.EntityUid);
            RefusedDocuments.Keep(connection, operation.Coordinate, operation.Kind, operation.EntityUid, rows, document.Body, ToMicroseconds(clock.Effective));
            return;
        }

        // Preparation and lot reconciliation run before the write, and the write uses the
        // reconciled rows rather than the decoded ones.
        SalesDocumentEffects.Prepare(connection, ids, ToMicroseconds(clock.Effective), operation.Coordinate.DeviceOrdinal, operation.Kind, rows);
        var reconciled = LotArrival.Reconcile(connection, ids, ToMicroseconds(clock.Effective), operation.Coordinate.DeviceOrdinal, rows);
        var outcome = bodies.Write(reconciled);
        // Stock movements from the write are applied through a sink bound to the same connection
        // and body writer, so they fall inside the current savepoint.
        new StockDeltaApplier(new SqliteStockDeltaSink(connection, bodies)).Apply(outcome.Movements);
        foreach (var movement in outcome.Movements)
        {
            var batch = movement.Row?.Field("batch_uid");
            // Only a 16-byte blob batch uid is reported; it is read as a big-endian Guid together
            // with the movement's location and origin device.
            if (batch is { Kind: DocumentValueKind.Blob, Bytes.Length: 16 })
            {
                touched.Add(new BatchPlacement(
                    new Guid(batch.Value.Bytes.Span, bigEndian: true),
                    movement.LocationUid, movement.OriginDeviceOrdinal));
            }
        }

        SalesDocumentEffects.Apply(connection, operation.Kind, reconciled);
    }

    /// <summary>
    /// Places one operation in the oplog and updates the caller's counters; it returns false only
    /// for a placement outside the three handled outcomes.
    /// </summary>
    private bool Place(
        DatastoreConnection connection,
        ReplicationOperation operation,
        ref int applied,
        ref int alreadyHeld,
        ref int clamped,
        List<TalroVia.Core.Sync.OplogCoordinate> conflicts)
    {
        // OccurredAtUtc is divided by 1000, turning microseconds into milliseconds and dropping
        // the sub-millisecond part.
        var outcome = oplog.Apply(
            connection,
            operation.Coordinate,
            operation.Kind,
            operation.EntityUid,
            operation.Stamp,
            operation.Key,
            DateTimeOffset.FromUnixTimeMilliseconds(operation.OccurredAtUtc / 1000));
        if (outcome.StampClamped)
        {
            clamped++;
        }

        switch (outcome.Placement)
        {
            case OplogPlacement.Inserted:
                applied++;
                return true;
            case OplogPlacement.AlreadyHeld:
                alreadyHeld++;
                return true;
            case OplogPlacement.Conflicted:
                // A held seq with a different meaning is reported as a
                // conflict rather than refusing the batch.
                conflicts.Add(operation.Coordinate);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Held operations the advanced prefix now covers, planned against the
    /// current held-through.
    /// </summary>
    private static IReadOnlyList<ReplicationOperation> Releasable(
        DatastoreConnection connection,
        SqliteDeferralStore deferrals,
        ReplicationChunk chunk)
    {
        // Re-read because the ready operations placed above may have raised it since the first
        // plan was made.
        var heldThrough = HeldThrough(connection, chunk.DeviceOrdinal, chunk.InstallEpoch);
        var held = deferrals.ReadAfter(chunk.DeviceOrdinal, chunk.InstallEpoch, heldThrough);
        // Parked operations are planned against the current position and only the ready part is
        // returned; those still blocked stay parked.
        return held.Count == 0
            ? Array.Empty<ReplicationOperation>()
            : DeferralPolicy.Plan(held, heldThrough).Ready;
    }

    private static long HeldThrough(DatastoreConnection connection, int deviceOrdinal, long installEpoch)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, HeldThroughSql);
        try
        {
            sqlite3_bind_int(statement, 1, deviceOrdinal);
            sqlite3_bind_int64(statement, 2, installEpoch);
            // The 0 fallback covers a step that yields no row.
            return SqliteCall.Step(statement, connection.Handle) ? sqlite3_column_int64(statement, 0) : 0;
        }
        finally
        {
            sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Works at millisecond resolution scaled up; 1.5 seconds after the epoch gives 1500 ms and
    /// then 1,500,000.
    /// </summary>
    private static long ToMicroseconds(DateTimeOffset at) => at.ToUnixTimeMilliseconds() * 1000;
}
