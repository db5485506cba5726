using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>What a request to pay a supplier produced. The amount, the bills it touched, and what the supplier now holds as credit.</summary>
public readonly record struct SupplierPaymentOutcome(
    SupplierPaymentVerdict Verdict,
    Guid PaymentUid,
    string DocumentNumber,
    Money Amount,
    Money Allocated,
    Money Advance,
    Money Available,
    bool Replayed = false,
    Money? CreditApplied = null,
    string? CreditDocumentNumber = null,
    Money? OverdrawnFrom = null)
{
    /// <summary>
    /// Refusals carry no payment, document number or amounts, only the verdict and a currency for
    /// the zeros.
    /// </summary>
    public static SupplierPaymentOutcome Refused(SupplierPaymentVerdict verdict, Currency currency)
    {
        var none = Money.Zero(currency);
        return new SupplierPaymentOutcome(verdict, Guid.Empty, string.Empty, none, none, none, none);
    }

    /// <summary>
    /// Only Recorded counts as applied; every other verdict left nothing written.
    /// </summary>
    public bool Applied => Verdict == SupplierPaymentVerdict.Recorded;

    public bool LeftAnAdvance => Advance.ScaledUnits > 0;
}
