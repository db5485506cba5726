using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The pages' approval surface: prompts open and close on one gate.
/// </summary>
public sealed class PageApprovals : IApprovalSurface
{
    public ApprovalGate Gate { get; } = new();

    public ResourceKey? Reassurance { get; } = ApprovalStringKeys.PageReassurance;

    /// <summary>
    /// Both calls go to the one gate, so at most one prompt is managed at a time through this
    /// surface.
    /// </summary>
    public void OpenApproval(ApprovalPromptViewModel prompt) => Gate.Open(prompt);

    public void CloseApproval() => Gate.Close();
}
