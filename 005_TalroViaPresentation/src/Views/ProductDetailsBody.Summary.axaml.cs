/*
 * Builds the summary card in code, with every text and visibility bound by property name to the
 * DataContext the card picks up from its parent. A header grid holds the bold name and the price,
 * a horizontal row holds two status pills followed by the SKU, and a hint line comes last. Parts
 * whose bound properties are missing on that DataContext show nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>
/// In-tab body of the Product Detail workspace, opened by a name · SKU ·
/// price summary card.
/// </summary>
public sealed partial class ProductDetailsBody : UserControl
{
    /// <summary>The summary card: name and price on one line, the status
    /// pills beside the SKU below, then an optional hint line.</summary>
    internal static Control BuildSummaryCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 8, 12, 8),
        };
        card.Classes.Add("place-card");

        var stack = new StackPanel { Spacing = 4 };
        card.Child = stack;

        // The star column gives the name all leftover width so long names wrap, while the Auto
        // column keeps the price at its natural width on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        stack.Children.Add(header);

        var name = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
        };
        name.Classes.Add("num");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var price = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // Without this the price would land in column 0 on top of the name.
        Grid.SetColumn(price, 1);
        price.Classes.Add("num");
        price.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        header.Children.Add(price);

        var pills = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        stack.Children.Add(pills);

        var statusPill = new StatusPill();
        statusPill.Bind(StatusPill.TextProperty, new Binding("StatusText"));
        statusPill.Bind(StatusPill.ToneProperty, new Binding("StatusTone"));
        // Visibility follows HasStatus, not StatusText, so the view model alone decides whether
        // this pill takes space in the row.
        statusPill.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        pills.Children.Add(statusPill);

        var stockPill = new StatusPill();
        stockPill.Bind(StatusPill.TextProperty, new Binding("StockText"));
        stockPill.Bind(StatusPill.ToneProperty, new Binding("StockTone"));
        stockPill.Bind(Visual.IsVisibleProperty, new Binding("HasStock"));
        pills.Children.Add(stockPill);

        var sku = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        sku.Classes.Add("hint");
        sku.Bind(TextBlock.TextProperty, new Binding("Sku"));
        // Added last, the SKU sits to the right of the pills and is centred against their height.
        pills.Children.Add(sku);

        var hint = new TextBlock();
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(Visual.IsVisibleProperty, new Binding("HasHint"));
        stack.Children.Add(hint);

        return card;
    }
}
