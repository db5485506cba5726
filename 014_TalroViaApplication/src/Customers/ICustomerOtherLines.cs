/*
 * Reads a customer's khata memos between optional since and until bounds, a page of limit with a
 * HasMore flag.
 */
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public interface ICustomerOtherLines
{
    (IReadOnlyList<KhataMemo> Memos, bool HasMore) Read(
        Guid customerUid,
        DateTimeOffset? since,
        DateTimeOffset? until,
        int limit);
}
