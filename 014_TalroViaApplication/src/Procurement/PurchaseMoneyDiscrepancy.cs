namespace TalroVia.Application.Procurement;

/// <summary>
/// A check, its reason and which side of the two records holds the fact — the money check's reason vocabulary.
/// Side-specific reasons do not share a word: <see cref="PaymentNotOnAccount"/> exists on the payment's
/// side and <see cref="AccountEntryWithoutPayment"/> on the account's, because each lands on a different
/// computer under sql/056 and one of them (sql/058) is the pass that sees it.
/// </summary>
public enum PurchaseMoneyDiscrepancy
{
    /// <summary>A posted payment's account leg is absent (check 1).</summary>
    PaymentNotOnAccount = 1,

    /// <summary>A payment sat unresolved past the ageing threshold (check 2).</summary>
    PaymentNotPosted = 2,

    /// <summary>A default cash payment met no cash movement (check 3).</summary>
    CashMovementMissing = 3,

    /// <summary>A bill's stored allocation disagrees with its applied rows (check 4).</summary>
    AllocatedDisagrees = 4,

    /// <summary>A bill's stored reversal disagrees with its applied rows (check 5).</summary>
    ReversalDisagrees = 5,

    /// <summary>Settlement moves exceed a bill's own payable, reversals netted (check 6).</summary>
    BillOverSettled = 6,

    /// <summary>
    /// A supplier-sourced account entry met no payment (check 7, sql/058) — the one discrepancy
    /// visible only on the account's side, and the shape of a replayed or lost payment request.
    /// </summary>
    AccountEntryWithoutPayment = 7,
}
