/*
 * Builds, in code, a four-column table row for an invoice part: a styled number badge, a ticked
 * checkbox, the part name and a right-aligned summary. Each text and the checkbox's accessible
 * name come from path bindings, so values appear once the row's DataContext holds an object with
 * those properties, such as an InvoicePartRow. The constructor only loads the view's markup.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Invoicing;

[EditionFeature(Feature.Invoicing)]
public sealed partial class InvoicePageView : UserControl
{
    public InvoicePageView() => InitializeComponent();

    /// <summary>
    /// Builds one row of the goods / service-parts table for an <see cref="InvoicePartRow"/>.
    /// </summary>
    private static Control BuildPartRow()
    {
        var row = new Border();
        row.Classes.Add("iv-row");

        // The first three columns size to their content and the last takes the remaining width, so
        // a long summary is the part that gets squeezed and trimmed with an ellipsis.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*"),
            ColumnSpacing = 8,
        };
        row.Child = grid;

        var numberBox = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        numberBox.Classes.Add("iv-number");
        Grid.SetColumn(numberBox, 0);

        var number = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        number.Classes.Add("hint");
        number.Bind(TextBlock.TextProperty, new Binding(nameof(InvoicePartRow.Number)));
        numberBox.Child = number;
        grid.Children.Add(numberBox);

        // Checked, disabled and unfocusable, the checkbox is a fixed marker the user can neither
        // toggle nor tab to.
        var check = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            IsChecked = true,
            IsEnabled = false,
            Focusable = false,
        };
        Grid.SetColumn(check, 1);
        // The checkbox has no visible label, so its automation name carries the part name for
        // assistive technology.
        check.Bind(AutomationProperties.NameProperty, new Binding(nameof(InvoicePartRow.Name)));
        grid.Children.Add(check);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Classes.Add("iv-title");
        Grid.SetColumn(title, 2);
        title.Bind(TextBlock.TextProperty, new Binding(nameof(InvoicePartRow.Name)));
        grid.Children.Add(title);

        var summary = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        summary.Classes.Add("hint");
        Grid.SetColumn(summary, 3);
        summary.Bind(TextBlock.TextProperty, new Binding(nameof(InvoicePartRow.Summary)));
        grid.Children.Add(summary);

        return row;
    }
}
