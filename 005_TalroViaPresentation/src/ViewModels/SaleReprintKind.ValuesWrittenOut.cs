/*
 * Results of reprinting a sale, from sent to failed.
 */
namespace TalroVia.Presentation.ViewModels;

public enum SaleReprintKind
{
    Sent = 1,
    NoPrinter = 2,
    Refused = 3,
    NeedsApproval = 4,
    Failed = 5,
}
