using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

// The settlement envelope for the opt-in preceding purchase ‚ÄĒ the working operator choices that
// settle the supplier bills the import-so-far legs posted: which supplier owes, the file's
// grouping‚ÜíRunKey correlation, the part-paid amount + handover destination (an account or a
// payment method), the drawer flag, and the optional supplier-bill number, receipt time, note and
// overdraft permission.
[EditionFeature(Feature.Interchange)]
public sealed record BulkCreatePurchaseTerms(
    Guid SupplierUid,
    Guid RunKey,
    Money AmountPaid,
    Guid? AccountUid,
    string? PaymentMethodName,
    bool PaidFromCashDrawer)
{
    /// <summary>
    /// Defaults to empty rather than null, so an omitted supplier-bill number arrives as an empty
    /// string.
    /// </summary>
    public string SupplierBillNumber { get; init; } = string.Empty;

    /// <summary>
    /// Null when the file gives no receipt time.
    /// </summary>
    public DateTimeOffset? ReceivedAtUtc { get; init; }

    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to false, so overdraft is permitted only when set explicitly.
    /// </summary>
    public bool AllowOverdraft { get; init; }
}
