using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>One supplier payment, shaped for the supplier-facing report. It
/// gives the supplier, the cash document number, the method, the account
/// destination, whether the payment came from the drawer, the operator, the
/// business day and time, the amount, the allocated part and the reversal and
/// void flags. <see cref="Advance"/> is the amount minus the allocated part.
/// </summary>
[EditionFeature(Feature.PurchaseReporting)]
public readonly record struct SupplierPaymentReportRow(
    Guid SupplierUid,
    string SupplierName,
    Guid PaymentUid,
    string DocumentNumber,
    string? MethodName,
    string? AccountName,
    int? AccountKind,
    bool FromDrawer,
    string MadeBy,
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay,
    Money Amount,
    Money Allocated,
    IReadOnlyList<string> BillNumbers,
    bool IsReversal,
    bool IsVoided)
{
    /// <summary>The part of <see cref="Amount"/> that was not allocated to any
    /// bill. It is derived from the row's own two columns and never
    /// stored.</summary>
    public Money Advance => Amount - Allocated;
}
