using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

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
}
