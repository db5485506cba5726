namespace TalroVia.Application.Sync;

using TalroVia.Core.Editions;

/// <summary>
/// How one clock's row budget is shared among the streams it asks about, rounding
/// down, with every stream granted at least one row.
/// </summary>
/// <remarks>
/// <para>
/// Why the sum should not exceed it, not a style point: each answer is sized on
/// its own, so a remainder divided across the set overshoots by up to streams-1
/// rows. What overshoots varies with which streams happen to be answering at the
/// moment — so the volume depends on unrelated state, which is exactly what an
/// idle loop whose cost must be flat in clock requests cannot do.
/// </para>
///
/// <para>
/// Held separately from <see cref="ChunkBudget"/> — which charges each round
/// trip as a whole — so that the share is set once per clock and the per-answer
/// sizing can still see what has been spent. Fewer than one stream is rejected.
/// </para>
/// </remarks>
[EditionFeature(Feature.SyncRealTime)]
public static class StreamShare
{
    /// <summary>The rows each of <paramref name="streams"/> may claim, so the streams together fit in one batch.</summary>
    public static int RowsEach(ChunkBudget budget, int streams)
    {
        // A null budget is rejected here rather than surfacing later as a null dereference inside
        // the division.
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentOutOfRangeException.ThrowIfLessThan(streams, 1);

        // Rounding down keeps the sum within the budget. For example, 100 rows over 3 streams
        // gives 33 each, 99 in all. The floor of one means a budget smaller than the stream count,
        // say 2 rows over 5 streams, still grants each stream a row and overshoots to 5.
        return Math.Max(1, budget.RowsToRequest() / streams);
    }
}
