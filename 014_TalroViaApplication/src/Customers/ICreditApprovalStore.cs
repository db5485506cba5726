using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Reads credit approvals back for reporting.
/// </summary>
public interface ICreditApprovalStore
{
    /// <summary>One customer's approvals.</summary>
    IReadOnlyList<RecordedCreditApproval> ForCustomer(Guid customerUid);

    /// <summary>One sale's approval, or <c>null</c> when there is none.</summary>
    RecordedCreditApproval? ForSale(Guid saleUid);
}
