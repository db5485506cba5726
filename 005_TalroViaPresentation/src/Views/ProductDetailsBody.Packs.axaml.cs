/*
 * Builds one row of a product's pack list as an Avalonia control tree in code rather than markup.
 * Every shown value and style switch is a binding on a property name, so the row displays nothing
 * until it gets a data context with those properties. Colours, highlighting and number styling
 * come from style classes and a theme resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FluentIcons.Common;
using TalroVia.Core;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Sales;
using Avalonia.Media.Imaging;

namespace TalroVia.Presentation.Views;

// Full-screen Product Details for the active catalog item.
public sealed partial class ProductDetailsBody : UserControl
{

    // One row of the pack list: status chip, description, two figures and a note.
    private static Control BuildPackRow()
    {
        // Only the top edge gets a 1px border, so stacked rows are divided by single lines rather
        // than boxed.
        var row = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 6, 0, 6),
        };
        row.Classes.Add("pack-row");
        // BindClass adds the "default" class while IsDefault is true and removes it when it turns
        // false, so styles can mark the default pack.
        row.BindClass("default", new Binding("IsDefault"), null);
        // A dynamic resource rather than a fixed brush lets the divider colour follow theme
        // changes without rebuilding the row.
        row.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSubtleBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,*,64,64,60"),
        };
        row.Child = grid;

        // Column 0: coloured status chip.
        var chip = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        chip.Classes.Add("pack-label");
        // Each colour class follows its own boolean, and nothing here stops two being true at
        // once.
        chip.BindClass("grey", new Binding("IsGrey"), null);
        chip.BindClass("blue", new Binding("IsBlue"), null);
        chip.BindClass("green", new Binding("IsGreen"), null);
        chip.BindClass("amber", new Binding("IsAmber"), null);
        var chipText = new TextBlock();
        chipText.Bind(TextBlock.TextProperty, new Binding("Label"));
        chip.Child = chipText;
        grid.Children.Add(chip);

        // Column 1: description.
        var name = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        // Column 2: primary figure.
        var quantity = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(quantity, 2);
        // The "num" class gives both figure columns a shared style hook.
        quantity.Classes.Add("num");
        quantity.Bind(TextBlock.TextProperty, new Binding("Quantity"));
        grid.Children.Add(quantity);

        // Column 3: secondary figure.
        var price = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(price, 3);
        price.Classes.Add("num");
        price.Bind(TextBlock.TextProperty, new Binding("Price"));
        grid.Children.Add(price);

        // Column 4: note.
        var note = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(note, 4);
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        grid.Children.Add(note);

        return row;
    }
}
