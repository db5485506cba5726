namespace TalroVia.Presentation.Containers;

/// <summary>
/// What <see cref="OpenContainers.MayOpen"/> says about opening a container now.
/// </summary>
public enum ContainerAdmission
{
    /// <summary>The container may open.</summary>
    Admitted = 1,

    /// <summary>Inline tiers and dialogs are not kept on the stack of open containers.</summary>
    NotAModalSurface,

    /// <summary>A dialog may not open over another dialog.</summary>
    DialogsMustNotStack,

    /// <summary>The stack already holds as many containers as it may.</summary>
    SidePanelsMayNotExceedTwo,

    /// <summary>Only a side panel continuing an open side panel may take the second slot.</summary>
    TheSecondSlotIsASecondSidePanel,
}
