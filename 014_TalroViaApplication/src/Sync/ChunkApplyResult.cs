using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// The outcome of applying a chunk.
/// </summary>
[EditionFeature(Feature.ClusterPairing)]
public sealed record ChunkApplyResult(
    int Applied,
    int AlreadyHeld,
    IReadOnlyList<OplogCoordinate> Conflicts,
    ChunkRejection Rejection,
    OplogCoordinate Through)
{
    /// <summary>
    /// The refusal result has zero counts, no conflicts and OplogCoordinate.None as its through
    /// point. Any non-None rejection makes WasRefused true.
    /// </summary>
    public static ChunkApplyResult Refused(ChunkRejection rejection)
        => new(0, 0, Array.Empty<OplogCoordinate>(), rejection, OplogCoordinate.None);

    /// <summary>
    /// Refusal is signalled only by Rejection, not by the counts, so a zero-count result that was
    /// not refused still reports WasRefused false.
    /// </summary>
    public bool WasRefused => Rejection != ChunkRejection.None;
    public bool HasConflicts => Conflicts.Count > 0;

    /// <summary>
    /// Batches parked for bodies this time.
    /// </summary>
    public int Deferred { get; init; }

    public long? AwaitingSeq { get; init; }

    public int Clamped { get; init; }

    public int Bodyless { get; init; }

    /// <summary>
    /// Batches whose placement this visit re-resolved.
    /// </summary>
    public IReadOnlyList<BatchPlacement> TouchedBatches { get; init; } = Array.Empty<BatchPlacement>();
}
