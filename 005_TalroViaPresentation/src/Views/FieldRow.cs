using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A responsive layout container that places its children as a wrapping grid
/// of equal-width columns. Each child fills the column it is placed in;
/// children of unequal content height do not change column membership. When
/// the available width is unbounded (for example inside a horizontally
/// scrolling panel) the column count is <see cref="MaxColumns"/> capped by the
/// number of visible children, each <see cref="MinColumnWidth"/> wide, so
/// desired width stays finite.
/// </summary>
public sealed class FieldRow : Panel
{
    public static readonly StyledProperty<double> MinColumnWidthProperty =
        AvaloniaProperty.Register<FieldRow, double>(nameof(MinColumnWidth), DefaultMinColumnWidth);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<FieldRow, int>(nameof(MaxColumns), 3);

    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<FieldRow, double>(nameof(ColumnSpacing), 16.0);

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<FieldRow, double>(nameof(RowSpacing), 16.0);

    static FieldRow()
    {
        AffectsMeasure<FieldRow>(MinColumnWidthProperty, MaxColumnsProperty,
            ColumnSpacingProperty, RowSpacingProperty);
    }

    /// <summary>
    /// Also the fallback for any invalid MinColumnWidth.
    /// </summary>
    const double DefaultMinColumnWidth = 220;

    /// <summary>
    /// Pixel tolerance so that a width which fits N columns up to layout
    /// rounding still yields N columns.
    /// </summary>
    const double ColumnTolerance = 0.5;

