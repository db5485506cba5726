using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Reads the supplier-payment register — the list, its search, and one payment in full.
/// Read needs no editing permission: a user may look at the record of what was paid without being able
/// to pay or void.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Purchasing)]
public interface ISupplierPaymentRegister
{
    /// <summary>
    /// Payments matching the filter, most recent first, excluding voided ones unless the filter says
    /// otherwise, bounded so a single-float device loads promptly.
    /// </summary>
    IReadOnlyList<SupplierPaymentRow> Matching(SupplierPaymentFilter filter);

    /// <summary>The payment <paramref name="paymentUid"/> names, or <see langword="null"/> when there is none.</summary>
    SupplierPaymentRow? Find(Guid paymentUid);

    /// <summary>
    /// The headline figures for payments recorded between the two days. Withheld, not zero, when the
    /// user may not see what leaves the till.
    /// </summary>
    SupplierPaymentsPaid PaidBetween(DateOnly firstDay, DateOnly lastDay);
}
#pragma warning restore CA1040
