/*
 * Builds in code one row for showing a hint. Three icons share the first grid column, and each is
 * visible only while its bound flag (IsTip, IsWarning or IsInfo) is true. The wrapped message
 * fills the second column. All the bindings resolve against the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

public sealed partial class DesignEditorView : UserControl
{
    private static Control BuildHintRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 9,
            Margin = new Thickness(0, 2)
        };

        // All three icons sit in the same cell, so if more than one flag is true they draw on top
        // of each other.
        row.Children.Add(CreateHintIcon(Symbol.Lightbulb, "BrandAccentTextBrush", "IsTip"));
        row.Children.Add(CreateHintIcon(Symbol.Warning, "WarningBrush", "IsWarning"));
        row.Children.Add(CreateHintIcon(Symbol.Info, "InfoBrush", "IsInfo"));

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        row.Children.Add(message);

        return row;
    }

    private static SymbolIcon CreateHintIcon(Symbol symbol, string brushKey, string visibilityPath)
    {
        var icon = new SymbolIcon
        {
            Symbol = symbol,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetColumn(icon, 0);
        // Binding to resource observables updates the font size and brush whenever those resource
        // values change.
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        icon.Bind(SymbolIcon.ForegroundProperty, icon.GetResourceObservable(brushKey));
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }
}
