namespace TalroVia.Application.Sync;

using TalroVia.Core.Editions;

/// <summary>
/// One held stream's answer for a clock.
///
/// <para>
/// The answer carries its own identity, and that identity is what the pairing is
/// on. <see cref="StreamSetChunk"/> is ordered, and a peer's ordering is an
/// enumeration accident — handed a replanned set, a consumer zipping the lists
/// positionally would file each stream's stock against whichever stream happens
/// to stand at that index now.
/// </para>
/// </summary>
///
/// <remarks>
/// <para>
/// A stream with nothing new still answers. Its <see cref="HeldThroughSeq"/> is
/// what lets the receiver record an empty stream's origin as held — which is also
/// how its <c>LastReceivedAtUtc</c> advances when the medium between the two is
/// an append-only file rather than a layer that stamps on arrival. An empty
/// answer therefore carries no operations, not no value.
/// </para>
///
/// <para>
/// <see cref="OriginClaimedLatestSeq"/> is the concession about that value.
/// <see cref="StreamSetChunk.HeldThroughFor(int, long)"/> is what an answer
/// proves; this is what it was told. Only a receiver that still holds the
/// origin's own log could tell the two apart, and a peer outside the current set
/// has no reason to — which makes a count, not a bit, the strongest honest
/// answer a stream's medium can give. Nothing the set changed: held-through and
/// the peer's word about its head remain separate readings of one answer.
/// </para>
/// </remarks>
[EditionFeature(Feature.SyncRealTime)]
public readonly record struct StreamAnswer(
    ReplicationChunk Chunk, long HeldThroughSeq, long OriginClaimedLatestSeq = 0)
{
    /// <summary>Whether this stream had nothing to ship for the request.</summary>
    public bool IsEmpty => Chunk.IsEmpty;

    /// <summary>
    /// Whether this answer speaks for the peer the caller is asking about.
    /// <see cref="ReplicationChunk"/> exposes the namespace as two fields;
    /// this names the test.
    /// </summary>
    public bool Answers(int ordinal, long epoch)
        => Chunk.DeviceOrdinal == ordinal && Chunk.InstallEpoch == epoch;
}
