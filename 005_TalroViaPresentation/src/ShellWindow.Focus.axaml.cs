/*
 * Helpers for the Avalonia shell window that build the sign-in view from a SignInViewModel and
 * move keyboard focus onto a held control, back to a saved element, or into the menus while the
 * menu overlay is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation;

public sealed partial class ShellWindow : Window
{
    private static bool IsSignInData(object data) => data is SignInViewModel;

    /// <summary>
    /// Returns null for any other data, so only a sign-in view model gets a view; scope is not
    /// used.
    /// </summary>
    private static Control? BuildSignInView(object data, INameScope scope)
    {
        return data switch {
            SignInViewModel signIn => new SignInView(signIn),
            _ => null };
    }

    private static bool IsSubmenu(ListBox list) => list.Classes.Contains("submenu");

    private void FocusHeld(Control held)
    {
        // Skips the call when the control already has focus, or when it or an ancestor is disabled
        // or hidden.
        if (FocusManager?.GetFocusedElement() != held && held.IsEffectivelyEnabled && held.IsEffectivelyVisible)
        {
            held.Focus();
        }
    }

    private static void RestoreFocus(IInputElement? restore)
    {
        if (restore is Visual { IsEffectivelyVisible: true } && restore is InputElement { IsEffectivelyEnabled: true } element)
        {
            element.Focus();
        }
    }

    private void FocusMenusIfOverlayOpen()
    {
        if (DataContext is ShellViewModel { IsMenuOverlayOpen: true })
        {
            FocusIntoMenus();
        }
    }

    private void RestoreFocusIfLost(IInputElement? restore)
    {
        // Leaves focus where it is while a visible element still holds it, so restore is used only
        // when focus was lost or its holder is hidden.
        if (FocusManager?.GetFocusedElement() is Visual { IsEffectivelyVisible: true })
        {
            return;
        }

        RestoreFocus(restore);
    }
}
