using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;

namespace TalroVia.Application.Sync;

/// <summary>The result of applying one replicated document's operations through the shared LWW path.</summary>
[EditionFeature(Feature.BeApp)]
public sealed record DocumentApplyResult(int Written, int AlreadyHeld, OplogCoordinate Through)
{
    /// <summary>
    /// Per-batch placements whose folded quantity the apply changed; empty unless set.
    /// </summary>
    public IReadOnlyList<BatchPlacement> TouchedBatches { get; init; } = Array.Empty<BatchPlacement>();
}

/// <summary>
/// Where a pulled document's picture progress stands: how many of the listed pictures are held,
/// and how many are still missing.
/// </summary>
[EditionFeature(Feature.BeApp)]
public sealed record ProductPictureProgress(ProductPictureState State, int Total, int Held)
{
    /// <summary>
    /// Clamped at zero so Held above Total reports no missing pictures instead of a negative count,
    /// e.g. Total 3, Held 5 gives 0.
    /// </summary>
    public int Missing => Math.Max(0, Total - Held);
}

/// <summary>A durably-held hole in a peer stream.</summary>
[EditionFeature(Feature.BeApp)]
public sealed record OplogHole(long Seq, Guid EntityUid);

/// <summary>
/// One operation's coordinate plus the per-operation audit metadata (the hybrid
/// logical timestamp, operation key, and UTC occurred-at).
/// </summary>
[EditionFeature(Feature.BeApp)]
public readonly record struct ReplicationOperation(
    OplogCoordinate Coordinate,
    OplogEntityKind Kind,
    Guid EntityUid,
    HybridLogicalTimestamp Stamp,
    OperationKey Key,
    long OccurredAtUtc);

/// <summary>One unverified per-stream head claim. <see cref="IsOriginsOwn"/> tells whether the
/// stream's own device made the claim.</summary>
[EditionFeature(Feature.BeApp)]
public readonly record struct PeerClaim(
    StreamIdentity Stream,
    int SourceDeviceOrdinal,
    long ClaimedLatestSeq,
    long? OutboxDepth,
    long ClaimedAtUtc)
{
    /// <summary>
    /// True when the claim came from the stream's own device, e.g. ordinal 4 claiming a stream
    /// whose DeviceOrdinal is 4; any other ordinal is a claim relayed by another peer.
    /// </summary>
    public bool IsOriginsOwn => SourceDeviceOrdinal == Stream.DeviceOrdinal;
}
