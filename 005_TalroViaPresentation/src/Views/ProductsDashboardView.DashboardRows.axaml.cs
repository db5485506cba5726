/*
 * Builds one dashboard row in code, with every part bound by name to properties of whatever data
 * context the row is given. Sizes and brushes are looked up as resources on each control, so they
 * follow the theme.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductsDashboardView : UserControl
{
    // One row of the dashboard list: title and hint on the left, the figure and an icon on the right.
    private static Button BuildDashboardRow()
    {
        var row = new Button
        {
            Padding = new Thickness(0, 10, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };

        row.Classes.Add("quiet");
        // Tag is bound to Key, so the button itself carries an identifier for the row, apart from
        // its data context.
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        row.Bind(Control.TagProperty, new Binding("Key"));

        // The star column takes whatever width the figure and chevron leave, so a long hint wraps
        // instead of pushing them out of view.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 10,
        };

        var text = new StackPanel();

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
        };

        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };

        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Classes.Add("hint");
        text.Children.Add(hint);

        layout.Children.Add(text);

        var figure = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid.SetColumn(figure, 1);
        figure.Bind(TextBlock.TextProperty, new Binding("Figure"));
        // The resource observable keeps the font size in step when the resource changes, unlike a
        // one-time lookup.
        figure.Bind(TextBlock.FontSizeProperty, figure.GetResourceObservable("BrarivanFontTitle"));
        figure.Classes.Add("tabular");
        // The warning class is present only while IsWarning is true.
        figure.BindClass("warning", new Binding("IsWarning"), null!);
        layout.Children.Add(figure);

        var icon = new SymbolIcon
        {
            Symbol = Symbol.ChevronRight,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid.SetColumn(icon, 2);
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable("BrarivanIconInline"));
        icon.Bind(SymbolIcon.ForegroundProperty, icon.GetResourceObservable("BrarivanText3Brush"));
        layout.Children.Add(icon);

        row.Content = layout;
        return row;
    }
}
