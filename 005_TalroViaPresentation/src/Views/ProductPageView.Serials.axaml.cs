/*
 * Builds the product page's serials section in code: a four-column heading row above an
 * ItemsControl that draws one row per ProductSerialRow in the bound Serials collection. Headings
 * and rows use the same 3*,2*,3*,2* column split, so each value lines up under its heading. All
 * texts come from bindings: the headings resolve against the page's data context, and the cells
 * resolve against each row item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductPageView : UserControl
{

    private static Control BuildSerialsPanel()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,2*,3*,2*"),
            Margin = new Thickness(16, 12, 16, 12)
        };
        header.Children.Add(CreateColumnHeading("SerialNumberHeader", 0));
        header.Children.Add(CreateColumnHeading("SerialStatusHeader", 1));
        header.Children.Add(CreateColumnHeading("SerialLocationHeader", 2));
        // The date heading is right-aligned to match the right-aligned date cell in each row.
        var lastHeading = CreateColumnHeading("SerialDateHeader", 3);
        lastHeading.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(lastHeading);

        var serials = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ProductSerialRow>((_, _) => BuildSerialRow())
        };
        serials.Bind(ItemsControl.ItemsSourceProperty, new Binding("Serials"));

        var panel = new StackPanel();
        panel.Children.Add(header);
        panel.Children.Add(serials);
        return panel;
    }

    private static TextBlock CreateColumnHeading(string path, int column)
    {
        var heading = new TextBlock();
        Grid.SetColumn(heading, column);
        heading.Bind(TextBlock.TextProperty, new Binding(path));
        heading.Classes.Add("column-heading");
        return heading;
    }

    private static Control BuildSerialRow()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // Binding to the resource observable, rather than reading the brush once, lets the divider
        // follow theme changes. The top-only border draws a line above every row, including the
        // first one under the heading.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtleBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,2*,3*,2*"),
            Margin = new Thickness(16, 0, 16, 0),
            MinHeight = 48
        };
        border.Child = grid;

        var serialNumber = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        serialNumber.Bind(TextBlock.TextProperty, new Binding("SerialNumber"));
        // There is no Grid.SetColumn call here, so this cell stays in the default column 0.
        grid.Children.Add(serialNumber);

        var status = new StatusPill
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(status, 1);
        status.Bind(StatusPill.TextProperty, new Binding("StatusText"));
        status.Bind(StatusPill.ToneProperty, new Binding("StatusTone"));
        grid.Children.Add(status);

        var location = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        Grid.SetColumn(location, 2);
        location.Bind(TextBlock.TextProperty, new Binding("Location"));
        grid.Children.Add(location);

        var date = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(date, 3);
        date.Bind(TextBlock.TextProperty, new Binding("DateText"));
        grid.Children.Add(date);

        return border;
    }
}
