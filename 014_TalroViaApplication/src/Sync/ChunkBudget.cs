using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// How much to put in one chunk. Records of ints — safe to flow out.
/// </summary>
/// <param name="MinimumRows">The fewest operations a chunk is meant to carry.</param>
/// <param name="MaximumRows">The CPU bound: operations folded over per chunk.</param>
/// <param name="MaximumBytes">The encoded size a chunk may take on the wire.</param>
[EditionFeature(Feature.Replication)] public sealed record ChunkBudget(int MinimumRows, int MaximumRows, int MaximumBytes)
{
    /// <summary>Bluetooth between two registers.</summary>
    public static ChunkBudget Default { get; } = new(MinimumRows: 10, MaximumRows: 50, MaximumBytes: 64 * 1024);

    /// <summary>
    /// A safe underestimate of encoded operation size. Over-counting is the safe
    /// direction: a chunk holds fewer rows, not more.
    /// </summary>
    public const int EstimatedBytesPerOperation = 128;

    /// <summary>
    /// The row count to ask for, never fewer than one and never more than
    /// <see cref="MaximumRows"/>.
    /// </summary>
    public int RowsToRequest()
    {
        // Integer division rounds down, so a byte budget under one estimated operation yields 0
        // here. With the default, 65536 / 128 = 512 rows fit by bytes, and the row bound of 50
        // wins.
        int byBytes = MaximumBytes / EstimatedBytesPerOperation;
        // The lower bound of 1 keeps a tiny byte budget from asking for nothing. Math.Clamp throws
        // when MaximumRows is below 1.
        return Math.Clamp(Math.Min(MaximumRows, byBytes), 1, MaximumRows);
    }
}
