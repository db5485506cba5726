namespace TalroVia.Application.Sync;

using TalroVia.Core.Editions;

/// <summary>
/// One clock's answer gathered across every stream this device holds
/// (<see cref="StreamIdentity.Own"/> and each
/// <see cref="StreamIdentity.Replicated"/>). In issue order.
/// </summary>
/// <remarks>
/// <para>
/// This exists because the chunk a clock yields is otherwise one-stream-deep.
/// The issue states the convergence invariant as "if B has shipped to C the
/// entirety of origin A's oplog *and B's own entries*" — and B's own stock
/// reports are operations of <em>B</em>, which a consumer keyed on A would
/// deliver under A's inventory row. Moving three devices' reports to a
/// device's stock would reintroduce the very silent over-sell
/// <c>SyncApplier</c> was built to close.
/// </para>
///
/// <para>
/// The three meanings a stream carries are kept distinct:
/// </para>
/// <list type="bullet">
/// <item><description>"answered, and had nothing new" — carried
/// (<see cref="StreamAnswer.HeldThroughSeq"/>);</description></item>
/// <item><description>"could not be answered" — carried
/// (<see cref="PullResult.Skipped"/>) so the clock still advances past an
/// unreadable or unshared stream;</description></item>
/// <item><description>"no record at all of the peer" — carried as the peer being
/// absent from <see cref="PullResult.PerPeer"/>, which is what makes losing an
/// appended history distinguishable from never having had one.</description></item>
/// </list>
/// </remarks>
[EditionFeature(Feature.SyncRealTime)]
public sealed record StreamSetChunk(IReadOnlyList<StreamAnswer> Streams)
{
    /// <summary>A set representing nothing at all — no streams and none skipped.</summary>
    public static StreamSetChunk Empty { get; } = new(Array.Empty<StreamAnswer>());

    /// <summary>Number of answering streams, including the empty ones.</summary>
    public int Count => Streams.Count;

    /// <summary>Whether every stream answered empty.</summary>
    public bool IsEmpty => Streams.All(stream => stream.IsEmpty);

    /// <summary>Total operations across every stream.</summary>
    public int Operations => Streams.Sum(stream => stream.Chunk.Operations.Count);

    /// <summary>
    /// How far the answer held <paramref name="ordinal"/>'s work at
    /// <paramref name="epoch"/>, or 0 when the set carries no stream for it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A set carries its own stream's work as well as each peer's own log, so a
    /// caller describing a peer has to ask <i>that</i> peer's namespace — this
    /// reads the proof out for it rather than leaving each caller to know the
    /// shape of <see cref="ReplicationChunk"/>.
    /// </para>
    /// </remarks>
    public long HeldThroughFor(int ordinal, long epoch)
    {
        // Pairing is by each answer's own identity, never by position, because a peer's ordering
        // of the set is an enumeration accident. If two answers ever carried the same identity,
        // the first in issue order would be the one read.
        foreach (var stream in this.Streams)
            if (stream.Answers(ordinal, epoch))
                return stream.HeldThroughSeq;

        // Zero means the set carries no stream for this peer, not that a stream answered and held
        // nothing; an empty stream still reports its own held-through value.
        return 0;
    }
}
