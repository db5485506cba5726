using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One row of the payment LOG — a payment, its counter-slip, or a
/// reversed pair — pre-joined for display. Also carries the allocated
/// amount, so the portion still unapplied to any bill can be shown.
/// </summary>
[EditionFeature(Feature.Purchases)]
public sealed record SupplierPaymentRow(
    Guid PaymentUid,
    string DocumentNumber,
    Guid SupplierUid,
    string SupplierName,
    Money Amount,
    Money Allocated,
    string MethodName,
    Guid? AccountUid,
    string AccountName,
    bool FromDrawer,
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay,
    string ByName,
    string Reference,
    string Note,
    bool IsReversal,
    bool IsVoided,
    string VoidReason,
    string VoidedByNumber,
    string ReversesNumber,
    IReadOnlyList<SupplierPaymentBillLine> Bills,
    bool IsCredit = false,
    string TradeInSaleNumber = "")
{
    #region Bill default

    /// <summary>Portion not applied to any bill.</summary>
    public Money Advance => Amount - Allocated;

    #endregion
}

/// <summary>Total and count of supplier payments paid.</summary>
[EditionFeature(Feature.Purchases)]
public readonly record struct SupplierPaymentsPaid(Money Total, int Count);
