/*
 * Posts and voids customer credit refunds asynchronously for an acting user, each returning a
 * CustomerRefundOutcome; the cancellation token defaults to none.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public interface ICustomerRefundWriter
{
    Task<CustomerRefundOutcome> RefundAsync(Guid actorUid, RefundCustomerCredit request, CancellationToken cancellationToken = default);

    Task<CustomerRefundOutcome> VoidAsync(Guid actorUid, VoidCustomerRefund request, CancellationToken cancellationToken = default);
}
