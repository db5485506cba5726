/*
 * Declares the ports the replication layer works through: sources that read oplog streams,
 * documents and picture progress; sinks that apply oplog chunks, documents, stock deltas and
 * shared rows; and stores that keep cursors, peer claims, backfill runs and incidents. Most carry
 * the replication edition marker. Coordinator reachability, cost folding, held-order claims,
 * counter activity and the pending-work query do not, so they stay visible whatever the edition.
 * The interfaces fix only signatures and return types.
 */
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

public interface ICoordinatorReachability
{
    bool IsReachable { get; }
}

public interface ICostFoldRunner
{
    /// <summary>
    /// The limit caps how much pending work one call takes on, and the result is a list of per-day
    /// outcomes.
    /// </summary>
    Task<IReadOnlyList<CostFoldDayOutcome>> FoldPendingAsync(
        int limit, CancellationToken cancellationToken = default);
}

[EditionFeature(Feature.Replication)]
public interface ISyncIncidentReview
{
    IReadOnlyList<SyncIncidentRow> Unacknowledged(int limit);
}

[EditionFeature(Feature.Replication)]
public interface ISyncLogExport
{
    SyncLogExportResult Export();
}

// -- Sink and outcome ports -------------------------------------------------

public interface IHeldOrderArbiter
{
    Task<ClaimOutcome> ClaimAsync(ClaimRequest request, CancellationToken cancellationToken = default);
}

public interface ICounterActivity
{
    bool SaleInProgress { get; }
}

[EditionFeature(Feature.Replication)]
public interface ISharedEntityHandler
{
    /// <summary>
    /// Kind says which shared entity this handler serves. Manifest, Read by key and Write then all
    /// work on that one kind.
    /// </summary>
    SharedEntityKind Kind { get; }
    IReadOnlyList<SharedManifestEntry> Manifest();
    IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys);
    /// <summary>
    /// Write answers with a SharedRefusal rather than throwing, so a refused row is reported as a
    /// value.
    /// </summary>
    SharedRefusal Write(SharedRow row);
}

[EditionFeature(Feature.Replication)]
public interface IPeerClaimStore
{
    bool Record(PeerClaim claim);
    /// <summary>
    /// About narrows the claims to one stream, while All returns every recorded claim.
    /// </summary>
    IReadOnlyList<PeerClaim> About(StreamIdentity stream);
    IReadOnlyList<PeerClaim> All();
}

[EditionFeature(Feature.Replication)]
public interface ISharedDatasetConflicts
{
    IReadOnlyList<SharedRefusal> Unresolved();
}

[EditionFeature(Feature.Replication)]
public interface IStockDeltaSink
{
    StockDeltaOutcome Apply(StockDeltaOperation delta);
}

[EditionFeature(Feature.Replication)]
public interface IDocumentSink
{
    Task<DocumentApplyResult> ApplyAsync(DocumentChunk chunk, CancellationToken cancellationToken);
}

[EditionFeature(Feature.Replication)]
public interface IOplogSink
{
    /// <summary>
    /// A chunk is applied together with its DocumentChunk, so oplog rows and the documents they
    /// refer to arrive in one call.
    /// </summary>
    Task<ChunkApplyResult> ApplyAsync(
        ReplicationChunk chunk, DocumentChunk documents,
        CancellationToken cancellationToken);
}

[EditionFeature(Feature.Replication)]
public interface ISyncCursorStore
{
    /// <summary>
    /// Cursors are read per peer device ordinal, install epoch and direction, so inbound and
    /// outbound positions for the same peer are kept apart.
    /// </summary>
    OplogCoordinate Read(int peerDeviceOrdinal, long peerInstallEpoch, SyncDirection direction);

    bool Advance(OplogCoordinate through, SyncDirection direction, long atUtc);
}

[EditionFeature(Feature.Replication)]
public interface ISyncIncidentLog
{
    Guid Record(SyncIncident incident);
}

[EditionFeature(Feature.Replication)]
public interface IDocumentBackfillStore
{
    IReadOnlyList<DocumentBackfillRun> Outstanding();
    /// <summary>
    /// Advance moves one backfill run to nextSeq and stamps it with atUtc, and its bool reports
    /// whether the move was recorded.
    /// </summary>
    bool Advance(DocumentBackfillRun run, long nextSeq, long atUtc);
}

// -- Source ports -----------------------------------------------------------

[EditionFeature(Feature.Replication)]
public interface IOplogSource
{
    IReadOnlyList<StreamPosition> Streams();
    /// <summary>
    /// Reads one run from the stream named by device ordinal and install epoch, starting from the
    /// after coordinate and capped at maximumRows. Streams lists the positions that can be read.
    /// </summary>
    OplogRun ReadAfter(int deviceOrdinal, long installEpoch, OplogCoordinate after, int maximumRows);
}

[EditionFeature(Feature.Replication)]
public interface IProductPictureProgress
{
    ProductPictureProgress Read();
}

public interface IPendingWorkQuery
{
    PendingWorkSummary Read();
}

[EditionFeature(Feature.Replication)]
public interface IDocumentSource
{
    IReadOnlyList<ReplicationDocument> Read(DocumentRequest request);
}

[EditionFeature(Feature.Replication)]
public interface IDocumentFetch
{
    /// <summary>
    /// This takes the same DocumentRequest as IDocumentSource but returns a DocumentChunk
    /// asynchronously, where IDocumentSource returns the documents directly.
    /// </summary>
    Task<DocumentChunk> FetchAsync(DocumentRequest request, CancellationToken cancellationToken);
}
