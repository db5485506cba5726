/*
 * Steps are Review 1 and then Approver 2, so zero names neither.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ApprovalWindowStep
{
    Review = 1,

    Approver
}
