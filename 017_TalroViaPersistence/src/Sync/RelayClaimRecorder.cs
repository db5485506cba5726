namespace TalroVia.Persistence.Sync;

/// <summary>
/// Records what a relay's answer said each peer will hold, so the push done after the answer
/// goes only where it fills a gap. A claim about someone else becomes unmeasurable one
/// answer later; the held set is a row and stays. Called after the answer has been written and
/// outside the write transaction: it is a hint, and losing or duplicating a few arrivals costs
/// a little bandwidth and never one held row.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.StockControl)]
public sealed class RelayClaimRecorder
{
    private readonly SqlitePeerClaimStore store;

    public RelayClaimRecorder(TalroVia.Persistence.Engine.DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.store = new SqlitePeerClaimStore(connection);
    }

    /// <summary>
    /// Each answered stream contributes two facts: what this relay says it holds, and, for a
    /// remote origin, what that origin says is out there. Without the second, a relay held to
    /// its own knowledge never pushes the newest block, finds nothing to send, and is told
    /// nothing: both sides wait for each other. Only a later answer corrects the claim down,
    /// and no answer ever measures this peer.
    /// </summary>
    public int Record(
        TalroVia.Application.Sync.StreamSetChunk answer,
        int relayOrdinal,
        TalroVia.Application.Sync.StreamIdentity own,
        long atUtc)
    {
        ArgumentNullException.ThrowIfNull(answer);
        // Ordinals below 1 name no relay, so nothing is recorded and zero is returned.
        if (relayOrdinal < 1)
        {
            return 0;
        }

        int recorded = 0;
        foreach (var answered in answer.Streams)
        {
            var identity = new TalroVia.Application.Sync.StreamIdentity(
                answered.Chunk.DeviceOrdinal, answered.Chunk.InstallEpoch);
            // This claim is the relay's own report of how far it holds the stream.
            if (store.Record(new TalroVia.Application.Sync.PeerClaim(
                identity, relayOrdinal, answered.HeldThroughSeq, OutboxDepth: null, atUtc)))
            {
                recorded++;
            }

            // The own stream is skipped because no answer measures this device, and a zero latest
            // seq carries no claim.
            if (identity != own && answered.OriginClaimedLatestSeq > 0L)
            {
                // This claim is entered as the origin's own, keyed by the origin's device ordinal
                // rather than the relay's.
                if (store.Record(new TalroVia.Application.Sync.PeerClaim(
                    identity, identity.DeviceOrdinal, answered.OriginClaimedLatestSeq, OutboxDepth: null, atUtc)))
                {
                    recorded++;
                }
            }
        }

        // The count includes only writes the store reports as recorded, at most two per stream.
        return recorded;
    }
}
