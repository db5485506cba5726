/*
 * Posting results are Posted 1, Refused 2 and ApprovalCancelled 3, so zero names none.
 */
namespace TalroVia.Presentation.ViewModels;

public enum AdjustmentPostResult
{
    Posted = 1,

    Refused,

    ApprovalCancelled
}
