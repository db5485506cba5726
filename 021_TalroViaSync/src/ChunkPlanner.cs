using System.Linq;
using TalroVia.Application.Sync;
using TalroVia.Core.Sync;

namespace TalroVia.Sync;

/// <summary>
/// Chooses which operations to serve after a cursor and whether more
/// are pending, within a response budget.
/// </summary>
public sealed class ChunkPlanner
{
    private readonly IOplogSource source;
    private readonly ChunkBudget budget;

    public ChunkPlanner(IOplogSource source, ChunkBudget budget)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(budget);
        this.source = source;
        this.budget = budget;
    }

    /// <summary>
    /// Plans the next chunk for a device. The budget applies to the
    /// number of operations taken, never to their size.
    /// </summary>
    public ReplicationChunk Plan(
        int deviceOrdinal,
        long installEpoch,
        OplogCoordinate after)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(deviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(installEpoch, 1L);

        OplogRun run = source.ReadAfter(
            deviceOrdinal,
            installEpoch,
            after,
            budget.RowsToRequest());

        IReadOnlyList<ReplicationOperation> serve = run.Operations;
        OplogHole? hole = run.Hole;

        // A hole is a property of the CURSOR, never of a batch and never
        // of the budget. Serving fewer rows than the budget because one
        // happened to be missing is how a delivered chunk would have lost
        // its hole and taken the poisoned serve as a clean one.
        if (serve.Count == 0)
        {
            return ReplicationChunk.Empty(deviceOrdinal, installEpoch) with { Hole = hole };
        }

        // Reading more than MaximumRows is how pending work shows up; if RowsToRequest is
        // MaximumRows plus one, 51 rows read against a maximum of 50 serves 50.
        if (serve.Count > budget.MaximumRows)
        {
            // The +1 is for pending detection, not for serving.
            serve = serve.Take(budget.MaximumRows).ToArray();
            // More remains after this chunk, so the hole cannot apply to it.
            hole = null;
        }

        // A run within budget keeps its hole, which is then reported as lying just after the last
        // served row.
        return new ReplicationChunk(deviceOrdinal, installEpoch, serve) { Hole = hole };
    }
}
