/*
 * Provides one shared template that builds a new vertical StackPanel with spacing 8 between its
 * children each time the template is used.
 */
using global::Avalonia.Controls;
using global::Avalonia.Controls.Templates;
using global::Avalonia.Data;
using global::Avalonia.Layout;

namespace TalroVia.Presentation.Views
{
    public sealed partial class CompletionView : global::Avalonia.Controls.UserControl
    {
        private static readonly FuncTemplate<Panel?> VerticalItemsPanel = new FuncTemplate<Panel?>(BuildVerticalStackPanel);

        private static Panel? BuildVerticalStackPanel()
        {
            var result = new StackPanel();
            // Both properties are set at Template priority, so a local value set on the panel
            // still takes precedence.
            result.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            result.SetValue(StackPanel.SpacingProperty, 8, BindingPriority.Template);
            return result;
        }
    }
}
