/*
 * Allocates or peeks at the next customer code number for a prefix.
 */
using TalroVia.Application.Sync;

namespace TalroVia.Application.Customers;

public interface ICustomerCodeSequenceStore
{
    SequenceIssue AllocateNext(string prefix);

    SequenceIssue PeekNext(string prefix);
}
