using Avalonia;
using Avalonia.Media;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>Strokes the lines a designed box connects, drawing one cell edge at a time.</summary>
[EditionFeature(Feature.ReceiptDesign)]
public static class ReceiptBoxPainter
{
    // A flare past the centre so perpendicular lines meet with no bare corner between them.
    private const double Overlap = 0.5;

    /// <summary>
    /// Strokes every box-drawing character of <paramref name="text"/>, one column a character,
    /// from (<paramref name="x"/>, <paramref name="y"/>); other characters are left to the text.
    /// </summary>
    public static void Draw(DrawingContext context, string text, double x, double y, double columnWidth,
        double rowHeight, double thickness, IBrush brush)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(text);
        for (var index = 0; index < text.Length; index++)
        {
            if (BoxDrawing.TryGet(text[index], out var cell))
            {
                Cell(context, cell, x + index * columnWidth, y, columnWidth, rowHeight, thickness, brush);
            }
        }
    }

    /// <summary>Each arm runs from the cell edge to just past the centre, by half the widest crossing stroke.</summary>
    private static void Cell(DrawingContext context, BoxCell cell, double x, double y, double width, double height, double thickness, IBrush brush)
    {
        var centreX = x + width / 2;
        var centreY = y + height / 2;
        // The vertical arms decide how far each horizontal arm runs past the centre, and vice
        // versa, so a horizontal line reaches across the full width of whichever crossing stroke
        // is widest.
        var vertical = System.Math.Max(Reach(cell.Up, cell.Down, thickness) / 2, Overlap);
        // Never below Overlap, so even a cell with no crossing lines flares a little past the
        // centre.
        var horizontal = System.Math.Max(Reach(cell.Left, cell.Right, thickness) / 2, Overlap);
        Arm(context, cell.Left, brush, thickness, horizontal: true, x, centreX + vertical, centreY);
        Arm(context, cell.Right, brush, thickness, horizontal: true, centreX - vertical, x + width, centreY);
        Arm(context, cell.Up, brush, thickness, horizontal: false, y, centreY + horizontal, centreX);
        Arm(context, cell.Down, brush, thickness, horizontal: false, centreY - horizontal, y + height, centreX);
    }

    private static double Reach(BoxStroke first, BoxStroke second, double thickness)
        => System.Math.Max(Span(first, thickness), Span(second, thickness));

    /// <summary>
    /// Widths match what Arm draws: a double is two bars one thickness apart, so it spans three
    /// thicknesses, and a heavy bar is two thicknesses wide.
    /// </summary>
    private static double Span(BoxStroke stroke, double thickness) => stroke switch
    {
        BoxStroke.Light => thickness,
        BoxStroke.Twin => thickness * 3,
        BoxStroke.Heavy => thickness * 2,
        _ => 0,
    };

    private static void Arm(DrawingContext context, BoxStroke stroke, IBrush brush, double thickness, bool horizontal, double start, double end, double across)
    {
        // Skips empty strokes and arms whose flare has pushed the start past the end.
        if (stroke == BoxStroke.None || end - start <= 0)
        {
            return;
        }
        switch (stroke)
        {
            case BoxStroke.Twin:
                // The two bars sit one thickness either side of the centre line, leaving a gap of
                // one thickness between them.
                Bar(context, brush, horizontal, start, end - start, across - thickness, thickness);
                Bar(context, brush, horizontal, start, end - start, across + thickness, thickness);
                return;
            case BoxStroke.Heavy:
                Bar(context, brush, horizontal, start, end - start, across, thickness * 2);
                return;
            default:
                Bar(context, brush, horizontal, start, end - start, across, thickness);
                return;
        }
    }

    private static void Bar(DrawingContext context, IBrush brush, bool horizontal, double start, double length, double middle, double thickness)
    {
        var rect = horizontal
            ? new Rect(start, middle - thickness / 2, length, thickness)
            : new Rect(middle - thickness / 2, start, thickness, length);
        context.FillRectangle(brush, rect);
    }
}
