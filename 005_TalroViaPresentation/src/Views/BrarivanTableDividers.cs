using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The vertical rules between a <see cref="BrarivanTable"/> row's columns, drawn at the boundaries of the table's
/// shared column widths; it spans the whole row and sits under the cells.
/// </summary>
public sealed class BrarivanTableDividers : Control
{
    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<BrarivanTableDividers, IBrush?>(nameof(Brush), Brushes.LightGray);

    static BrarivanTableDividers()
    {
        AffectsRender<BrarivanTableDividers>(BrushProperty, BrarivanTableRowPanel.ColumnWidthsProperty);
        IsHitTestVisibleProperty.OverrideDefaultValue<BrarivanTableDividers>(false);
    }

    /// <summary>The colour of the rules.</summary>
    public IBrush? Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (BrarivanTableRowPanel.GetColumnWidths(this) is not { } widths || Brush is not { } brush)
            return;
        var pen = new Pen(brush, 1);
        double x = 0;
        for (int index = 0; index < widths.Count - 1; index++)
        {
            x += widths.Leading(index);
            double line = System.Math.Round(x) - 0.5;
            context.DrawLine(pen, new Point(line, 0), new Point(line, Bounds.Height));
        }
    }
}
