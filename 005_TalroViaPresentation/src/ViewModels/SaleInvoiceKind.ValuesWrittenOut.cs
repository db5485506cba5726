/*
 * Results of producing a sale invoice, including needing approval.
 */
namespace TalroVia.Presentation.ViewModels;

public enum SaleInvoiceKind
{
    Produced = 1,
    Refused = 2,
    NeedsApproval = 3,
    Failed = 4,
}
