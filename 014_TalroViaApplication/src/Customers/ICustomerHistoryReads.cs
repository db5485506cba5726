/*
 * Batch history reads returning sale facts and return items keyed by uid.
 */
namespace TalroVia.Application.Customers;

public interface ICustomerHistoryReads
{
    IReadOnlyDictionary<Guid, CustomerSaleFacts> SaleFacts(IReadOnlyList<Guid> saleUids);

    IReadOnlyDictionary<Guid, CustomerReturnItems> ReturnItems(IReadOnlyList<Guid> returnUids);
}
