using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Tells whether an input came from inside a drop-down that is open (a combo box's list, a popup, or the open
/// surface of the window's popover layer), so a page's own keys and presses leave it to that drop-down.
/// </summary>
public static class OpenDropDown
{
    public static bool Owns(object? source)
    {
        if (source is not Visual visual)
            return false;

        if (Keyboard.PageKeyRoute.IsInsidePopup(visual)
            || visual.FindAncestorOfType<ComboBox>(includeSelf: true) is { IsDropDownOpen: true })
            return true;

        return PopoverLayer.For(visual)?.OpenSurface is Control surface
               && (ReferenceEquals(surface, visual) || surface.IsVisualAncestorOf(visual));
    }
}
