namespace TalroVia.Presentation.Views;

/// <remarks>
/// What the product form's own modal holder has to say, because its event bridge is shared by every form the grid serves: a date
/// picker's calendar opens above the ground filter beside it. The name is kept; what it covers is the three popovers the form has.
/// </remarks>
public interface IPopoverOwner
{
    /// <summary>
    /// Paired with OnPopoverClosed. Each open is followed by one close.
    /// </summary>
    void OnPopoverOpened();
    /// <summary>
    /// restoreFocus says whether focus returns to where it was before the popover opened.
    /// </summary>
    void OnPopoverClosed(bool restoreFocus);
}
