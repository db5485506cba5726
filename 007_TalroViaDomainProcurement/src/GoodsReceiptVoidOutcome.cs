namespace TalroVia.Domain.Procurement;

using TalroVia.Core.Monetary;

/// <summary>
/// The result of voiding a goods receipt - the counterpart of <see cref="GoodsReceiptOutcome"/>,
/// carried as data rather than as an exception.
/// </summary>
public readonly record struct GoodsReceiptVoidOutcome(
    GoodsReceiptVoidVerdict Verdict,
    Guid VoidUid,
    Money Total,
    string BlockingBillNumber)
{
    /// <summary>True only when the verdict is <see cref="GoodsReceiptVoidVerdict.Applied"/>.</summary>
    public bool Applied => Verdict == GoodsReceiptVoidVerdict.Applied;

    /// <summary>A refused void: no reversal, <see cref="Total"/> zero in <paramref name="currency"/>.</summary>
    public static GoodsReceiptVoidOutcome Refused(GoodsReceiptVoidVerdict verdict,
        Currency currency, string blockingBillNumber = "")
        => new(verdict, Guid.Empty, Money.Zero(currency), blockingBillNumber);
}
