using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The answer to an order attempt, as data.  <see cref="Applied"/> is true
/// exactly when <see cref="Verdict"/> is
/// <see cref="PurchaseOrderVerdict.Applied"/>.  <see cref="Replayed"/> is
/// true exactly when this same order was already recorded.  Total is the
/// ordered count at ordered cost.
/// </summary>
public readonly record struct PurchaseOrderOutcome(
    PurchaseOrderVerdict Verdict,
    Guid OrderUid,
    string DocumentNumber,
    PurchaseOrderStatus Status,
    Money Total,
    int? RefusedLine = null,
    bool Replayed = false)
{
    /// <summary>
    /// A refused attempt moves nothing: no order row, no ledger writes.
    /// The status reads as a draft and the number is empty, because an
    /// outcome that was never recorded has no document number.
    /// </summary>
    public static PurchaseOrderOutcome Refused(
        PurchaseOrderVerdict verdict, Currency currency, int? refusedLine = null)
        => new(verdict, Guid.Empty, string.Empty, PurchaseOrderStatus.Draft,
            Money.Zero(currency), refusedLine);

    /// <summary>True exactly when <see cref="Verdict"/> is
    /// <see cref="PurchaseOrderVerdict.Applied"/> — the outcome recorded an
    /// order.</summary>
    public bool Applied => Verdict == PurchaseOrderVerdict.Applied;
}
