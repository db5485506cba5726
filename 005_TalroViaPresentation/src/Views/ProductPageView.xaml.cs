/*
 * Builds in code the card shown for one barcode entry of a product: an icon, the code text, an
 * optional multiplier hint, a pack pill and a remove button. Most controls bind to properties of
 * the entry itself, such as Value, MultiplierText and IsPackBarcode. The remove button instead
 * reads the write permission and its label from the view model of the enclosing list, through
 * ViewModelBinding. The entry's Value travels in the button's Tag to the OnRemoveBarcode click
 * handler.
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

public sealed partial class ProductPageView : UserControl
{
    private const Symbol BarcodeRowSymbol = (Symbol)1303;
    private const Symbol RemoveBarcodeSymbol = (Symbol)112;
    private const string InlineIconSizeKey = "BrarivanIconInline";

    /// <summary>Builds the card shown for a single barcode entry of the product.</summary>
    private Border BuildBarcodeRow()
    {
        // The star column gives the code all width left over by the four auto columns, and
        // MinHeight keeps the row at least 40 tall even when the hint and pill are hidden.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 8,
            MinHeight = 40,
        };

        var icon = new SymbolIcon { Symbol = BarcodeRowSymbol };
        // The size comes from an observable of the resource, so it follows that resource if it
        // changes; with no column set, the icon stays in column 0.
        icon.Bind(SymbolIcon.FontSizeProperty, icon.GetResourceObservable(InlineIconSizeKey));
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var code = new TextBlock();
        Grid.SetColumn(code, 1);
        code.Bind(TextBlock.TextProperty, new Binding("Value"));
        code.FontWeight = FontWeight.SemiBold;
        code.VerticalAlignment = VerticalAlignment.Center;
        // Left-to-right is fixed so the code's characters keep their order in a right-to-left
        // layout, and the ellipsis shortens long codes instead of widening the row.
        code.FlowDirection = FlowDirection.LeftToRight;
        code.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(code);

        var hint = new TextBlock();
        Grid.SetColumn(hint, 2);
        hint.Bind(TextBlock.TextProperty, new Binding("MultiplierText"));
        hint.Bind(IsVisibleProperty, new Binding("ShowsMultiplier"));
        hint.Classes.Add("hint");
        hint.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(hint);

        var pills = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(pills, 3);
        // The pill hides itself through its own flag, so the stack panel collapses to nothing
        // when the code is no pack's.
        pills.Children.Add(BuildPill(new Binding("IsPackBarcode"), new Binding("PackText")));
        grid.Children.Add(pills);

        var remove = new Button();
        Grid.SetColumn(remove, 4);
        remove.Classes.Add("icon");
        remove.Classes.Add("quiet");
        remove.Classes.Add("compact");
        // Tag carries this row's barcode value, because the single shared click handler has no
        // other tie to the row that was clicked.
        remove.Bind(TagProperty, new Binding("Value"));
        remove.Click += OnRemoveBarcode;
        // These three bind to the list's view model, since the row's own DataContext is the
        // barcode entry.
        remove.Bind(IsVisibleProperty, ViewModelBinding("IsWriteAllowed"));
        remove.Bind(AutomationProperties.NameProperty, ViewModelBinding("RemoveBarcodeLabel"));
        remove.Bind(ToolTip.TipProperty, ViewModelBinding("RemoveBarcodeLabel"));

        var removeIcon = new SymbolIcon { Symbol = RemoveBarcodeSymbol };
        removeIcon.Bind(SymbolIcon.FontSizeProperty, removeIcon.GetResourceObservable(InlineIconSizeKey));
        remove.Content = removeIcon;
        grid.Children.Add(remove);

        var card = new Border
        {
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid,
        };
        card.Classes.Add("card");
        return card;
    }

    private static Border BuildPill(Binding isVisible, Binding text)
    {
        var pill = new Border();
        pill.Classes.Add("pill");
        pill.Classes.Add("neutral");
        pill.Bind(IsVisibleProperty, isVisible);
        pill.VerticalAlignment = VerticalAlignment.Center;

        var label = new TextBlock();
        label.Classes.Add("pill-text");
        label.Bind(TextBlock.TextProperty, text);
        pill.Child = label;
        return pill;
    }

    /// <summary>
    /// The path is prefixed with DataContext and resolved on the nearest ItemsControl ancestor, so
    /// "IsWriteAllowed" becomes that control's DataContext.IsWriteAllowed.
    /// </summary>
    private static Binding ViewModelBinding(string path) => new($"DataContext.{path}")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };
}
