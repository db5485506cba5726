namespace TalroVia.Domain.Inventory;

/// <summary>
/// What the cashier's tick asks to write. The <see cref="ClientKey" /> IS the document uid — the
/// hard invariant that makes a retry harmless: the outbox drain will submit again, and a
/// second attempt under the same key must find the first instead of posting a second ±30.
/// </summary>
/// <param name="ApprovedBy">
/// The standing completer's uid — stamped as the document's approver and carried into every
/// movement. It never gates the write: only <see cref="MovementReason.LossOrTheft" /> is gated, and
/// that is the second-person step, settled above this boundary. Today nothing supplies
/// it, so adjustments post without an approver and the reports say so
/// ("จ่าย์/ผ่ายะ— ยังไม่ระบุ") rather than inventing one — that is a state, not a failure.
/// </param>
/// <param name="ReversesUid">
/// The adjustment this one voids, when that is what it is. The reversal reasons used to
/// ride in <see cref="Note" /> as free text and the reports claimed "returned by voiding a receipt"
/// over data that could not say so. Stamped onto the document and checked at the boundary: a
/// reversal that names no receipt is <see cref="AdjustmentVerdict.ReversalNoAnchor" /> — an
/// inventing line with a reversal's comment is manufactured, not voided, and the reports and the
/// integrity scan both treat the two differently.
/// </param>
/// <param name="ClientKey">A fresh uid per tick when the universal drain owns retrying.</param>
public sealed record NewAdjustment(
    Guid LocationUid,
    MovementReason Reason,
    string Note,
    IReadOnlyList<AdjustmentLineRequest> Lines,
    Guid? ApprovedBy = null,
    Guid? ReversesUid = null,
    Guid? ClientKey = null);
