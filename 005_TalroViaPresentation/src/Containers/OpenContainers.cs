namespace TalroVia.Presentation.Containers;

/// <summary>
/// The containers open above the sale cart, in opening order
/// (<see cref="MayOpen"/> is the rule applied to them).
/// </summary>
public sealed class OpenContainers
{
    /// <summary>The hard cap on open containers: one shown region and the one behind it.</summary>
    public const int MaximumDepth = 2;

    private readonly List<ContainerTier> open = [];

    /// <summary>How many containers are open.</summary>
    public int Depth => open.Count;

    /// <summary>The front container, or <see langword="null"/> when none is open.</summary>
    public ContainerTier? Top => open.Count == 0 ? null : open[^1];

    /// <summary>Tests whether a container of <paramref name="tier"/> is admissible now.</summary>
    public ContainerAdmission MayOpen(
        ContainerTier tier,
        ContainerExemption exemption = ContainerExemption.None)
    {
        // Only side panels and full screens are tracked; inline tiers and dialogs get
        // NotAModalSurface and are never entered into the stack.
        bool modal = tier is ContainerTier.SidePanel or ContainerTier.FullScreen;
        if (!modal)
        {
            return ContainerAdmission.NotAModalSurface;
        }

        if (open.Count == 0)
        {
            return ContainerAdmission.Admitted;
        }

        // An approval is admitted over anything. Checked first because the rules below would otherwise refuse
        // it on shape grounds.
        if (exemption is ContainerExemption.ApprovalPrompt)
        {
            // An approval skips the depth cap, so with it the stack can grow past MaximumDepth.
            return ContainerAdmission.Admitted;
        }

        // Dialog-over-dialog is a stack of uncompleted questions.
        if (open[^1] is ContainerTier.Dialog && tier is ContainerTier.Dialog)
        {
            return ContainerAdmission.DialogsMustNotStack;
        }

        // Depth is checked before shape, so a third container gets the depth verdict rather than
        // the second-slot one.
        if (open.Count >= MaximumDepth)
        {
            return ContainerAdmission.SidePanelsMayNotExceedTwo;
        }

        // The second slot admits exactly one thing: a side panel continuing the side panel already open.
        if (tier is ContainerTier.SidePanel && open[^1] is ContainerTier.SidePanel)
        {
            // A full screen is never admitted as the second container, and nothing is admitted
            // over a full screen.
            return ContainerAdmission.Admitted;
        }

        return ContainerAdmission.TheSecondSlotIsASecondSidePanel;
    }

    /// <summary>Opens the container, and says no — opening nothing — when it is not
    /// <see cref="ContainerAdmission.Admitted"/>.</summary>
    public ContainerAdmission Enter(ContainerTier tier, ContainerExemption exemption = ContainerExemption.None)
    {
        var verdict = MayOpen(tier, exemption);
        // Any verdict but Admitted leaves the stack untouched, so callers must check the return
        // value.
        if (verdict is ContainerAdmission.Admitted)
        {
            open.Add(tier);
        }

        return verdict;
    }

    /// <summary>
    /// Closes and returns the front container — the one a person's way out is bound to, so that escape
    /// dismisses exactly the container on screen and never one beneath it.
    /// </summary>
    public ContainerTier? Leave()
    {
        if (open.Count == 0)
        {
            // Leaving with nothing open is a no-op, not an error.
            return null;
        }

        // Only the front is removed, in reverse opening order, which keeps Top matching what
        // escape dismisses.
        ContainerTier front = open[^1];
        open.RemoveAt(open.Count - 1);
        return front;
    }
}
