using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The approval prompt's words, its approver list, and the flags its exits are chosen by.</summary>
public sealed partial class ApprovalPromptViewModel
{
    /// <summary>Whether nobody at all is able to approve.</summary>
    public bool HasNoApprovers => !HasApprovers;

    /// <summary>
    /// Whether selling at the minimum is offered as its own exit: only for a sale below the minimum price
    /// asked on the cashier's own authority.
    /// </summary>
    public bool OffersMinimum => request.OwnAuthority && request.Operation == ApprovableOperation.SellBelowMinimum;

    /// <summary>Whether the approver list is on screen: on the approver step.</summary>
    public bool HasApproverList => IsApproverStep;

    /// <summary>The labelled facts the request carries, for the approver to read before answering.</summary>
    public IReadOnlyList<ApprovalFact> Facts => request.Facts;

    /// <summary>Whether the request carries any facts to show.</summary>
    public bool HasFacts => Facts.Count > 0;

    protected override void Resolve()
    {
        Title = Localiser.Text(IsWarning ? ApprovalStringKeys.WarningTitle : ApprovalStringKeys.Title);
        reviewStepText = Localiser.Text(ApprovalStringKeys.StepReview);
        approverStepText = Localiser.Text(ApprovalStringKeys.StepApprover);
        ReviewHeading = Localiser.Text(IsWarning ? ApprovalStringKeys.WarningHeading : ApprovalStringKeys.ReviewHeading);
        ApprovingLabel = Localiser.Text(ApprovalStringKeys.ApprovingLabel);
        Description = Localiser.Text(DescriptionKey(request), request.PromptValues);
        RequestedByLine = request.RequesterName.Length > 0
            ? Localiser.Text(ApprovalStringKeys.RequestedBy, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = request.RequesterName,
            })
            : string.Empty;
        WhoCanApproveLine = candidates.Count > 0
            ? Localiser.Text(ApprovalStringKeys.WhoCanApprove, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["roles"] = RolesOf(candidates.Values),
            })
            : string.Empty;
        Reassurance = Localiser.Text(reassurance);
        NobodyCanApproveLine = Localiser.Text(ApprovalStringKeys.NobodyCanApprove);
        ListHeading = Localiser.Text(ApprovalStringKeys.ListHeading);
        SellAtMinimumLabel = Localiser.Text(ApprovalStringKeys.SellAtMinimumLabel);
        AuthoriseBelowLabel = Localiser.Text(ApprovalStringKeys.AuthoriseBelowLabel);
        EnterKey = Localiser.Text(StringKeys.SalesKeyEnter);
        EscapeKey = Localiser.Text(StringKeys.SalesKeyEscape);
        ChooseWord = Localiser.Text(ApprovalStringKeys.StepApprover);
        ChoosePrompt = Localiser.Text(ApprovalStringKeys.ChoosePrompt);
        PasswordLabel = Localiser.Text(SignInStringKeys.Password);
        ShowPasswordLabel = Localiser.Text(AccessStringKeys.ShowPassword);
        HidePasswordLabel = Localiser.Text(AccessStringKeys.HidePassword);
        CapsLockText = Localiser.Text(AccessStringKeys.CapsLockOn);
        ContinueLabel = Localiser.Text(IsWarning ? ApprovalStringKeys.WarningContinue : ApprovalStringKeys.ContinueLabel);
        BackLabel = Localiser.Text(ApprovalStringKeys.BackLabel);
        ApproveLabel = Localiser.Text(ApprovalStringKeys.ApproveLabel);
        CancelLabel = Localiser.Text(ApprovalStringKeys.CancelLabel);

        // The rows are described again in the current language; the chosen one stays chosen by identity.
        var chosen = selected?.Uid;
        Users = [.. candidates.Values.Select(Describe)];
        selected = chosen is { } uid ? Users.FirstOrDefault(row => row.Uid == uid) : null;
    }
}
