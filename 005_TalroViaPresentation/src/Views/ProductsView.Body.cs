/*
 * Builds one reusable row control whose four cells show a variant's sell price, cost price, stock
 * status and stock count, all bound by property name to whatever data context the row inherits.
 * The returned control has no data of its own, so one call can serve as the visual for every
 * variant.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductDetailsBody : UserControl
{
    /// <summary>
    /// Builds one variant row of the product-details body.
    /// </summary>
    private static Control BuildVariantRow()
    {
        // Only the top edge gets a line, so stacked rows show a single divider between them.
        // Columns split the width left after the fixed 70: at 410 wide, the 340 remaining divides
        // by 3.4 stars into 100, 100 and 140.
        var border = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 6, 0, 6),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(70))
                },
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("SellPrice")
                        , Classes = { "num" }
                        , VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { [Grid.ColumnProperty] = 1, [!TextBlock.TextProperty] = new Binding("CostPriceString")
                        , Classes = { "num" }
                        , VerticalAlignment = VerticalAlignment.Center },
                    new StatusPill { [Grid.ColumnProperty] = 2, [!StatusPill.TextProperty] = new Binding("StockStatus")
                        , [!StatusPill.ToneProperty] = new Binding("StockTone")
                        , HorizontalAlignment = HorizontalAlignment.Left
                        , VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { [Grid.ColumnProperty] = 3, [!TextBlock.TextProperty] = new Binding("StockString")
                        , Classes = { "num" }
                        , TextAlignment = TextAlignment.Right
                        , VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        // The divider colour is bound to the resource key, not read once, so it updates when that
        // resource changes, such as on a theme switch.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtleBrush"));
        return border;
    }
}
