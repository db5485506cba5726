/*
 * Builds the cell controls for the stock count grid rows. Each cell binds by property name to its
 * row's data context, so the bound names must match the row object's properties.
 */
namespace TalroVia.Presentation.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

/// <summary>
/// Worksheet-style screen to add and review physical inventory counts.
/// </summary>
public sealed partial class StockCountsPageView : UserControl
{
    /// <summary>
    /// Each call creates a fresh control tree, so one instance is never shared between rows.
    /// </summary>
    private static class CellTemplates
    {
        /// <summary>
        /// Stacks the counted figure above an optional hint, both right-aligned so they line up
        /// with the other numeric cells.
        /// </summary>
        public static Control BuildCountedCell()
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var figure = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            figure.Classes.Add("figure");
            figure.Bind(TextBlock.TextProperty, new Binding("CountedText"));
            panel.Children.Add(figure);

            var hint = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            hint.Classes.Add("figure");
            hint.Classes.Add("hint");
            hint.Bind(TextBlock.TextProperty, new Binding("CountedHint"));
            // When HasCountedHint is false the hint is hidden, and an invisible control takes no
            // layout space, so the cell shows only the figure.
            hint.Bind(Visual.IsVisibleProperty, new Binding("HasCountedHint"));
            panel.Children.Add(hint);

            return panel;
        }

        /// <summary>
        /// The text and its sign are bound as separate properties of the signed cell.
        /// </summary>
        public static Control BuildVarianceCell()
        {
            var cell = new SignedQuantityCell
            {
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            cell.Bind(SignedQuantityCell.TextProperty, new Binding("VarianceText"));
            cell.Bind(SignedQuantityCell.SignProperty, new Binding("VarianceSign"));
            return cell;
        }

        public static Control BuildExpectedCell()
        {
            // A single bound text block styled as a figure.
            var figure = new TextBlock();
            figure.Bind(TextBlock.TextProperty, new Binding("ExpectedText"));
            figure.Classes.Add("figure");
            return figure;
        }

        /// <summary>
        /// Same construction as the quantity variance cell, bound to the value variance properties
        /// instead.
        /// </summary>
        public static Control BuildValueVarianceCell()
        {
            var cell = new SignedQuantityCell
            {
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            cell.Bind(SignedQuantityCell.TextProperty, new Binding("ValueVarianceText"));
            cell.Bind(SignedQuantityCell.SignProperty, new Binding("ValueVarianceSign"));
            return cell;
        }
    }
}
