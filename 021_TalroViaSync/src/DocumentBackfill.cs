using TalroVia.Application.Sync;
using TalroVia.Core.Sync;

namespace TalroVia.Sync;

/// <summary>
/// Drives a client's document history in bounded slices - paper rule 12: background
/// work moves one bounded chunk at a time, so foreground work held between two chunks
/// waits for one and not a history.
/// </summary>
/// <remarks>
/// One slice is one request, one transfer and one apply: the application gathers the
/// requested range from the peers holding it (one page, or several peers alternating)
/// and the apply carries the range's known ceiling, and it
/// chains under a budget one smaller than a page. Resuming is reading the store's own
/// contiguity and continuing from it, so a backfill that was killed part way resumes and
/// one that has finished does nothing-network is never what proves completion.
/// </remarks>
public sealed class DocumentBackfill
{
    private readonly IDocumentSink sink;
    private readonly ChunkBudget budget;

    public DocumentBackfill(IDocumentSink sink, ChunkBudget budget)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(budget);
        this.sink = sink;
        this.budget = budget;
    }

    /// <summary>
    /// Takes the next slice of a cross-peer run: the next range any holder covers, from
    /// the peers holding it one page each, through the whole gathering - request,
    /// transfer, checks - and the apply. The slice it reports is what was applied, which
    /// is what a resume keeps.
    /// </summary>
    public async Task<DocumentBackfillSlice> AdvanceAsync(
        DocumentBackfillRun run, IDocumentFetch peer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(peer);

        // The budget decides how many rows this slice asks for; the run turns that into the next
        // range, so a smaller budget means more, shorter slices rather than a partial one.
        var asked = run.Next(budget.RowsToRequest());
        var gathered = await DocumentGathering.GatherAsync(peer, asked, cancellationToken)
            .ConfigureAwait(false);
        // No documents means the gathering refused; the slice reports nothing applied and carries
        // the refusal, so the caller can tell a refused slice from an empty apply.
        if (gathered.Documents is not { } chunk)
        {
            return new DocumentBackfillSlice(
                asked, Written: 0, AlreadyHeld: 0, OplogCoordinate.None, gathered.Refusal);
        }

        // The reported slice is built from the apply's result, not from what was asked, because
        // what was written is what a resume continues from.
        var result = await sink.ApplyAsync(chunk, cancellationToken).ConfigureAwait(false);
        return new DocumentBackfillSlice(asked, result.Written, result.AlreadyHeld, result.Through);
    }
}