    /// <summary>
    /// Minimum width each column is allotted before columns wrap to a new row.
    /// Non-positive or non-finite values fall back to the default.
    /// </summary>
    public double MinColumnWidth
    {
        get => GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    /// <summary>
    /// Hard ceiling on the number of columns regardless of available width.
    /// </summary>
    public int MaxColumns
    {
        get => GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    /// <summary>
    /// Horizontal gap between columns. Non-positive or non-finite values are
    /// treated as zero.
    /// </summary>
    public double ColumnSpacing
    {
        get => GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    /// <summary>
    /// Vertical gap between rows. Non-positive or non-finite values are
    /// treated as zero.
    /// </summary>
    public double RowSpacing
    {
        get => GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children;
        var visible = CountVisible(children);
        if (visible == 0)
        {
            // Hidden children are still measured so they hold a valid desired size if they become
            // visible. The panel then takes no space.
            MeasureHidden(children, EffectiveMinColumnWidth());
            return default;
        }

        var hgap = Gap(ColumnSpacing);
        var vgap = Gap(RowSpacing);
        var min = EffectiveMinColumnWidth();
        var usable = Usable(availableSize.Width);
        var unbounded = double.IsPositiveInfinity(usable);
        var columns = ColumnsFor(usable, visible, MaxColumns, min, hgap);
        // With unbounded width each column is exactly the minimum. Otherwise the width is split
        // evenly: 700 wide with a gap of 16 makes three columns of 222.67.
        var childWidth = unbounded ? min : ChildWidth(usable, columns, hgap);

        // Each row is as tall as its tallest visible child.
        var child = new Size(childWidth, double.PositiveInfinity);
        var totalHeight = 0.0;
        var rowHeight = 0.0;
        var rows = 0;
        var current = 0;

        for (var i = 0; i < children.Count; i++)
        {
            var item = children[i];
            // Measured before the visibility check, so hidden children also receive the column
            // width.
            item.Measure(child);

            if (!item.IsVisible)
            {
                continue;
            }

            rowHeight = Math.Max(rowHeight, item.DesiredSize.Height);
            current++;

            // A full row adds its height to the total, plus the row gap for every row after the
            // first.
            if (current == columns)
            {
                totalHeight += rowHeight + (rows > 0 ? vgap : 0);
                rows++;
                rowHeight = 0;
                current = 0;
            }
        }

        // A partial last row still counts as a row.
        if (current > 0)
        {
            totalHeight += rowHeight + (rows > 0 ? vgap : 0);
        }

        var used = columns * childWidth + (columns - 1) * hgap;
        // With bounded width, the panel claims the whole width rather than just the used columns,
        // so column widths stay equal to what arrange computes.
        return new Size(unbounded ? used : usable, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = Children;
        var visible = CountVisible(children);
        if (visible == 0)
        {
            return finalSize;
        }

        var hgap = Gap(ColumnSpacing);
        var vgap = Gap(RowSpacing);
        var min = EffectiveMinColumnWidth();
        var usable = Usable(finalSize.Width);
        var columns = ColumnsFor(usable, visible, MaxColumns, min, hgap);
        // Must match measure's column and width math. Otherwise children are arranged at widths
        // they were not measured for.
        var childWidth = double.IsPositiveInfinity(usable) ? min : ChildWidth(usable, columns, hgap);
        var rect = new Size(childWidth, double.PositiveInfinity);

        var y = 0.0;

        for (var i = NextVisible(children, 0); i >= 0;)
        {
            // Measure the row's visible children to find its height and the
            // first visible child of the next row.
            var rowHeight = 0.0;
            var columnCount = 0;
            var next = i;

            while (columnCount < columns && next >= 0)
            {
                var child = children[next];
                // Remeasured at the column width, because the final width may differ from the
                // measure width.
                child.Measure(rect);
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                columnCount++;
                next = NextVisible(children, next + 1);
            }

            var x = 0.0;
            var column = i;

            for (var j = 0; j < columnCount; j++)
            {
                // Every cell in a row gets the row's full height, so shorter fields stretch to
                // line up.
                children[column].Arrange(new Rect(x, y, childWidth, rowHeight));
                x += childWidth + hgap;
                column = NextVisible(children, column + 1);
            }

            y += rowHeight + vgap;
            i = next;
        }

        return finalSize;
    }

    // As many columns as fit the width, bounded by MaxColumns and the visible count.
    static int ColumnsFor(double width, int visible, int maxColumns, double min, double gap)
    {
        // At least one column, and never more than the visible children: two fields with
        // MaxColumns 3 give two wider columns.
        var columns = Math.Min(Math.Max(maxColumns, 1), Math.Max(visible, 1));
        if (columns == 1)
        {
            return 1;
        }

        if (double.IsPositiveInfinity(width))
        {
            return columns;
        }

        // The extra gap in the numerator accounts for n columns having only n - 1 gaps between
        // them.
        var floor = Math.Floor((width + gap + ColumnTolerance) / (min + gap));
        if (floor >= columns)
        {
            return columns;
        }

        // A width narrower than one column still yields one column; ChildWidth then shrinks it
        // below the minimum.
        return floor < 1 ? 1 : (int)floor;
    }

    static double ChildWidth(double width, int columns, double gap)
    {
        // Never negative, even when the gaps alone exceed the width.
        return Math.Max(0, (width - ((columns - 1) * gap)) / columns);
    }

    static double Usable(double width)
    {
        // Negative and NaN widths count as zero; positive infinity passes through as unbounded.
        return width is >= 0 && !double.IsNaN(width) ? width : 0;
    }

    static double Gap(double spacing)
    {
        return double.IsFinite(spacing) && spacing > 0 ? spacing : 0;
    }

    double EffectiveMinColumnWidth()
        => double.IsFinite(MinColumnWidth) && MinColumnWidth > 0 ? MinColumnWidth : DefaultMinColumnWidth;

    static int CountVisible(Avalonia.Controls.Controls children)
    {
        var total = 0;
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i].IsVisible)
            {
                total++;
            }
        }

        return total;
    }

    // Index of the first visible child at or after from, or -1 when none remains.
    static int NextVisible(Avalonia.Controls.Controls children, int from)
    {
        for (var i = from; i < children.Count; i++)
        {
            if (children[i].IsVisible)
            {
                return i;
            }
        }

        return -1;
    }

    static void MeasureHidden(Avalonia.Controls.Controls children, double width)
    {
        var rect = new Size(width, double.PositiveInfinity);
        for (var i = 0; i < children.Count; i++)
        {
            children[i].Measure(rect);
        }
    }
}
