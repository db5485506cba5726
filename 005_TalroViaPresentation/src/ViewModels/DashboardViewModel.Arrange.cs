/*
 * Holds the arrange editor's localised captions and its open flag. Resolve fills the captions, and
 * OpenArrange, CloseArrange and SaveArrangeAsync set the flag. The grid and the editor swap on
 * IsArrangeOpen.
 */
namespace TalroVia.Presentation.ViewModels;

public sealed partial class DashboardViewModel
{
    /// <summary>Arrange editor strings and state.</summary>
    public string? ArrangeLabel { get; private set; }

    public string? ArrangeHeading { get; private set; }

    public string? ArrangeIntro { get; private set; }

    public string? ArrangeRemoveLabel { get; private set; }

    public string? ArrangeRestoreLabel { get; private set; }

    public string? ArrangeMoveUpLabel { get; private set; }

    public string? ArrangeMoveDownLabel { get; private set; }

    public string? ArrangeSaveLabel { get; private set; }

    public string? ArrangeCancelLabel { get; private set; }

    /// <summary>
    /// Cleared when the editor opens. A save sets it from the verdict, or to the no-user text when
    /// there is no actor.
    /// </summary>
    public string? ArrangeNotice { get; private set; }

    /// <summary>Whether the card grid is replaced by the arrange editor.</summary>
    public bool IsArrangeOpen { get; private set; }
}
