/*
 * Builds in code the visual for one product row in an item list. The row is a bordered grid of
 * eight columns and two rows. Its text is bound to the row's item, and its optional columns follow
 * flags on the list's own data context. BuildProductRow lays out the name, price, cost, stock,
 * detail and three tier columns, then adds a warning line on the second row. The helper methods
 * create the bound figures and small pack lines. PageBinding looks past the item to the nearest
 * ItemsControl, so one page-level switch shows or hides a column in every row at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using TalroVia.Presentation.ViewModels;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
namespace TalroVia.Presentation.Views
{
    public sealed partial class ProductPageView : UserControl
    {
        private static Control BuildProductRow(object item, INameScope scope)
        {
            var border = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
            // The brush is bound through a resource observable rather than set once, so the
            // divider follows later changes to the "BorderSubtleBrush" resource.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtleBrush"));

            // Column indexes used below: 0 name, 1 price, 2 cost, 3 stock, 4 detail, and 5 to 7
            // the Auto-sized tier columns. The name column gets twice the share of each other star
            // column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,*,*,*,*,Auto,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(16, 8, 16, 8),
                MinHeight = 48
            };
            border.Child = grid;

            // Name and pack description
            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameText = new TextBlock { FontWeight = FontWeight.Bold };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameStack.Children.Add(nameText);
            nameStack.Children.Add(CreatePackLine("PackDescription"));
            grid.Children.Add(nameStack);

            var priceFigure = CreateFigure("PriceText", true);
            Grid.SetColumn(priceFigure, 1);
            priceFigure.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(priceFigure);

            var costFigure = CreateFigure("CostText", false);
            Grid.SetColumn(costFigure, 2);
            costFigure.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(costFigure);

            var stockFigure = CreateFigure("StockText", false);
            Grid.SetColumn(stockFigure, 3);
            stockFigure.VerticalAlignment = VerticalAlignment.Center;
            // Stock and detail are hidden by the same page flag, so they always appear or
            // disappear together.
            stockFigure.Bind(Visual.IsVisibleProperty, PageBinding("ShowDetailColumns"));
            grid.Children.Add(stockFigure);

            var detailStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(detailStack, 4);
            detailStack.Bind(Visual.IsVisibleProperty, PageBinding("ShowDetailColumns"));
            detailStack.Children.Add(CreateFigure("DetailText", true));
            var detailPack = CreatePackLine("DetailPackText");
            // This flag comes from the row item, not the page, so the detail pack line can be
            // hidden per product while the detail column stays visible.
            detailPack.Bind(Visual.IsVisibleProperty, new Binding("HasDetailPack"));
            detailPack.HorizontalAlignment = HorizontalAlignment.Right;
            detailStack.Children.Add(detailPack);
            grid.Children.Add(detailStack);

            // The column numbers 5, 6 and 7 must match the three trailing Auto columns of the
            // grid.
            grid.Children.Add(CreateTierColumn(5, "Tier1", "ShowTier1"));
            grid.Children.Add(CreateTierColumn(6, "Tier2", "ShowTier2"));
            grid.Children.Add(CreateTierColumn(7, "Tier3", "ShowTier3"));

            // Warning line below the figures
            var warning = CreatePackLine("Warning");
            Grid.SetRow(warning, 1);
            // The span of 8 equals the column count, so the warning stretches the full row width.
            Grid.SetColumnSpan(warning, 8);
            warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
            warning.Classes.Add("warn");
            warning.HorizontalAlignment = HorizontalAlignment.Right;
            warning.TextAlignment = TextAlignment.Right;
            warning.Margin = new Thickness(0, 2, 0, 0);
            grid.Children.Add(warning);

            return border;
        }

        /// <summary>
        /// The figure paths are built relative to a sub-object of the item. For example, "Tier1"
        /// yields "Tier1.Figure", "Tier1.PackLine" and "Tier1.HasPackLine". Visibility of the whole
        /// column comes from a page flag instead.
        /// </summary>
        private static StackPanel CreateTierColumn(int column, string tierPath, string visibilityPath)
        {
            var stack = new StackPanel
            {
                Width = 176,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(stack, column);
            stack.Bind(Visual.IsVisibleProperty, PageBinding(visibilityPath));
            stack.Children.Add(CreateFigure(tierPath + ".Figure", true));
            var pack = CreatePackLine(tierPath + ".PackLine");
            pack.Bind(Visual.IsVisibleProperty, new Binding(tierPath + ".HasPackLine"));
            pack.HorizontalAlignment = HorizontalAlignment.Right;
            pack.TextAlignment = TextAlignment.Right;
            stack.Children.Add(pack);
            return stack;
        }

        /// <summary>
        /// The text never wraps and is wrapped in a right-aligned FitFigure. The "figure" class
        /// lets styles target every number in the row.
        /// </summary>
        private static FitFigure CreateFigure(string path, bool bold)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.NoWrap };
            text.Classes.Add("figure");
            if (bold)
                text.FontWeight = FontWeight.Bold;
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return new FitFigure { HorizontalAlignment = HorizontalAlignment.Right, Child = text };
        }

        private static TextBlock CreatePackLine(string path)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(path));
            text.Classes.Add("pack-line");
            return text;
        }

        /// <summary>
        /// The row's own DataContext is the item, so a plain binding would look for the path on the
        /// product. For example, "ShowTier1" becomes "DataContext.ShowTier1", read from the nearest
        /// ItemsControl ancestor.
        /// </summary>
        private static Binding PageBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            };
        }
    }
}
