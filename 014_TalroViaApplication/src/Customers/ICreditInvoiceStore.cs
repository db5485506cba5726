/*
 * Reads credit invoices by sale or by customer; Revise moves a due date, passing the old date, a
 * reason and the user.
 */
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public interface ICreditInvoiceStore
{
    CreditInvoice? Find(Guid saleUid);

    IReadOnlyList<CreditInvoice> ForCustomer(Guid customerUid);

    void Revise(Guid saleUid, DateOnly revisedDue, DateOnly previousDue, string reason, Guid userUid);
}
