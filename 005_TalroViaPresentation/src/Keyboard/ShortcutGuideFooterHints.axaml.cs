/*
 * Avalonia control whose Restore handler asks the shortcut guide's editor to restore defaults,
 * doing nothing if the data context is another type or no editor is set.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Keyboard
{
    /// <summary>Footer keycap hints plus a Restore control.</summary>
    public sealed partial class ShortcutGuideFooterHints : UserControl
    {
        public ShortcutGuideFooterHints()
        {
            InitializeComponent();
        }

        private void OnRestore(object? sender, RoutedEventArgs e)
        {
            if (DataContext is ShortcutGuideViewModel guide)
            {
                guide.Editor?.RestoreDefaults();
            }

            // Marks the routed event handled even when nothing was restored, so it stops bubbling
            // to parent controls.
            e.Handled = true;
        }
    }
}
