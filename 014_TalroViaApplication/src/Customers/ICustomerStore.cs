/*
 * Loads and saves customers, finds the walk-in customer, and searches by term with archived rows
 * optional.
 */
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public interface ICustomerStore
{
    Customer? Find(Guid uid);

    Customer FindWalkIn();

    IReadOnlyList<Customer> List(string term, bool includeArchived, int limit);

    /// <summary>
    /// Looks for other customers sharing these identifiers; the excluding uid is left out of the
    /// matches.
    /// </summary>
    IReadOnlyList<DuplicateCandidate> Duplicates(
        IReadOnlyList<string> phones,
        string cnic,
        string ntn,
        string code,
        Guid excluding);

    void Save(Customer customer);
}
