using TalroVia.Core.Editions;
using TalroVia.Core.Sync;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Sync;

/// <summary>
/// One row of the branch-stream merge: a stream, how far this device
/// holds it, and what the peer claims on record say about it.
/// </summary>
[EditionFeature(Feature.ClusterPairing)]
public sealed record BranchStreamRow(
    StreamIdentity Stream,
    long HeldThroughSeq,
    long? OriginClaimedLatestSeq,
    int? RelayOrdinal,
    long? RelayHeldThroughSeq,
    bool IsThisDevice,
    long? OriginClaimedAtUtc = null)
{
    /// <summary>
    /// <c>true</c> when the origin's own claim carried its recording time.
    /// </summary>
    public bool HasClaimedAt => OriginClaimedAtUtc is > 0;

    /// <summary>
    /// <c>origin-claimed-latest − held-through</c>, when an origin claim
    /// is held and exceeds what this device holds; otherwise <c>null</c>.
    /// </summary>
    public long? BehindBy => OriginClaimedLatestSeq is { } claimed && claimed > HeldThroughSeq
        ? claimed - HeldThroughSeq
        : null;

    /// <summary>
    /// The origin's claim minus the relaying peer's claim: how far the
    /// RELAY is short of what the origin says it holds. <c>null</c>
    /// when either claim is missing or the relay is not behind.
    /// </summary>
    public long? RelayBehindBy => OriginClaimedLatestSeq is { } claimed && RelayHeldThroughSeq is { } relay && claimed > relay
        ? claimed - relay
        : null;
}

/// <summary>
/// The branch-stream merge as a pure function of INPUT.
/// </summary>
/// <remarks>
/// <para>
/// The test can supply held positions and peer claims directly: no
/// injected raw reads, and the thing under test is the function the
/// surface calls — not the device's own oplog state.
/// </para>
/// </remarks>
[EditionFeature(Feature.ClusterPairing)]
public static class BranchStreams
{
    /// <summary>
    /// One row per stream the device holds OR makes a claim about.
    /// </summary>
    /// <param name="held">
    /// This device's oplog frontier, one row per stream it holds at all.
    /// </param>
    /// <param name="claims">
    /// Every peer claim on record. An origin's own claim supplies the
    /// row's claimed latest and its recording time; a relayed claim
    /// that this device made itself is not counted as a peer relay.
    /// </param>
    /// <param name="own">
    /// This device's stream identity. Caller binds it from its own
    /// state; the function does not branch on
    /// <c>own == default</c>.
    /// </param>
    public static IReadOnlyList<BranchStreamRow> Merge(
        IReadOnlyList<StreamPosition> held,
        IReadOnlyList<PeerClaim> claims,
        StreamIdentity own)
    {
        ArgumentNullException.ThrowIfNull(held);
        ArgumentNullException.ThrowIfNull(claims);
        // Positions are rekeyed by device ordinal and install epoch; if two positions share that
        // pair, the later one in the list wins.
        var heldBy = new Dictionary<StreamIdentity, long>();
        foreach (var position in held)
        {
            heldBy[new StreamIdentity(position.DeviceOrdinal, position.InstallEpoch)]
                = position.AfterSeq;
        }

        // The row set is the union of held streams and claimed streams, so a stream known only
        // from a peer claim still gets a row, with HeldThroughSeq 0.
        var streams = new HashSet<StreamIdentity>(heldBy.Keys);
        foreach (var claim in claims)
        {
            streams.Add(claim.Stream);
        }

        var rows = new List<BranchStreamRow>(streams.Count);
        // Rows are sorted by ordinal, then epoch, so the output order never depends on hash-set
        // iteration order.
        foreach (var stream in streams.OrderBy(s => s.DeviceOrdinal).ThenBy(s => s.InstallEpoch))
        {
            long? claimed = null;
            long? claimedAt = null;
            int? relayOrdinal = null;
            long? relayHeld = null;
            // Claims are rescanned for every stream, so the cost grows with streams times claims.
            foreach (var claim in claims)
            {
                if (claim.Stream != stream) continue;

                // If several origin claims exist for one stream, the last one in the list sets
                // both the height and the time.
                if (claim.IsOriginsOwn)
                {
                    // The origin's own claim about its stream: keep both
                    // its height and when the asserting device recorded it.
                    claimed = claim.ClaimedLatestSeq;
                    claimedAt = claim.ClaimedAtUtc;
                    continue;
                }

                // A claim this device relayed itself is not a peer relay.
                if (claim.SourceDeviceOrdinal == own.DeviceOrdinal) continue;

                // Of the peers relaying this stream, keep the one
                // claiming the most. Deterministic, and it errs toward
                // the closer estimate of any real holder.
                if (relayOrdinal is not null && claim.ClaimedLatestSeq <= relayHeld!.Value) continue;
                relayOrdinal = claim.SourceDeviceOrdinal;
                relayHeld = claim.ClaimedLatestSeq;
            }

            rows.Add(new BranchStreamRow(
                stream,
                HeldThroughSeq: heldBy.TryGetValue(stream, out var h) ? h : 0,
                OriginClaimedLatestSeq: claimed,
                RelayOrdinal: relayOrdinal,
                RelayHeldThroughSeq: relayHeld,
                IsThisDevice: stream == own,
                OriginClaimedAtUtc: claimedAt));
        }

        return rows;
    }
}
