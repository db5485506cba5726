/*
 * Approval banner states: needs approval, approved, refused.
 */
namespace TalroVia.Presentation.Views;

public enum ApprovalBannerState
{
    NeedsApproval = 0,
    Approved = 1,
    Refused = 2,
}
