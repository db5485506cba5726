using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Payments;

/// <summary>
/// One row of the append-only PaymentLedger_CashLocation: cash entering or leaving a register
/// outside a sale — the opening float, a pay-in of owner cash, a drawing, a petty-cash expense or
/// a bank deposit.
/// </summary>
/// <remarks>
/// A pure record: nothing here touches storage, so every fact of the domain
/// rule is a plain assertion. The session question asked of these is always the same sum —
/// over every movement of a session, <see cref="Effect"/> — and the expected closing cash is that
/// sum plus the sales' cash minus refunded cash.
///
/// The sign travels with the movement, as in <c>InventoryMovement</c>: an OUT is stored with a
/// positive <see cref="Amount"/>, and <see cref="Effect"/> is the signed figure the sum is taken
/// over — <c>IN</c> adds, <c>OUT</c> subtracts. A movement is immutable once written; a mistake
/// is unwound by a new movement in the opposite direction whose
/// <see cref="ReversesUid"/> points at the one it cancels, so the two net to zero in the very sum
/// the expected cash is taken over and the reversed movement is never touched — and still appears
/// in the drawer's history.
/// </remarks>
public sealed record CashMovement(
    global::System.Guid Uid,
    global::System.Guid BranchUid,
    global::System.Guid RegisterUid,
    global::System.Guid SessionUid,
    CashDirection Direction,
    Money Amount,
    string Reason,
    string Note,
    global::System.Guid UserUid,
    global::System.Guid ApproverUid,
    global::System.Guid? ReversesUid,
    global::System.DateTimeOffset OccurredAtUtc)
{
    /// <summary>
    /// This movement's contribution to the session's expected cash — in for an <b>IN</b>, out for
    /// an <b>OUT</b>. The single sum expected cash is taken over; the drawer history sums the
    /// unsigned <see cref="Amount"/> by <see cref="Direction"/> instead.
    /// </summary>
    public Money Effect => Direction == CashDirection.In ? Amount : -Amount;
}
