using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>
/// Assembles whole documents from a sender's answers.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public static class DocumentGathering
{
    /// <summary>
    /// The most passes one gather will make beyond the chunk budget, so even a sender
    /// that never completes a document ends the loop.
    /// </summary>
    public static int MaximumPasses => 64 + ChunkBudget.Default.MaximumRows;

    /// <summary>
    /// Whole documents from <paramref name="fetch"/>, resuming inside a partial
    /// document until it is complete.
    /// </summary>
    public static async Task<Gathered> GatherAsync(
        IDocumentFetch fetch, DocumentRequest request, CancellationToken cancellationToken)
    {
        // A default request is not rejected here; its ordinal and epoch are checked only against
        // each answer.
        ArgumentNullException.ThrowIfNull(fetch);

        var whole = new List<ReplicationDocument>();
        var asking = request;

        DocumentReassembly? building = null;
        int pass = 0;
        // A sender that keeps answering with slices that never finish a document still ends the
        // loop after MaximumPasses; whatever whole documents were gathered are returned.
        while (pass < MaximumPasses)
        {
            var answered = await fetch.FetchAsync(asking, cancellationToken).ConfigureAwait(false);
            if (answered is null)
            {
                return new Gathered(null, ReplicationRefusal.Unavailable);
            }

            // An answer for another device or install epoch is refused outright, so another
            // stream's documents never enter this chunk.
            if (answered.DeviceOrdinal != asking.DeviceOrdinal || answered.InstallEpoch != asking.InstallEpoch)
            {
                return new Gathered(null, ReplicationRefusal.NotThisTillsStream);
            }

            // An empty answer ends gathering without error, so a sender with nothing more yields a
            // chunk of what was already gathered.
            if (answered.IsEmpty)
            {
                break;
            }

            var (progressed, complete, malformed) = Take(answered, whole, ref building, ref asking);
            if (malformed)
            {
                return new Gathered(null, ReplicationRefusal.DocumentPartsDisagree);
            }

            if (!progressed || complete)
            {
                break;
            }

            pass++;
        }

        // The chunk reports the original request's stream, not the moved cursor; default Refusal
        // means none.
        return new Gathered(new DocumentChunk(request.DeviceOrdinal, request.InstallEpoch, whole), default);
    }

    private static (bool Progressed, bool Complete, bool Malformed) Take(
        DocumentChunk answered,
        List<ReplicationDocument> whole,
        ref DocumentReassembly? building,
        ref DocumentRequest asking)
    {
        bool any = false;
        foreach (var document in answered.Documents)
        {
            // A whole document arriving while a sliced one is unfinished means slices are
            // interleaved, which is treated as malformed.
            if (document.IsWhole)
            {
                if (building is not null)
                {
                    return (false, true, true);
                }

                whole.Add(document);
                any = true;
                continue;
            }

            // The first slice of a new document must agree on size and part count, or the whole
            // answer is refused.
            if (building is null && !DocumentReassembly.TryStart(document, out building))
            {
                return (false, true, true);
            }

            var verdict = building!.Add(document);
            if (verdict == DocumentReassemblyVerdict.Refused)
            {
                return (false, true, true);
            }

            any = true;
            // TryComplete can still fail if the slices do not add up to the declared length; then
            // building stays set and the next request resumes at its missing part.
            if (verdict == DocumentReassemblyVerdict.Complete && building.TryComplete(out var completed))
            {
                whole.Add(completed!);
                building = null;
            }
        }

        // Nothing from this answer was usable: no chunk means progress is impossible.
        if (!any)
        {
            return (false, true, false);
        }

        if (building is not null)
        {
            // Resume at the same seq from the first missing part, so the sender re-serves only the
            // rest of the unfinished document.
            asking = asking with
            {
                FromSeq = answered.Documents[answered.Documents.Count - 1].Coordinate.Seq,
                FromPart = building.NextWanted
            };

            return (true, false, false);
        }

        // Progress came only from slices that finished no document and none is in progress, so
        // there is no last seq to resume from.
        if (whole.Count == 0)
        {
            return (false, true, false);
        }

        long last = whole[whole.Count - 1].Coordinate.Seq;
        // The request range is covered, so stop without another round trip.
        if (last >= asking.ThroughSeq)
        {
            return (true, true, false);
        }

        // Continue just after the last whole document, from its first part.
        asking = asking with { FromSeq = last + 1, FromPart = 1 };
        return (true, false, false);
    }

    /// <summary>What gathering produced.</summary>
    /// <remarks>
    /// A value type: this is what a backfill pass returns every iteration, and a per-pass
    /// allocation on a device with nothing else to do is avoidable housekeeping.
    /// </remarks>
    public readonly record struct Gathered(DocumentChunk? Documents, ReplicationRefusal Refusal);
}
