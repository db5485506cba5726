using TalroVia.Core.Editions;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// A transfer's lifecycle as a graph rather than eight booleans repeated at every entry
/// point — which is what <c>TransferManager</c> did before, and is what let it treat
/// "not draft or requested" as "can dispatch" and then throw <c>InvalidOperationException</c>
/// for a state it had no business accepting.
///
/// It collapses no arrow. <c>InvalidOperationException</c> names "the rows are <i>not</i>
/// in the expected state — a concurrency race that escaped the <c>WHERE status = …</c>
/// guard", while <see cref="TransferVerdict.IllegalMove"/> names "the verb was applied to a
/// state it cannot move FROM". A lost race needs a human with two devices;
/// an illegal move needs nothing and is refused with <c>min_version = 0</c>.
/// </summary>
[EditionFeature(Feature.Transfers)]
public static class TransferLifecycle
{
    /// <summary>Whether <paramref name="to"/> can settle out of <paramref name="from"/>.</summary>
    /// <remarks>
    /// <para><c>Received → Cancelled</c> stays refused: correcting quantities that were
    /// scanned at the dock is the same credit the adjustment is.</para>
    /// </remarks>
    public static bool Permits(TransferStatus from, TransferStatus to) => (from, to) switch
    {
        (TransferStatus.Draft, TransferStatus.Approved)
            or (TransferStatus.Draft, TransferStatus.InTransit)
            or (TransferStatus.Draft, TransferStatus.Cancelled)
            or (TransferStatus.Requested, TransferStatus.Approved)
            or (TransferStatus.Requested, TransferStatus.InTransit)
            or (TransferStatus.Requested, TransferStatus.Cancelled) => true,

        (TransferStatus.Approved, TransferStatus.InTransit)
            or (TransferStatus.Approved, TransferStatus.Cancelled) => true,

        (TransferStatus.InTransit, TransferStatus.PartiallyReceived)
            or (TransferStatus.InTransit, TransferStatus.Received)
            or (TransferStatus.PartiallyReceived, TransferStatus.PartiallyReceived)
            or (TransferStatus.PartiallyReceived, TransferStatus.Received) => true,

        _ => false,
    };

    /// <summary>Still safe to stop: no stock has been scanned in either direction.</summary>
    public static bool IsBeforeDispatch(TransferStatus status) =>
        status is TransferStatus.Draft or TransferStatus.Requested or TransferStatus.Approved;

    /// <summary>
    /// Each verb is read off the Permits graph, so adding or removing an arrow there changes these
    /// answers too. Cancel only succeeds from Draft, Requested or Approved; once InTransit nothing
    /// leads to Cancelled.
    /// </summary>
    public static bool CanCancel(TransferStatus status) => Permits(status, TransferStatus.Cancelled);
    /// <summary>
    /// Dispatch is allowed straight from Draft or Requested as well as from Approved, so approval
    /// is not a required step before stock leaves.
    /// </summary>
    public static bool CanDispatch(TransferStatus status) => Permits(status, TransferStatus.InTransit);
    /// <summary>
    /// Approve comes only out of Draft or Requested; Approved to Approved is not an arrow, so
    /// approving twice is an illegal move rather than a no-op.
    /// </summary>
    public static bool CanApprove(TransferStatus status) => Permits(status, TransferStatus.Approved);

    /// <summary>Whether <c>AmendRequestAsync</c> applies: only a request with nothing behind it.</summary>
    public static bool CanAmend(TransferStatus status) =>
        status is TransferStatus.Draft or TransferStatus.Requested;

    /// <summary>
    /// Kept as a status list instead of Permits because receiving settles into either
    /// PartiallyReceived or Received; the list matches the states Permits lets move
    /// into those two.
    /// </summary>
    public static bool CanReceive(TransferStatus status) =>
        status is TransferStatus.InTransit or TransferStatus.PartiallyReceived;

    /// <summary>Every status from which <paramref name="to"/> is reachable — <c>Messages.expected</c>.</summary>
    public static IReadOnlyList<TransferStatus> Precursors(TransferStatus to) =>
        [.. Enum.GetValues<TransferStatus>().Where(from => Permits(from, to)).OrderBy(from => (int)from)];
}
