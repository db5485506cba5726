namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// One verb per product per run, because the page lets the owner leave a product alone rather than
/// leaving several pages of them unticked by default; and because they have to be choosable rather than
/// picked by the checker alone.
/// </remarks>
public enum ProductTidyAction
{
    /// <summary>
    /// Starts at one, so an unset zero means no verb has been chosen.
    /// </summary>
    Move = 1,
    Archive = 2,
    LeaveAlone = 3
}
