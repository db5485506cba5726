namespace TalroVia.Domain.Sales;

/// <summary>
/// The tax treatments that mean "no invoice to park this credit on, and none is coming" — a
/// gift, a recorded loss, a return already refunded in cash. These are <em>exactly</em> the
/// treatments <see cref="ReturnInvoice.PostingState"/> reads as positively unposted: for any
/// other treatment the return is waiting on its invoice (which the group lands in the same
/// commit), and a reason captured with the wrong treatment is a customer visibly expecting
/// their money and getting nothing.
/// </summary>
public static class ReturnTaxTreatments
{
    /// <summary>The return references no invoice.</summary>
    public const string NoReferenceInvoice = "no_reference_invoice";
}
