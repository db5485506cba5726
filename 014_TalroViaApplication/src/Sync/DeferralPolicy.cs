using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// Splits a gathered batch at the first gap above the persisted horizon, so the
/// applied horizon can never move past an operation that has not arrived --
/// including the failed <c>document_unknown</c> case:
/// <c>ApplyReceivedAsync</c> treats a failed operation as still absent and leaves
/// the coordinate in the gatherer's outstanding set, so advancing
/// <c>applied_through_seq</c> past it would orphan it and
/// <c>ReplicationOperationGatherer.GatherAsync()</c> would never re-request it
/// again.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public static class DeferralPolicy
{
    /// <summary>
    /// Splits <paramref name="operations"/> (in-order, from one sender) into the
    /// contiguous run above <paramref name="heldThroughSeq"/> and the rest.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This holds regardless of whether the upstream gatherer passes one device's
    /// batch or several -- it never assumes a single sender.
    /// </para>
    /// <para>
    /// Out of order, not merely absent (Copilot review): an incomplete
    /// multi-operation document fan-out can be MIXED with another operation (e.g.
    /// a tax_rate.upsert) before its terminal part arrives, so a batch can carry a
    /// coordinate <i>below</i> one already queued. The walk goes by sequence: the
    /// expected sequence advances only when an operation's seq is EXACTLY the next
    /// expected (heldThroughSeq + 1, then the seq after each joined one); an
    /// operation below it is passed on as ready for the ordered pipeline to judge
    /// (ReceivePipelineService), and a gap stops the walk
    /// dead, so nothing after it is ready.
    /// </para>
    /// </remarks>
    public static DeferralPlan Plan(
        IReadOnlyList<ReplicationOperation> operations,
        long heldThroughSeq)
    {
        // A null batch is a caller error; an empty batch is not, and yields an empty Ready list
        // with no deferral.
        ArgumentNullException.ThrowIfNull(operations);
        // heldThroughSeq is the persisted horizon, 0 when nothing has been applied, so the first
        // expected seq is 1.
        ArgumentOutOfRangeException.ThrowIfNegative(heldThroughSeq);

        var ready = new List<ReplicationOperation>();
        // Example: heldThroughSeq 10 and seqs 11, 12, 9, 14 give Ready 11, 12, 9; the walk stops
        // at 14, which is deferred with FirstMissingSeq 13.
        var expectedNext = heldThroughSeq + 1;
        int index = 0;
        for (; index < operations.Count; index++)
        {
            long seq = operations[index].Coordinate.Seq;
            if (seq < expectedNext)
            {
                // A repeat (or anything else below the next expectation) does not
                // move the expectation; the ordered pipeline judges it.
                ready.Add(operations[index]);
                continue;
            }

            if (seq > expectedNext)
            {
                break; // a gap: nothing from here on may join the ready prefix
            }

            ready.Add(operations[index]);
            expectedNext = seq + 1;
        }

        // Every operation joined or sat below the expectation, so nothing waits and no missing
        // sequence is reported.
        if (index == operations.Count)
        {
            return new DeferralPlan(ready, Deferred: Array.Empty<ReplicationOperation>(), FirstMissingSeq: null);
        }

        var deferred = new List<ReplicationOperation>();
        // Everything from the first gap on is deferred, including any operation after it that sits
        // below the expectation, because the ready prefix must stay contiguous.
        deferred.AddRange(operations.Skip(index));
        // expectedNext has not moved past the gap, so it is exactly the first seq still missing.
        return new DeferralPlan(ready, deferred, expectedNext);
    }

    /// <summary>
    /// Classifies a single OPERATION coordinate against <paramref name="heldThroughSeq"/>.
    /// <see cref="DependencyDisposition.Defer"/> means a prerequisite operation
    /// (after <paramref name="heldThroughSeq"/>) has not arrived yet.
    /// </summary>
    /// <remarks>
    /// This is the operation-level rule; the document-DEPENDENCY rule (a
    /// receivable/credit_payment/return_document waiting for its sale's applied
    /// financial_ledger entry) belongs where that dependency
    /// is resolved, not here.
    /// </remarks>
    public static DependencyDisposition For(OplogCoordinate coordinate, long heldThroughSeq)
        => coordinate.Seq <= heldThroughSeq + 1
            ? DependencyDisposition.Ready
            : DependencyDisposition.Defer;
}

/// <summary>
/// The contiguous ready prefix and the newly-deferred suffix of one sender's
/// gathered batch (<see cref="DeferralPolicy.Plan"/>).
/// </summary>
/// <param name="Ready">Operations that may be applied now, in coordinate order.</param>
/// <param name="Deferred">Operations above a missing gap, to be persisted as
/// requested-not-received (<c>ReplicationRequestState.Deferred</c>).</param>
/// <param name="FirstMissingSeq">The sequence of the operation the gap is waiting
/// for (<c>previousApplied.Seq + 1</c>), or <see langword="null"/> when there is no
/// gap.</param>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed record DeferralPlan(
    IReadOnlyList<ReplicationOperation> Ready,
    IReadOnlyList<ReplicationOperation> Deferred,
    long? FirstMissingSeq)
{
    public bool HasDeferred => Deferred.Count > 0;
}
