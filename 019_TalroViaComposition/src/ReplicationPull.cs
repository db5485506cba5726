using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Composition;

/// <summary>One replication pull's tallies and its sealed verdict.</summary>
[EditionFeature(Feature.SyncReplication)]
public readonly record struct ReplicationPullOutcome(
    ReplicationPullVerdict Verdict,
    int Applied,
    int AlreadyHeld,
    IReadOnlyList<OplogCoordinate> Conflicts,
    ReplicationRefusal Refusal,
    ChunkRejection Rejection,
    Guid? Incident = null,
    bool DocumentsHeld = false);

/// <summary>
/// A multi-stream pull's verdict: the shared-transport outcomes that end it before any stream, or one
/// per stream run.
/// </summary>
/// <remarks>
/// <see cref="HeldThroughSeq"/> is the sequence the caller already holds before the run, stamped so
/// failure text can report it: a <see cref="SyncInconsistencyCode.TruncationRefresh"/> naming the
/// held sequence is only actionable if the sequence is on it, and the stream outcome beneath does
/// not carry it.
/// </remarks>
[EditionFeature(Feature.SyncReplication)]
public readonly record struct StreamSetPullOutcome(
    ReplicationPullVerdict Verdict,
    IReadOnlyList<ReplicationPullOutcome> Streams,
    ReplicationRefusal Refusal,
    long HeldThroughSeq = 0)
{
    /// <summary>The transport and identity outcomes that end a pull before its first stream.</summary>
    public static StreamSetPullOutcome Refused(ReplicationRefusal refusal)
        => new(ReplicationPullVerdict.Refused, [], refusal);

    /// <summary>Documents applied across every stream that got that far.</summary>
    public int Applied => Streams.Sum(stream => stream.Applied);

    /// <summary>Conflicts reported across every stream that got that far.</summary>
    public int Conflicts => Streams.Sum(stream => stream.Conflicts.Count);

    /// <summary>The shape single-stream callers open on to read one honest verdict.</summary>
    public ReplicationPullOutcome AsPull()
        => new(Verdict, Applied, Streams.Sum(stream => stream.AlreadyHeld),
            [.. Streams.SelectMany(stream => stream.Conflicts)], Refusal,
            Streams.Select(stream => stream.Rejection).FirstOrDefault(rejection => rejection != ChunkRejection.None),
            Streams.Select(stream => stream.Incident).FirstOrDefault(incident => incident is not null),
            Streams.Any(stream => stream.DocumentsHeld));
}
