/*
 * Applies one chunk of replicated sale documents through the shared datastore writer, all inside a
 * single immediate SQLite transaction. Documents are taken in sequence order, and each must match
 * the oplog row at its coordinate and decode to rows rooted at that row's entity. A matching
 * document is then skipped because it is already held, recorded as refused, or written with its
 * stock movements under a savepoint. The last handled coordinate moves the backfill checkpoints
 * for its device and install epoch. The result reports the applied and skipped counts, that
 * coordinate and the batches the written movements touched.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using Uuid7 = TalroVia.Core.Identity.Uuid7Storage;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Materializes replicated sale documents. A chunk's body rows, stock movements and backfill
/// checkpoint commit in one transaction; the ordered run stops at the first gap or at a document
/// that cannot be applied, and the checkpoint advances only through the last handled document.
/// </summary>
[EditionFeature(Feature.PeerReplication)]
public sealed class SqliteDocumentSink : IDocumentSink
{
    /// <summary>
    /// Fetches the oplog entry recorded at a coordinate; the three positional parameters are bound
    /// in Occupant as device ordinal, install epoch and sequence.
    /// </summary>
    private const string OccupantSql =
        "SELECT entity_uid, entity_kind FROM oplog\n"
        + "WHERE device_ordinal = ?1 AND install_epoch = ?2 AND seq = ?3;";

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    /// <summary>
    /// Optional; passed as is to the effect and lot helpers, so they receive null when none was
    /// supplied.
    /// </summary>
    private readonly IIdGenerator? ids;

    public SqliteDocumentSink(DatastoreWriter writer, IClock clock, IIdGenerator? ids = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
        this.ids = ids;
    }

    public Task<DocumentApplyResult> ApplyAsync(
        DocumentChunk chunk,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chunk);
        // The delegate runs on the writer's connection, so Atomically and everything it calls
        // share that one handle.
        return writer.Submit(
            connection => Atomically(connection, chunk),
            cancellationToken);
    }

    private DocumentApplyResult Atomically(
        DatastoreConnection connection,
        DocumentChunk chunk)
    {
        // IMMEDIATE takes the write lock up front, so the whole chunk runs under it rather than
        // upgrading from a read lock partway through.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");

        try
        {
            var result = Apply(connection, chunk);
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            // A failed rollback is swallowed so that the exception which aborted the chunk is the
            // one rethrown.
            try
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            }
            catch (SqliteOperationException)
            {
            }

            throw;
        }
    }

    private DocumentApplyResult Apply(
        DatastoreConnection connection,
        DocumentChunk chunk)
    {
        // This local shadows the injected writer field; here it is the per-connection sale
        // document writer.
        var writer = new SaleDocumentWriter(connection);
        var deltas = new StockDeltaApplier(new SqliteStockDeltaSink(connection, writer));
        var touched = new List<BatchPlacement>();
        var advanced = 0;
        var skipped = 0;
        // While this is None, the first ordered document is accepted whatever its sequence number.
        var through = OplogCoordinate.None;
        // Only Seq is used for ordering; device ordinal and install epoch are not compared here.
        var ordered = chunk.Documents
            .OrderBy(document => document.Coordinate.Seq);

        foreach (var document in ordered)
        {
            if (through.IsSome)
            {
                // For example, after sequence 41 only 42 continues the run; a repeated 41 or a
                // jump to 43 stops it.
                var expected = through.Seq + 1;
                if (document.Coordinate.Seq != expected)
                {
                    break;
                }
            }

            var occupant = Occupant(connection, document.Coordinate);
            // Any mismatch stops before through is updated, so the checkpoint stays just past the
            // previous document.
            if (occupant is not { } locus
                || !document.IsWhole
                || document.Kind != locus.EntityKind
                || !ReplicationWireKinds.Carries(document.Kind))
            {
                break;
            }

            // The root uid decoded from the body must equal the entity uid the oplog holds for
            // this coordinate.
            if (!SaleDocumentCodec.TryDecodeRoot(
                document.Body.Span,
                document.Kind,
                out var rootUid)
                || rootUid != locus.EntityUid)
            {
                break;
            }

            if (!SaleDocumentCodec.TryDecode(
                document.Body.Span,
                document.Kind,
                rootUid,
                out var rows,
                out var malformation)
                || rows is null)
            {
                break;
            }

            // Documents already present count as skipped, yet through still moves past them.
            if (writer.HoldsDocument(document.Kind, locus.EntityUid))
            {
                skipped++;
            }
            else if (!SalesDocumentEffects.Admits(connection, document.Kind, rows))
            {
                // A refused document is recorded and kept, counted as skipped, and still advances
                // through, so it is not met again at the next backfill position.
                SalesDocumentEffects.Refused(
                    connection,
                    ids,
                    ToMicroseconds(clock.Effective),
                    document.Coordinate.DeviceOrdinal,
                    locus.EntityUid);
                RefusedDocuments.Keep(
                    connection,
                    document.Coordinate,
                    document.Kind,
                    locus.EntityUid,
                    rows,
                    document.Body,
                    ToMicroseconds(clock.Effective));
                skipped++;
            }
            else
            {
                // The savepoint lets a missing dependency or foreign key failure undo only this
                // document's partial writes while earlier documents stay for the outer commit.
                SqliteCall.Execute(connection.Handle, "SAVEPOINT document_body;");

                try
                {
                    SalesDocumentEffects.Prepare(
                        connection,
                        ids,
                        ToMicroseconds(clock.Effective),
                        document.Coordinate.DeviceOrdinal,
                        document.Kind,
                        rows);

                    // The rows returned by lot reconciliation, not the decoded ones, are what gets
                    // written and what the effects see.
                    var admitted = LotArrival.Reconcile(
                        connection,
                        ids,
                        ToMicroseconds(clock.Effective),
                        document.Coordinate.DeviceOrdinal,
                        rows);

                    var result = writer.Write(admitted);
                    deltas.Apply(result.Movements);
                    SalesDocumentEffects.Apply(connection, document.Kind, admitted);
                    SqliteCall.Execute(connection.Handle, "RELEASE document_body;");

                    // Batches are recorded only after the savepoint is released, so rolled-back
                    // movements never appear.
                    touched.AddRange(Batches(result.Movements));
                }
                catch (DocumentDependencyMissingException)
                {
                    // ROLLBACK TO leaves the savepoint open, so RELEASE is still needed; breaking
                    // leaves this document uncounted and the checkpoint before it.
                    SqliteCall.Execute(connection.Handle, "ROLLBACK TO document_body;");
                    SqliteCall.Execute(connection.Handle, "RELEASE document_body;");
                    break;
                }
                catch (SqliteOperationException exception)
                    when (exception.ExtendedResultCode == raw.SQLITE_CONSTRAINT_FOREIGNKEY)
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK TO document_body;");
                    SqliteCall.Execute(connection.Handle, "RELEASE document_body;");
                    break;
                }

                advanced++;
            }

            through = document.Coordinate;
        }

        // When no document was handled, no checkpoint changes.
        if (through.IsSome)
        {
            Advance(connection, through);
        }

        return new DocumentApplyResult(advanced, skipped, through)
        {
            TouchedBatches = touched,
        };
    }

    private void Advance(
        DatastoreConnection connection,
        OplogCoordinate through)
    {
        // Every outstanding run for the same device and install epoch moves to the next sequence
        // to fetch: a through seq of 57 sets 58.
        var backfill = new SqliteDocumentBackfillStore(connection);
        foreach (var run in backfill.Outstanding())
        {
            if (run.DeviceOrdinal == through.DeviceOrdinal
                && run.InstallEpoch == through.InstallEpoch)
            {
                backfill.Advance(run, through.Seq + 1, ToMicroseconds(clock.Effective));
            }
        }
    }

    /// <summary>
    /// Lazily yields only movements whose row carries a 16-byte blob batch_uid, read as a
    /// big-endian Guid; AddRange drains it.
    /// </summary>
    private static IEnumerable<BatchPlacement> Batches(
        IReadOnlyList<StockDeltaOperation> movements)
    {
        foreach (var movement in movements)
        {
            if (movement.Row?.Field("batch_uid") is { Kind: DocumentValueKind.Blob } value
                && value.Bytes.Length == 16)
            {
                yield return new BatchPlacement(
                    new Guid(value.Bytes.Span, bigEndian: true),
                    movement.LocationUid,
                    movement.OriginDeviceOrdinal);
            }
        }
    }

    /// <summary>
    /// Returns null when no oplog row exists at the coordinate; the kind column is cast directly to
    /// the enum.
    /// </summary>
    private static (Guid EntityUid, OplogEntityKind EntityKind)? Occupant(
        DatastoreConnection connection,
        OplogCoordinate coordinate)
    {
        var statement = SqliteCall.PrepareForRead(connection.Handle, OccupantSql);
        try
        {
            _ = raw.sqlite3_bind_int(statement, 1, coordinate.DeviceOrdinal);
            _ = raw.sqlite3_bind_int64(statement, 2, coordinate.InstallEpoch);
            _ = raw.sqlite3_bind_int64(statement, 3, coordinate.Seq);
            return SqliteCall.Step(statement, connection.Handle)
                ? (Uuid7.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                   (OplogEntityKind)raw.sqlite3_column_int(statement, 1))
                : null;
        }
        finally
        {
            _ = raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Precision is only milliseconds: 1.5 seconds after the epoch gives 1,500,000, and any
    /// sub-millisecond part is lost.
    /// </summary>
    private static long ToMicroseconds(DateTimeOffset at) =>
        at.ToUnixTimeMilliseconds() * 1000;
}
