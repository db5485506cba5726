using TalroVia.Application.Sync;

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
