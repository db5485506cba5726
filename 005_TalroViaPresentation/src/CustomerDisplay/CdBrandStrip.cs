/*
 * Builds the display's foot line as a two-column grid, with the powered-by text on one side and
 * the WhatsApp label and number grouped on the other. The bindings name no source, so they resolve
 * against whatever DataContext the strip inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// The customer display's foot line: who made the program and the number to reach the shop on
/// WhatsApp, read from the display's <see cref="CustomerDisplayViewModel"/>.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed class CdBrandStrip : Border
{
    public CdBrandStrip()
    {
        Padding = new Thickness(16, 8);
        var powered = new TextBlock { Classes = { "cd-cap" }, VerticalAlignment = VerticalAlignment.Center };
        powered.Bind(TextBlock.TextProperty, new Binding(nameof(CustomerDisplayViewModel.PoweredBy)));
        var whatsAppLabel = new TextBlock { Classes = { "cd-cap" }, VerticalAlignment = VerticalAlignment.Center };
        whatsAppLabel.Bind(TextBlock.TextProperty, new Binding(nameof(CustomerDisplayViewModel.WhatsAppLabel)));
        // Left-to-right is forced so the number's digits and symbols keep their order when the
        // display flows right to left.
        var whatsAppNumber = new TextBlock
        {
            Classes = { "cd-cap", "cd-bold" },
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = Avalonia.Media.FlowDirection.LeftToRight,
        };
        whatsAppNumber.Bind(TextBlock.TextProperty, new Binding(nameof(CustomerDisplayViewModel.WhatsAppNumber)));
        var reach = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { whatsAppLabel, whatsAppNumber } };
        // Without this, the reach panel would default to column 0 and overlap the powered-by text.
        Grid.SetColumn(reach, 1);
        // The star column gives the powered-by text whatever width is left, while the Auto column
        // keeps the reach panel at its natural width on the far side.
        Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { powered, reach } };
    }
}
