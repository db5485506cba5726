/*
 * Builds Avalonia controls in code for the product import steps view: legend rows for a preview
 * and text blocks for table cells. Legend rows and the legend heading share one layout, a wrapping
 * label in a star-width column and a text block with the "hint" class in an auto-width column, 12
 * units apart. Legend rows bind to PreviewLegendItem members through the row's data context, while
 * the heading and cell builders take bindings from the caller. All three cell builders add the
 * "sellytable-text" class and differ only in weight, trimming or wrapping.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Core.Editions;
namespace TalroVia.Presentation.Features.Interchange;
public sealed partial class ProductImportStepsView : UserControl
{
    /// <summary>
    /// Builds one legend entry, so its bindings resolve against whichever PreviewLegendItem is the
    /// row's data context.
    /// </summary>
    private static Grid BuildPreviewLegend()
    {
        // The star column takes the width left after the auto column has sized to the hint, so
        // only the label wraps.
        var grid = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            ],
            ColumnSpacing = 12D,
            Margin = new Thickness(0D, 2D, 0D, 2D)
        };

        var labelText = new TextBlock();
        labelText.Bind(TextBlock.TextProperty, new Binding(nameof(PreviewLegendItem.Label)));
        // Each class is added or removed as its bound boolean changes, so styles can indent or
        // emphasise rows without another template.
        labelText.BindClass("indented", new Binding(nameof(PreviewLegendItem.IsIndented)), null);
        labelText.BindClass("group-heading", new Binding(nameof(PreviewLegendItem.IsGroupHeading)), null);
        labelText.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(labelText, 0);

        var hintText = new TextBlock();
        hintText.Bind(TextBlock.TextProperty, new Binding(nameof(PreviewLegendItem.Hint)));
        hintText.Classes.Add("hint");
        Grid.SetColumn(hintText, 1);

        grid.Children.Add(labelText);
        grid.Children.Add(hintText);
        return grid;
    }

    /// <summary>
    /// Builds the legend heading, with a fixed semibold label instead of the class-driven styling
    /// used by entries.
    /// </summary>
    private static Grid BuildPreviewLegendHeading(BindingBase labelBinding, BindingBase hintBinding)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            ],
            ColumnSpacing = 12D,
            Margin = new Thickness(0D, 2D, 0D, 2D)
        };

        var labelText = new TextBlock();
        Grid.SetColumn(labelText, 0);
        labelText.Bind(TextBlock.TextProperty, labelBinding);
        labelText.FontWeight = FontWeight.SemiBold;
        labelText.TextWrapping = TextWrapping.Wrap;

        var hintText = new TextBlock();
        Grid.SetColumn(hintText, 1);
        hintText.Bind(TextBlock.TextProperty, hintBinding);
        hintText.Classes.Add("hint");

        grid.Children.Add(labelText);
        grid.Children.Add(hintText);
        return grid;
    }

    /// <summary>
    /// Builds a semibold cell for values that should stand out.
    /// </summary>
    private static TextBlock BuildDataGridCellTextBlock(
        BindingBase bindingPath)
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, bindingPath);
        tb.Classes.Add("sellytable-text");
        tb.FontWeight = FontWeight.SemiBold;
        return tb;
    }

    /// <summary>
    /// Cuts long text with an ellipsis to keep rows at one line.
    /// </summary>
    private static TextBlock BuildDataGridCellTextBlockTrimmed(
        BindingBase bindingPath)
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, bindingPath);
        tb.Classes.Add("sellytable-text");
        tb.TextTrimming = TextTrimming.CharacterEllipsis;
        return tb;
    }

    /// <summary>
    /// Wraps long text, so the row grows taller instead of cutting it.
    /// </summary>
    private static TextBlock BuildDataGridCellTextBlockWrapped(
        BindingBase bindingPath)
    {
        var tb = new TextBlock();
        tb.Bind(TextBlock.TextProperty, bindingPath);
        tb.Classes.Add("sellytable-text");
        tb.TextWrapping = TextWrapping.Wrap;
        return tb;
    }
}
