/*
 * Builds the visual for one product row in code: a flat, stretched button with the name and an
 * optional stock note on the left, and units, revenue, profit and a trend line on the right. Every
 * text, flag and value comes from a binding on the row's data context, so one shared template can
 * build a row for any item. The one exception is the profit column, which binds to the ShowProfit
 * flag on the nearest enclosing ItemsControl's data context.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using FluentIcons.Common;
using TalroVia.Presentation.Brand;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductsDashboardView : UserControl
{
    /// <summary>
    /// The template is static and shared, so the builder must keep no per-item state. It ignores
    /// both item and scope, and all content arrives later through bindings.
    /// </summary>
    private static readonly FuncDataTemplate<object> ProductRowTemplate = new(BuildProductRow);


    private static Control BuildProductRow(object? item, INameScope scope)
    {
        var row = new Button
        {
            Padding = new Thickness(20, 8, 20, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        row.Classes.Add("quiet");
        // The accessible name follows the product Name. Tag holds the item's ProductId.
        row.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        row.Bind(TagProperty, new Binding("ProductId"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
        };
        row.Content = grid;

        // Name and stock warning
        var nameColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(nameColumn);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameColumn.Children.Add(name);

        var stockNote = new TextBlock { FontWeight = FontWeight.Bold };
        stockNote.Bind(TextBlock.TextProperty, new Binding("StockNote"));
        // When HasStockNote is false, the note is hidden and takes no vertical space, so rows
        // without a note only show the name.
        stockNote.Bind(Visual.IsVisibleProperty, new Binding("HasStockNote"));
        // A dynamic resource lets the warning brush change with the active theme without
        // rebuilding rows.
        stockNote.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BrarivanWarningTextBrush"));
        nameColumn.Children.Add(stockNote);

        // Figures and trend
        var figures = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        Grid.SetColumn(figures, 1);
        grid.Children.Add(figures);

        // The figure columns use fixed widths of 104, 116 and 108, plus 128 for the trend. Each
        // row is built separately, so fixed widths are what keep the figures lined up across rows.
        var unitsColumn = new StackPanel { Width = 104 };
        figures.Children.Add(unitsColumn);

        var units = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right,
        };
        units.Classes.Add("tabular");
        units.Bind(TextBlock.TextProperty, new Binding("UnitsSoldText"));
        unitsColumn.Children.Add(units);

        var unitsCaption = new TextBlock { TextAlignment = TextAlignment.Right };
        unitsCaption.Bind(TextBlock.TextProperty, new Binding("UnitsSoldCaption"));
        unitsCaption.Classes.Add("hint");
        unitsCaption.Classes.Add("tabular");
        // The "top" class is applied only while IsTopByUnits is true. Revenue and profit captions
        // do the same with their own flags.
        unitsCaption.BindClass("top", new Binding("IsTopByUnits"), null);
        unitsColumn.Children.Add(unitsCaption);

        var revenueColumn = new StackPanel { Width = 116 };
        figures.Children.Add(revenueColumn);

        var revenueFigure = new FitFigure { HorizontalAlignment = HorizontalAlignment.Right };
        revenueColumn.Children.Add(revenueFigure);

        var revenue = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,
        };
        revenue.Bind(TextBlock.TextProperty, new Binding("RevenueText"));
        revenue.Classes.Add("tabular");
        revenueFigure.Child = revenue;

        var revenueCaption = new TextBlock { TextAlignment = TextAlignment.Right };
        revenueCaption.Bind(TextBlock.TextProperty, new Binding("RevenueCaption"));
        revenueCaption.Classes.Add("hint");
        revenueCaption.Classes.Add("tabular");
        revenueCaption.BindClass("top", new Binding("IsTopByRevenue"), null);
        revenueColumn.Children.Add(revenueCaption);

        var profitColumn = new StackPanel { Width = 108 };
        // The row's data context is the product item, so this binding climbs to the ItemsControl
        // to read ShowProfit from its DataContext. That lets one flag show or hide the profit
        // column on every row at once.
        profitColumn.Bind(Visual.IsVisibleProperty, new Binding($"DataContext.{nameof(ProductsDashboardViewModel.ShowProfit)}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        figures.Children.Add(profitColumn);

        var profitFigure = new FitFigure { HorizontalAlignment = HorizontalAlignment.Right };
        profitColumn.Children.Add(profitFigure);

        var profit = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,
        };
        profit.Bind(TextBlock.TextProperty, new Binding("ProfitText"));
        profit.Classes.Add("tabular");
        profitFigure.Child = profit;

        var profitCaption = new TextBlock { TextAlignment = TextAlignment.Right };
        profitCaption.Bind(TextBlock.TextProperty, new Binding("ProfitCaption"));
        profitCaption.Classes.Add("hint");
        profitCaption.Classes.Add("tabular");
        profitCaption.BindClass("top", new Binding("IsTopByProfit"), null);
        profitColumn.Children.Add(profitCaption);

        var trend = new Sparkline
        {
            Width = 128,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
        };
        // The Trend values come from the item, and the line brush follows the theme's brand
        // resource.
        trend.Bind(Sparkline.ValuesProperty, new Binding("Trend"));
        trend.Bind(Sparkline.LineBrushProperty, new DynamicResourceExtension("BrarivanBrandBrush"));
        figures.Children.Add(trend);

        return row;
    }
}
