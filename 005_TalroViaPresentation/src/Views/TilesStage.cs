/*
 * Splits the measure and arrange sizes into equal cells through CellSize, after subtracting the
 * gaps between cells. Children are placed row by row in index order, wrapping after Cols. A Cols
 * or Rows below 1 counts as 1. Children beyond Cols × Rows are still arranged, in rows below the
 * grid.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

/// <summary>Lays its children out as a grid of equal tiles, <see cref="Cols"/> across and <see cref="Rows"/> down, with a gap between them.</summary>
public sealed class TilesStage : Panel
{
    public static readonly StyledProperty<int> ColsProperty =
        AvaloniaProperty.Register<TilesStage, int>(nameof(Cols), 1);

    public static readonly StyledProperty<int> RowsProperty =
        AvaloniaProperty.Register<TilesStage, int>(nameof(Rows), 1);

    public static readonly StyledProperty<double> CellGapProperty =
        AvaloniaProperty.Register<TilesStage, double>(nameof(CellGap));

    static TilesStage()
    {
        // A change to any of the three reruns measure, so the cells are sized again.
        AffectsMeasure<TilesStage>(ColsProperty, RowsProperty, CellGapProperty);
    }

    public int Cols { get => GetValue(ColsProperty); set => SetValue(ColsProperty, value); }

    public int Rows { get => GetValue(RowsProperty); set => SetValue(RowsProperty, value); }

    public double CellGap { get => GetValue(CellGapProperty); set => SetValue(CellGapProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        var cell = CellSize(availableSize);
        foreach (var child in Children)
        {
            child.Measure(cell);
        }

        // The panel requests the whole available size rather than its children's sizes. An
        // unbounded axis reports 0.
        return new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var cols = Math.Max(1, Cols);
        var cell = CellSize(finalSize);
        for (var index = 0; index < Children.Count; index++)
        {
            var column = index % cols;
            var row = index / cols;
            // With Cols 3, a gap of 8 and a 100×50 cell, index 4 falls in column 1, row 1, at
            // (108, 58).
            Children[index].Arrange(new Rect(column * (cell.Width + CellGap), row * (cell.Height + CellGap), cell.Width, cell.Height));
        }

        return finalSize;
    }

    private Size CellSize(Size size)
    {
        var cols = Math.Max(1, Cols);
        var rows = Math.Max(1, Rows);
        // Gaps sit only between cells: a width of 320 with 3 columns and a gap of 10 gives (320 −
        // 20) / 3 = 100. Math.Max keeps gaps wider than the space from producing a negative size.
        var width = double.IsInfinity(size.Width) ? 0 : Math.Max(0, (size.Width - CellGap * (cols - 1)) / cols);
        var height = double.IsInfinity(size.Height) ? 0 : Math.Max(0, (size.Height - CellGap * (rows - 1)) / rows);
        return new Size(width, height);
    }
}
