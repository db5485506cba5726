using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The receipts a clerk is asking to bill, each with the supplier it was taken from and every line it
/// carried. Used only to show them before the bill is assembled - the writer takes its own read of the
/// same receipts inside the same transaction, because an answer the operator saw a moment ago cannot
/// be what is posted.
/// </summary>
[EditionFeature(Feature.PurchaseBookkeeping)]
public interface IBillableReceiptReads
{
    /// <summary>
    /// Every receipt among the given identifiers that is voided or already billed one that does not
    /// exist is simply absent, which is how the writer's own refusal reads it. Never throws for those.
    /// </summary>
    IReadOnlyList<BillableReceipt> Read(IReadOnlyList<Guid> receiptUids);
}
