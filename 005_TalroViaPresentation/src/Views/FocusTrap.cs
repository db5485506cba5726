using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Keeps keyboard focus inside a region that sits above the page.
///
/// Tab must move between the region's own controls and never reach the page behind it;
/// Escape and Enter still reach it, so a region may handle its own keys, this type only
/// stops the focus walking out. Tab moves forward and Shift+Tab moves back.
/// </summary>
public static partial class FocusTrap
{
    public static readonly AttachedProperty<bool> IsActiveProperty
        = AvaloniaProperty.RegisterAttached<Control, bool>("IsActive", typeof(FocusTrap), false);

    static FocusTrap()
    {
        // One class handler covers every control, so any control gains the behaviour just by
        // setting IsActive.
        IsActiveProperty.Changed.AddClassHandler<Control>(OnIsActiveChanged);
    }

    public static bool GetIsActive(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return control.GetValue(IsActiveProperty);
    }

    public static void SetIsActive(Control control, bool value)
    {
        ArgumentNullException.ThrowIfNull(control);
        control.SetValue(IsActiveProperty, value);
    }

    private static void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Tab is taken. Escape, Enter and other keys pass on unhandled, so the region's own
        // handlers still see them.
        if (e.Key != Key.Tab || sender is not Control region)
        {
            return;
        }

        // Shift+Tab walks backward and plain Tab walks forward.
        bool forward = !e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        MoveFocus(region, forward);
        // Marking the key handled stops the default Tab navigation from moving focus out of the
        // region.
        e.Handled = true;
    }

    private static void OnIsActiveChanged(Control region, AvaloniaPropertyChangedEventArgs change)
    {
        // Removing first keeps one handler however often the flag is set to true.
        region.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        if (change.GetNewValue<bool>())
        {
            // Tunnelling sees Tab before a child control can move focus on its own.
            region.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        }
    }

    /// <summary>Moves focus to the next (or previous) tab stop inside the region, wrapping at either end.</summary>
    private static void MoveFocus(Control region, bool forward)
    {
        var stops = region.GetVisualDescendants()
            .OfType<InputElement>()
            .Where(element => element.Focusable && element.IsTabStop && element.IsEffectivelyVisible && element.IsEffectivelyEnabled)
            .ToList();
        if (stops.Count == 0)
        {
            return;
        }

        var focused = TopLevel.GetTopLevel(region)?.FocusManager?.GetFocusedElement();
        var index = focused is null ? -1 : stops.FindIndex(stop => ReferenceEquals(stop, focused)
            || (focused is Visual visual && stop.IsVisualAncestorOf(visual)));
        int next;
        if (index < 0)
        {
            next = forward ? 0 : stops.Count - 1;
        }
        else
        {
            next = (index + (forward ? 1 : -1) + stops.Count) % stops.Count;
        }

        stops[next].Focus(NavigationMethod.Tab);
    }
}
