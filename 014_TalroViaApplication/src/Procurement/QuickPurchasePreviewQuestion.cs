namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

/// <summary>
/// The question one quick-purchase preview asks — the supplier, the resolved purchase lines, and what
/// the cashier paid now.
/// </summary>
[EditionFeature(Feature.PurchaseReturns)]
public sealed record QuickPurchasePreviewQuestion(
    Guid SupplierUid,
    IReadOnlyList<PurchaseLine> Lines,
    Money AmountPaid);
