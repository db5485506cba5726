/*
 * Callbacks to a popover's owner on opening and on closing, optionally restoring focus.
 */
namespace TalroVia.Presentation.Views;

public interface IPopoverOwner
{
    void OnPopoverOpened();

    void OnPopoverClosed(bool restoreFocus);
}
