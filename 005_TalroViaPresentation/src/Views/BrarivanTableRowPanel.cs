using System;
using Avalonia;
using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Lays one <see cref="BrarivanTable"/> row out on the table's shared column tracks: each child sits in the column
/// it names; a child that names none (the dividers) spans the whole row. The widths are inherited from the table, so
/// the header, every body row and the totals row line up.
/// </summary>
public sealed class BrarivanTableRowPanel : Panel
{
    /// <summary>The column a cell sits in; -1 spans the row.</summary>
    public static readonly AttachedProperty<int> ColumnProperty =
        AvaloniaProperty.RegisterAttached<BrarivanTableRowPanel, Control, int>("Column", -1);

    /// <summary>The table's column widths, inherited down to every row.</summary>
    public static readonly AttachedProperty<BrarivanTableColumnWidths?> ColumnWidthsProperty =
        AvaloniaProperty.RegisterAttached<BrarivanTableRowPanel, AvaloniaObject, BrarivanTableColumnWidths?>(
            "ColumnWidths", inherits: true);

    static BrarivanTableRowPanel()
    {
        AffectsMeasure<BrarivanTableRowPanel>(ColumnWidthsProperty);
        AffectsParentMeasure<BrarivanTableRowPanel>(ColumnProperty);
    }

    public static int GetColumn(Control control) => control.GetValue(ColumnProperty);

    public static void SetColumn(Control control, int value) => control.SetValue(ColumnProperty, value);

    public static BrarivanTableColumnWidths? GetColumnWidths(AvaloniaObject owner) => owner.GetValue(ColumnWidthsProperty);

    public static void SetColumnWidths(AvaloniaObject owner, BrarivanTableColumnWidths? value) => owner.SetValue(ColumnWidthsProperty, value);

    /// <summary>
    /// What each of the first <paramref name="count"/> columns needs to show this row's cells unclipped.
    /// </summary>
    public double[] NaturalWidths(int count)
    {
        var widths = new double[Math.Max(0, count)];
        foreach (var child in Children)
        {
            int column = GetColumn(child);
            if (column < 0 || column >= widths.Length || !child.IsVisible)
                continue;
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            widths[column] = Math.Max(widths[column], child.DesiredSize.Width);
        }

        return widths;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var widths = GetColumnWidths(this);
        double height = 0;
        foreach (var child in Children)
        {
            double width = ColumnSpan(widths, GetColumn(child), availableSize.Width).Width;
            child.Measure(new Size(width, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }

        double total = widths?.MinimumTotal ?? 0;
        return new Size(double.IsInfinity(availableSize.Width) ? total : Math.Max(total, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var widths = GetColumnWidths(this);
        foreach (var child in Children)
        {
            var (x, width) = ColumnSpan(widths, GetColumn(child), finalSize.Width);
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
        }

        return finalSize;
    }

    // Where a column starts and how wide it is. The last column takes whatever the leading columns leave, never
    // less than its minimum; without widths every child spans the row.
    private static (double X, double Width) ColumnSpan(BrarivanTableColumnWidths? widths, int column, double rowWidth)
    {
        if (widths is null || column < 0 || column >= widths.Count)
            return (0, double.IsInfinity(rowWidth) ? widths?.MinimumTotal ?? 0 : rowWidth);

        double x = 0;
        for (int index = 0; index < column && index < widths.Count - 1; index++)
            x += widths.Leading(index);

        if (column < widths.Count - 1)
            return (x, widths.Leading(column));

        double rest = double.IsInfinity(rowWidth) ? widths.LastMinWidth : rowWidth - x;
        return (x, Math.Max(widths.LastMinWidth, rest));
    }
}
