namespace TalroVia.Presentation.Containers;

/// <summary>
/// A reason a container is admitted where the stacking rules would refuse it.
/// </summary>
public enum ContainerExemption
{
    /// <summary>No exemption: the rules apply.</summary>
    None = 0,

    /// <summary>An approval prompt, admitted over anything.</summary>
    ApprovalPrompt,
}
