namespace TalroVia.Application.Procurement;

/// <summary>
/// The data the payment screen draws on: the recent money record with one supplier.
/// </summary>
public interface ISupplierPaymentStore
{
    /// <summary>
    /// At most limit of the latest money records with this one supplier.
    /// </summary>
    IReadOnlyList<SupplierPaymentSummary> RecentFor(Guid supplierUid, int limit);
}
