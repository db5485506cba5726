/*
 * Finds, lists, adds and updates customer groups, and counts the customers in one.
 */
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public interface ICustomerGroupStore
{
    CustomerGroup? Find(Guid uid);

    IReadOnlyList<CustomerGroup> List();

    void Add(CustomerGroup group);

    void Update(CustomerGroup group);

    int CountCustomersIn(Guid uid);
}
