using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Keyboard;

/// <summary>Bottom-bar button that shows the active scope (e.g. "Sales / Cart") and opens the
/// shortcut guide for rebinding.</summary>
public sealed partial class ShortcutGuideScopePill : UserControl
{
    public ShortcutGuideScopePill()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Wired to the button's Click in XAML; that button is shown only while CanRebind is true.
    /// </summary>
    private void OnChangeKeys(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ShortcutGuideViewModel vm)
        {
            vm.BeginEditing();
        }
        // Marked handled even without a view model, so the click does not bubble to parent
        // controls.
        e.Handled = true;
    }
}
