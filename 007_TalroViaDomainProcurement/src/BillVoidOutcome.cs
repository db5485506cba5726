using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The answer to a bill-void attempt, as data.  <see cref="Applied"/> is
/// true exactly when <see cref="Verdict"/> is
/// <see cref="BillVoidVerdict.Applied"/>.  The outcome names the void
/// (<see cref="VoidUid"/>) and how much it withdrew from what was owed
/// (<see cref="Reversed"/>).  On the refused verdicts it names the
/// settlement that must be withdrawn first
/// (<see cref="BlockingDocumentNumber"/>).
/// </summary>
public readonly record struct BillVoidOutcome(
    BillVoidVerdict Verdict,
    Guid VoidUid,
    Money Reversed,
    string BlockingDocumentNumber,
    Guid VoidedReceiptUid = default)
{
    /// A refused attempt moves nothing: no void row, the bill untouched.
    public static BillVoidOutcome Refused(BillVoidVerdict verdict, Currency currency)
        => new(verdict, Guid.Empty, Money.Zero(currency), string.Empty);

    /// True exactly when <see cref="Verdict"/> is
    /// <see cref="BillVoidVerdict.Applied"/> — the outcome moved the books.
    public bool Applied => Verdict == BillVoidVerdict.Applied;
}
