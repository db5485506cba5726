using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// A replayable backfill of one stream's document history.
/// </summary>
/// <remarks>
/// <para>
/// The <i>range</i> comes from the stream's own <c>applied_through_seq</c> -- the
/// <i>target</i> from the sender's advertised tip. Neither is a local operation count:
/// the first local count --
/// mistook local holdings for sender history, so after any routine relay of B's
/// sales, opening backfill asked A to re-serve every sale B had applied, and A
/// correctly refused <c>document_unknown</c> for each -- leaving the stream in
/// perpetual PartialReceived.  <c>NextSeq</c> is the cursor,
/// advanced only past operations each new document is known to reference -- so a
/// replay cannot skip a document merely because the layer already holds its operation.
/// </para>
/// <para>
/// <c>NextSeq</c> starts at <c>applied_through_seq + 1</c> -- the stream's own
/// high-water mark (<c>ReplicationStreamCoordinator.TryClaimBackfillAsync</c>) --
/// NOT the chunk's first DELIVERED operation: backfill exists precisely because
/// the stream applied operations whose documents never arrived, so anchoring the
/// cursor on deliveries UNDER it skipped those coordinates and conflated "cursor
/// has covered the range" with "stream is caught up". Stream-contiguous-prefix seeding means a locally held
/// LATER operation can never terminate the replay.
/// This record is also the replay identity: the request is a pure function of
/// <c>(NextSeq, ThroughSeq)</c>, so a sender answers a retry identically.
/// </para>
/// <para>
/// <c>NextSeq</c> only moves past <c>ThroughSeq</c> when every range coordinate was
/// EITHER received as a document OR refused (<c>document_unknown</c>/
/// <c>document_pruned</c>) -- a transport gap leaves it in place, and <c>Attempts</c>
/// has no ceiling, so a flaky network resumes from the gap rather than being
/// declared caught up.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed record DocumentBackfillRun(
    int DeviceOrdinal,
    long InstallEpoch,
    long FromSeq,
    long ThroughSeq,
    long NextSeq,
    int Attempts)
{
    /// <summary>
    /// The next request in this run, at most <paramref name="rows"/> rows.
    /// </summary>
    public DocumentRequest Next(int rows)
    {
        // Zero or negative rows would make the upper bound fall below NextSeq and ask for an empty
        // or inverted range.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rows);
        // Both ends are inclusive. Example: NextSeq 101, rows 50, ThroughSeq 120 gives 101..120;
        // with ThroughSeq 500 it gives 101..150.
        return new DocumentRequest(DeviceOrdinal, InstallEpoch, NextSeq, Math.Min(ThroughSeq, NextSeq + rows - 1));
    }

    /// <summary>True once every coordinate in the range has been accounted for.</summary>
    public bool IsComplete => NextSeq > ThroughSeq;
}
