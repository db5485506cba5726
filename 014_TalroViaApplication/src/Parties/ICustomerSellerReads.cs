/*
 * Returns the identifiers of suppliers as a read-only set.
 */
namespace TalroVia.Application.Parties;

public interface ICustomerSellerReads
{
    IReadOnlySet<Guid> SupplierUids();
}
