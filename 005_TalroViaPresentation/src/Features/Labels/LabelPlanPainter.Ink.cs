using System;
using System.Runtime.CompilerServices;

using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace TalroVia.Presentation.Features.Labels;

using Application.Printing;
using Receipts;

/// <summary>The painter's text and pictures: drawn from the same ink the printer gets.</summary>
public static partial class LabelPlanPainter
{
    /// <summary>Each text drawing's ink, kept as long as the plan that owns the drawing.</summary>
    private static readonly ConditionalWeakTable<TalroVia.Application.Printing.LabelDrawing, Bitmap> Inks = [];

    /// <summary>
    /// A run of text in <paramref name="box"/>: shaped, fitted, turned and knocked out by the
    /// printer's own rasteriser, so the screen shows exactly the dots that print.
    /// </summary>
    private static void DrawText(DrawingContext context, TalroVia.Application.Printing.LabelDrawing drawing,
        DotRectangle box, bool rightToLeft, int dotsPerInch)
    {
        if (drawing.Text.Length == 0 || box.Width < 1 || box.Height < 1)
            return;

        if (!Inks.TryGetValue(drawing, out var ink))
        {
            // One text drawing alone on a canvas large enough for it turned a quarter either way.
            var alone = drawing with { Kind = LabelDrawKind.Text, Box = box };
            var side = box.Width + box.Height;
            var plan = new LabelPlan(box.X + side, box.Y + side, 0, [alone], dotsPerInch);
            ink = InkOnClear(LabelRasteriser.Render(plan, rightToLeft));
            Inks.AddOrUpdate(drawing, ink);
        }

        context.DrawImage(ink, new Rect(0, 0, ink.PixelSize.Width, ink.PixelSize.Height));
    }

    /// <summary>A converted mark, hanging from the top of its box where its alignment puts it, one pixel a dot.</summary>
    private static void DrawImage(DrawingContext context, TalroVia.Application.Printing.LabelDrawing drawing)
    {
        if (drawing.Image is not { } artwork)
            return;

        if (!Logos.TryGetValue(artwork, out var bitmap))
        {
            bitmap = InkOnClear(artwork);
            Logos.AddOrUpdate(artwork, bitmap);
        }

        var left = drawing.Alignment switch
        {
            ReceiptAlignment.Left => drawing.Box.X,
            ReceiptAlignment.Right => drawing.Box.X + drawing.Box.Width - artwork.Width,
            _ => drawing.Box.X + (drawing.Box.Width - artwork.Width) / 2,
        };
        context.DrawImage(bitmap, new Rect(left, drawing.Box.Y, artwork.Width, artwork.Height));
    }
}
