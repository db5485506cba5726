using TalroVia.Core.Editions;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What a product shows of its suppliers. Nothing here is a choice of one - choosing among suppliers
/// is the purchase basket's work, which reads its prices somewhere this application
/// boundary cannot disclose, so that a product form does not grow into a basket with no
/// authorisation of its own.
/// </summary>
[EditionFeature(Feature.SupplierManagement)]
public interface IProductSupplierReads
{
    /// <summary>The suppliers one product is sold by, preferred one first, each with the cost it is dealt at.</summary>
    ProductSuppliersView ForProduct(Guid productUid);

    /// <summary>
    /// The cost a supplier has agreed for a product over time - never cost. The endpoint guards this
    /// to <see cref="Printing.KnownPermissions.ProductsCost"/>, because an agreed cost IS the
    /// purchase price and the plan keeps it off every screen that lacks that guard.
    /// </summary>
    IReadOnlyList<AgreedCostEntry> CostHistory(Guid productUid, Guid supplierUid);
}
