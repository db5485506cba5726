using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Stops bring-into-view requests at popup hosts and popup roots so they
/// do not travel past the popup boundary.
/// </summary>
internal static class PopupScrollGuard
{
    private static bool installed;

    /// <summary>
    /// Class handlers are global, so the flag stops them from being registered twice.
    /// </summary>
    public static void Install()
    {
        if (installed)
        {
            return;
        }

        installed = true;
        // Handled on Bubble at these hosts so scrolling stays inside the popup and never scrolls
        // the window behind it.
        Control.RequestBringIntoViewEvent.AddClassHandler<OverlayPopupHost>(
            (_, e) => e.Handled = true, RoutingStrategies.Bubble);
        Control.RequestBringIntoViewEvent.AddClassHandler<PopupRoot>(
            (_, e) => e.Handled = true, RoutingStrategies.Bubble);
    }
}
