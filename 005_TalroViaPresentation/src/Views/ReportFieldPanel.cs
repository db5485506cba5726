/*
 * Lays out report filter fields in a flowing grid of up to four equal-width columns, starting a
 * new row when a child's column span no longer fits in the current row. The column count comes
 * from the available width. A child's span comes from its filter spec when it is a
 * ContentPresenter holding one, and is 1 otherwise. Measure and arrange run the same wrapping
 * loop, so any change to one must be mirrored in the other.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Reports)]
public sealed class ReportFieldPanel : Panel
{
    public const int MaxColumns = 4;

    public const double MinColumnWidth = 156;

    private const double ColumnSpacing = 12;

    private const double RowSpacing = 10;

    /// <summary>
    /// Multi-choice fields and single-choice chip fields take a whole row, other single-choice
    /// fields take one column, and every other kind takes two.
    /// </summary>
    public static int SpanOf(ReportFilterSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        return spec.Kind switch
        {
            ReportFilterKind.MultiChoice => MaxColumns,
            ReportFilterKind.SingleChoice => spec.AsChips ? MaxColumns : 1,
            _ => 2,
        };
    }

    public static int ColumnsFor(double width)
    {
        if (double.IsInfinity(width))
        {
            return MaxColumns;
        }

        // Each column needs MinColumnWidth plus a gap, except the last. For example, width 500
        // gives floor(512 / 168) = 3 columns.
        var columns = (int)Math.Floor((width + ColumnSpacing) / (MinColumnWidth + ColumnSpacing));
        return Math.Clamp(columns, 1, MaxColumns);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = ColumnsFor(availableSize.Width);
        var columnWidth = ColumnWidth(availableSize.Width, columns);
        double x = 0, y = 0, rowHeight = 0, widest = 0;
        foreach (var child in Children)
        {
            var span = Math.Min(SpanFor(child), columns);
            // The x > 0 check keeps the first child of a row from wrapping. Span is already capped
            // at the column count.
            if (x > 0 && Column(x, columnWidth) + span > columns)
            {
                y += rowHeight + RowSpacing;
                rowHeight = 0;
                x = 0;
            }

            var width = columnWidth * span + ColumnSpacing * (span - 1);
            child.Measure(new Size(width, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            x += span * (columnWidth + ColumnSpacing);
            widest = Math.Max(widest, x - ColumnSpacing);
        }

        // With unbounded width, the panel reports its widest row, built from MinColumnWidth
        // columns.
        return new Size(double.IsInfinity(availableSize.Width) ? widest : availableSize.Width, y + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = ColumnsFor(finalSize.Width);
        var columnWidth = ColumnWidth(finalSize.Width, columns);
        double x = 0, y = 0, rowHeight = 0;
        foreach (var child in Children)
        {
            var span = Math.Min(SpanFor(child), columns);
            if (x > 0 && Column(x, columnWidth) + span > columns)
            {
                y += rowHeight + RowSpacing;
                rowHeight = 0;
                x = 0;
            }

            var width = columnWidth * span + ColumnSpacing * (span - 1);
            // Uses the child's own measured height rather than the row height, so shorter children
            // keep their height inside a taller row.
            child.Arrange(new Rect(x, y, width, child.DesiredSize.Height));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            x += span * (columnWidth + ColumnSpacing);
        }

        return finalSize;
    }

    private static double ColumnWidth(double width, int columns) =>
        double.IsInfinity(width) ? MinColumnWidth : (width - ColumnSpacing * (columns - 1)) / columns;

    /// <summary>
    /// Rounding turns the accumulated x back into a column index despite floating-point drift.
    /// </summary>
    private static int Column(double x, double columnWidth) => (int)Math.Round(x / (columnWidth + ColumnSpacing));

    private static int SpanFor(Control child) =>
        child is ContentPresenter { Content: ReportFilterSpec spec } ? SpanOf(spec) : 1;
}
