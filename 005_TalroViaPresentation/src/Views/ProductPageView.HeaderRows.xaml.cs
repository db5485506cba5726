/*
 * Builds in code the two header rows of the product page; each method returns a new Border with a
 * one-pixel top rule whose brush is looked up through the dynamic resource key, so a theme change
 * recolours it. Inside each Border, a Grid splits the width by star ratios. Every text value comes
 * from a path-only Binding, so it resolves against whatever DataContext the returned Border
 * inherits once it is placed in the view. The two methods share no state and can be called in any
 * order.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductPageView : UserControl
{

    // ─── row: Name + Status / SKU / MinStock + MRP ───────────────────────────
    private Border BuildHeaderBorder() =>
        new Border
        {
            BorderThickness = new global::Avalonia.Thickness(0, 1, 0, 0),
            [!Border.BorderBrushProperty]
                = new DynamicResourceExtension("BorderSubtleBrush"),
            Child = new Grid
            {
                ColumnDefinitions =
                {
                    new global::Avalonia.Controls.ColumnDefinition(
                        new GridLength(3, GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(
                        new GridLength(1, GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(
                        new GridLength(3, GridUnitType.Star)),
                },
                Margin    = new global::Avalonia.Thickness(16, 0, 16, 0),
                MinHeight = 48,
                Children =
                {
                    // 0 = Name
                    new StackPanel
                    {
                        // No Grid.Column is set, so this panel sits in column 0, the first 3-star
                        // share. For example, a 700-pixel row minus the 16+16 side margins leaves
                        // 668, split 3:1:3 into about 286, 95 and 286 pixels. The 10-pixel top and
                        // bottom margins keep the name and pill off the rules when the content
                        // grows past MinHeight 48.
                        Spacing             = 4,
                        Margin              = new global::Avalonia.Thickness(0, 10, 0, 10),
                        VerticalAlignment   = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // The name is forced left-to-right, so it keeps that direction
                                // even when an ancestor lays out right-to-left. The StatusPill
                                // below gets its text and tone from two separate bindings, and
                                // both must exist on the DataContext for the pill to show fully.
                                [!TextBlock.TextProperty] = new Binding("Name"),
                                FontWeight          = global::Avalonia.Media.FontWeight.SemiBold,
                                FlowDirection       = global::Avalonia.Media.FlowDirection.LeftToRight,
                            },
                            new StatusPill
                            {
                                [!StatusPill.TextProperty] = new Binding("StatusLabel"),
                                [!StatusPill.ToneProperty] = new Binding("StatusTone"),
                                HorizontalAlignment = HorizontalAlignment.Left,
                            },
                        },
                    },

                    // 1 = SKU
                    new TextBlock
                    {
                        [Grid.ColumnProperty]   = 1,
                        [!TextBlock.TextProperty] = new Binding("SkuLabel"),
                        Classes =
                        {
                            "figure",
                        },
                        FontWeight              = global::Avalonia.Media.FontWeight.Bold,
                        HorizontalAlignment     = HorizontalAlignment.Right,
                        VerticalAlignment       = VerticalAlignment.Center,
                    },

                    // 2 = MinStock + MRP stacked on right
                    new StackPanel
                    {
                        [Grid.ColumnProperty]   = 2,
                        Spacing                 = 2,
                        Margin                  = new global::Avalonia.Thickness(16, 10, 0, 10),
                        VerticalAlignment       = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // This Grid has no ColumnSpacing, so the 16-pixel left margin of
                                // this panel is the only gap between the right-aligned SKU in
                                // column 1 and these values. The minimum-stock text is plain,
                                // while the MRP value goes through StampText's Stamp property,
                                // styled by the "hint" class, with only 2 pixels between them.
                                [!TextBlock.TextProperty] = new Binding("MinStockLabel"),
                            },
                            new StampText
                            {
                                [!StampText.StampProperty] = new Binding("MrpLabel"),
                                Classes =
                                {
                                    "hint",
                                },
                            },
                        },
                    },

                },
            },
        };

    // ─── column labels row ────────────────────────────────────────────────────
    private Border BuildHeaderLabelBorder() =>
        new Border
        {
            BorderThickness = new global::Avalonia.Thickness(0, 1, 0, 0),
            [!Border.BorderBrushProperty]
                = new DynamicResourceExtension("BorderSubtleBrush"),
            Padding               = new global::Avalonia.Thickness(0, 10, 0, 10),
            Child = new Grid
            {
                ColumnDefinitions =
                {
                    new global::Avalonia.Controls.ColumnDefinition(
                        new GridLength(2, GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(
                        new GridLength(3, GridUnitType.Star)),
                    new global::Avalonia.Controls.ColumnDefinition(
                        new GridLength(3, GridUnitType.Star)),
                },
                ColumnSpacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        // Column 0 of the label row uses a 2:3:3 split with 16-pixel ColumnSpacing
                        // taken out before the stars share the rest. For example, 700 pixels minus
                        // 2×16 spacing leaves 668, giving about 167, 250.5 and 250.5. Each label
                        // wraps instead of clipping and is top-aligned, so a label that wraps to
                        // two lines leaves its neighbours on the first line.
                        [!TextBlock.TextProperty] = new Binding("SkuHeader"),
                        FontWeight        = global::Avalonia.Media.FontWeight.SemiBold,
                        TextWrapping      = global::Avalonia.Media.TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Top,
                    },

                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("StatusHeader"),
                        TextWrapping      = global::Avalonia.Media.TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Top,
                    },

                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 2,
                        [!TextBlock.TextProperty] = new Binding("MetaHeader"),
                        TextWrapping      = global::Avalonia.Media.TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Top,
                    },
                },
            },
        };
}
