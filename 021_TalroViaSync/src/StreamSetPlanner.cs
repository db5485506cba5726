using TalroVia.Application.Sync;
using TalroVia.Core.Sync;

namespace TalroVia.Sync;

/// <summary>Decides which streams one chunk carries, within the chunk budget and the most streams one answer may hold.</summary>
public sealed class StreamSetPlanner
{
    /// <summary>The local log.</summary>
    private readonly IOplogSource source;

    /// <summary>The claims the holders published.</summary>
    private readonly IPeerClaimStore claims;

    /// <summary>This device's own stream.</summary>
    private readonly StreamIdentity own;

    /// <summary>The bounds the answer is trimmed to.</summary>
    private readonly ChunkBudget budget;

    /// <summary>The most streams one answer carries.</summary>
    private readonly int maximumStreams;

    /// <summary>Creates a planner capped at the most streams the wire allows.</summary>
    public StreamSetPlanner(IOplogSource source, IPeerClaimStore claims, StreamIdentity own, ChunkBudget budget)
        : this(source, claims, own, budget, ReplicationWire.MaximumStreams)
    {
    }

    /// <summary>Creates a planner capped at the given number of streams.</summary>
    public StreamSetPlanner(IOplogSource source, IPeerClaimStore claims, StreamIdentity own, ChunkBudget budget, int maximumStreams)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(claims);
        ArgumentNullException.ThrowIfNull(budget);
        // At least one stream per answer is required, otherwise no chunk could carry anything.
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumStreams, 1);
        this.source = source;
        this.claims = claims;
        this.own = own;
        this.budget = budget;
        this.maximumStreams = maximumStreams;
    }

    /// <summary>The position held for the stream named by ordinal and epoch, or zero when none is held.</summary>
    /// <summary>
    /// Plans one chunk per stream this device holds, the asker's own stream aside, each starting
    /// after the sequence the request says the asker already holds of it. At most the planner's
    /// maximum of streams is served; the rest are counted as unserved.
    /// </summary>
    public StreamSetPlan Plan(StreamSetRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ChunkPlanner chunks = new(source, budget);
        List<StreamAnswer> answers = [];
        int unserved = 0;
        foreach (StreamPosition held in source.Streams())
        {
            // The asker's own stream is never sent back to it; an impossible position names no stream.
            if (!held.IsPossible || (held.DeviceOrdinal == own.DeviceOrdinal && held.InstallEpoch == own.InstallEpoch))
            {
                continue;
            }

            if (answers.Count >= maximumStreams)
            {
                unserved++;
                continue;
            }

            long after = HeldThrough(request.Streams, held.DeviceOrdinal, held.InstallEpoch);
            ReplicationChunk chunk = chunks.Plan(held.DeviceOrdinal, held.InstallEpoch,
                new OplogCoordinate(held.DeviceOrdinal, held.InstallEpoch, after));
            // The origin's word about its head is the highest claim it made itself, else none.
            long claimed = claims.About(new StreamIdentity(held.DeviceOrdinal, held.InstallEpoch))
                .Where(claim => claim.IsOriginsOwn)
                .Select(claim => claim.ClaimedLatestSeq)
                .DefaultIfEmpty(0)
                .Max();
            answers.Add(new StreamAnswer(chunk, held.AfterSeq, claimed));
        }

        return new StreamSetPlan(answers, unserved);
    }

    private static long HeldThrough(IReadOnlyList<StreamPosition> holdings, int ordinal, long epoch)
    {
        // The first holding matching both ordinal and epoch wins; a same ordinal under another
        // install epoch is a different stream.
        foreach (StreamPosition held in holdings)
        {
            if (held.DeviceOrdinal == ordinal && held.InstallEpoch == epoch)
            {
                return held.AfterSeq;
            }
        }

        // Zero means nothing is held, so the stream is treated as needing everything from its
        // start.
        return 0;
    }
}

/// <summary>What one chunk carries.</summary>
/// <param name="Streams">The streams this chunk carries.</param>
/// <param name="Unserved">How many streams were left out of this chunk.</param>
public sealed record StreamSetPlan(IReadOnlyList<StreamAnswer> Streams, int Unserved)
{
    /// <summary>The answer sent to the client, carrying the chosen streams.</summary>
    public StreamSetChunk Answer
        => new(Streams);
}
