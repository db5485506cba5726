namespace TalroVia.Presentation.Features.StaffPay;

using Avalonia;
using Avalonia.Controls;
using TalroVia.Core.Editions;

/// <summary>
/// One row of a staff-pay listing cell: the first cell at a fixed width, then the others side by
/// side, each taking the share of the remaining width its <see cref="ColumnRatioProperty"/> asks
/// for, or its own width when it asks for none.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class StaffPayTable : Grid
{
    /// <summary>The share of the remaining width a cell takes; zero sizes it to its content.</summary>
    public static readonly AttachedProperty<double> ColumnRatioProperty =
        AvaloniaProperty.RegisterAttached<StaffPayTable, Control, double>("ColumnRatio");

    /// <summary>Lays out <paramref name="cells"/> in one row, <paramref name="spacing"/> apart.</summary>
    public StaffPayTable(double spacing, double firstWidth, params Control[] cells)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ColumnSpacing = spacing;
        for (var index = 0; index < cells.Length; index++)
        {
            var ratio = GetColumnRatio(cells[index]);
            ColumnDefinitions.Add(index == 0
                ? new ColumnDefinition(firstWidth, GridUnitType.Pixel)
                : ratio > 0 ? new ColumnDefinition(ratio, GridUnitType.Star) : new ColumnDefinition(GridLength.Auto));
            SetColumn(cells[index], index);
            Children.Add(cells[index]);
        }
    }

    public static void SetColumnRatio(Control cell, double ratio) => cell.SetValue(ColumnRatioProperty, ratio);

    public static double GetColumnRatio(Control cell) => cell.GetValue(ColumnRatioProperty);
}
