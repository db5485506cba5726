/*
 * Carries a bill-preview request: the supplier, the amount paid now, and the purchase lines.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// An empty SupplierUid leaves both balances out of the preview.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public readonly record struct QuickPurchasePreviewQuestion(
    Guid SupplierUid, Money AmountPaid, IReadOnlyList<PurchaseLine> Lines);
