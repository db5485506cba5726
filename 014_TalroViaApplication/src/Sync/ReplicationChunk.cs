using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// One chunk of an answer, already paired with the identity it belongs to.
/// </summary>
[EditionFeature(Feature.Replication)] public sealed record ReplicationChunk(int DeviceOrdinal, long InstallEpoch, IReadOnlyList<ReplicationOperation> Operations)
{
    /// <summary>
    /// An empty chunk still carries the stream identity, and its Through is OplogCoordinate.None.
    /// </summary>
    public static ReplicationChunk Empty(int deviceOrdinal, long installEpoch) => new(deviceOrdinal, installEpoch, Array.Empty<ReplicationOperation>());

    /// <summary>The hole found under this chunk, if any.</summary>
    public OplogHole? Hole { get; init; }

    /// <summary>
    /// Empty means no operations. A Hole set on the chunk does not change this.
    /// </summary>
    public bool IsEmpty => Operations.Count == 0;

    /// <summary>What the responder folds up to once this chunk is sent.</summary>
    public OplogCoordinate Through
        => Operations.Count == 0 ? OplogCoordinate.None : Operations[^1].Coordinate;
}
