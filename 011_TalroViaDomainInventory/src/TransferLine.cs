using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// A line asks for stock at the source and at the destination may receive none of it —
/// so one quantity column cannot say what a clerk <i>did</i>. Either side may be absent:
/// an ad-hoc source line carries only what was dispatched, a request that nobody has
/// picked yet carries only what was asked for.
///
/// <see cref="Quantity"/> survives as an accessor because the card's sub-line is still
/// the <i>line's</i> quantity, whichever leg it leaves from.
/// </summary>
[EditionFeature(Feature.Transfers)]
public sealed record TransferLine(
    Guid   Uid,
    int    LineNo,
    Guid   ProductUid,
    string ProductName,
    Quantity? Dispatched,
    Quantity? Received,
    string DiscrepancyReason,
    Money? UnitCost,
    Quantity? Requested = null,
    /// <summary>Which batch the stock belongs to — the source leg's only. The
    /// destination re-creates the batch under its own <c>(product, number)</c> key,
    /// so naming the source's would mean nothing and collide.</summary>
    Guid? BatchUid = null,
    /// <summary>Which serial unit travels — the source's only, for the same
    /// reason. A serialised unit is one row, so this and a <see cref="Dispatched"/> of 1 are
    /// two statements of the same fact (<c>CompleteTransferUnitDataLossRule</c>).</summary>
    Guid? SerialUid = null)
{
    /// <summary>
    /// These report only whether a side is present; a received quantity of zero still counts as
    /// received.
    /// </summary>
    public bool IsReceived => Received is not null;
    /// <summary>
    /// A requested-only line is not dispatched, so Shortfall is zero for it even if nothing ever
    /// left the source.
    /// </summary>
    public bool IsDispatched => Dispatched is not null;

    /// <remarks>
    /// At least one side is set — migration 0046 refuses a row with neither, so this cannot
    /// throw against stored data, and a constructed line with neither is a bug worth one.
    /// A line with both and the two of different shape is <see cref="QuantityMismatch"/>'s
    /// refusal, not this getter's to pick a side.
    /// </remarks>
    public Quantity Quantity => Dispatched
        ?? Requested
        ?? throw new InvalidOperationException(
            "A transfer line carries a dispatched quantity, a requested quantity, or both. "
            + "Migration 0046 refuses a row with neither, because a line that asks for "
            + "nothing and sends nothing is not a line (INV-TRF-002, INV-TRF-008).");

    /// <summary>
    /// What was dispatched and not received — the discrepancy sheet's MISSING column,
    /// which is what makes its Reason field reachable at all.
    /// </summary>
    public Quantity Shortfall =>
        Dispatched is { } dispatched
            ? (Received is { } received ? dispatched - received : Quantity.Zero(dispatched.Unit))
            : Quantity.Zero(Quantity.Unit);
}
