using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

using System.Runtime.InteropServices;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Turns a <see cref="LabelPlan"/> into the one bitmap that goes
/// to the printer or a preview.
///
/// Every element — bars, image, QR code, text — is drawn onto one
/// canvas. Text is turned by its own rotation; the whole canvas is
/// turned by the plan's orientation once, at the end.
/// </summary>
[EditionFeature(Feature.LabelDesigner)]
public static class LabelRasteriser
{
    public static MonochromeBitmap Render(LabelPlan plan, bool rightToLeft = false)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // A plan with zero or negative size still gets a one-dot canvas, so later drawing never
        // meets an empty canvas.
        MonochromeCanvas canvas = new(
            Math.Max(1, plan.WidthDots), Math.Max(1, plan.HeightDots));

        foreach (LabelDrawing drawing in plan.Drawings)
        {
            switch (drawing.Kind)
            {
                case LabelDrawKind.Bars:
                    LabelInk.DrawBars(canvas, drawing);
                    // Digits are drawn only when the bar element carries text, and they go in the
                    // part of the box left under the bars.
                    if (drawing.Text.Length > 0)
                        DrawText(canvas, drawing, DigitsBox(drawing), rightToLeft,
                            plan.DotsPerInch);
                    break;
                case LabelDrawKind.Image:
                    LabelInk.DrawImage(canvas, drawing);
                    break;
                case LabelDrawKind.Qr:
                    LabelInk.DrawQr(canvas, drawing);
                    break;
                default:
                    DrawText(canvas, drawing, drawing.Box, rightToLeft, plan.DotsPerInch);
                    break;
            }
        }

        // Orientation is applied once, after every element is drawn, so each element is placed in
        // the label's own unrotated coordinates.
        return canvas.Rotated(plan.OrientationDegrees).ToBitmap();
    }

    /// <summary>
    /// Where a bar's digits are drawn: the rest of the box, under
    /// the bars.
    /// </summary>
    internal static DotRectangle DigitsBox(LabelDrawing drawing)
    {
        // When the bars fill or overrun the box, the digits still get a band one dot high rather
        // than a zero or negative height.
        int remaining = Math.Max(1, drawing.Box.Height - drawing.BarHeightDots);

        return new DotRectangle(
            drawing.Box.X,
            drawing.Box.Y + drawing.BarHeightDots,
            drawing.Box.Width,
            remaining);
    }

    private static void DrawText(
        MonochromeCanvas canvas, LabelDrawing drawing, DotRectangle box, bool rightToLeft,
        int dotsPerInch)
    {
        if (drawing.Text.Length == 0 || box.Width < 1 || box.Height < 1)
            return;

        // 96 is only a guard against a missing dots-per-inch.
        int dpi = dotsPerInch > 0 ? dotsPerInch : 96;
        int padding = drawing.Inverse ? LabelTextInk.InversePaddingDots(dpi) : 0;
        // The padding is taken from both sides, so an inverse label's text is fitted to the width
        // left inside it, never less than one dot.
        int available = Math.Max(1, box.Width - 2 * padding);

        MonochromeBitmap? ink = Shape(drawing, box, available, rightToLeft, dpi);

        // The knockout does not need the ink — only the band — so an inverse label
        // whose text cannot be shaped still gets its block, just without the word
        // knocked out of it.
        if (ink is null && !drawing.Inverse)
            return;

        // Only the inverse path can reach here with no ink, and Band handles that; a plain run
        // reaching here always has ink.
        MonochromeBitmap strip = drawing.Inverse ? Band(ink, box, padding, drawing.Alignment) : ink!;

        // The stamp is rotated alone, before it is placed, so its width after rotation is what the
        // alignment below works from.
        MonochromeCanvas stamp = drawing.RotationDegrees == 0
            ? Wrap(strip)
            : Wrap(strip).Rotated(drawing.RotationDegrees);

        int left;

        switch (drawing.Alignment)
        {
            case ReceiptAlignment.Left:
                left = box.X;
                break;

            case ReceiptAlignment.Right:
                // When the stamp is wider than the box, left falls before box.X and the stamp
                // overhangs on the left.
                left = box.X + box.Width - stamp.Width;
                break;

            default:
                left = box.X + (box.Width - stamp.Width) / 2;
                break;
        }

        // The stamp always starts at the box's top; only the horizontal position follows the
        // alignment.
        canvas.Blit(stamp.ToBitmap(), left, box.Y);
    }

    /// <summary>
    /// Turns an inverse label's ink into a band the size of the box, knocked out
    /// so the ink comes out white.
    ///
    /// The ink sits in the band where the alignment puts it, inside the padding,
    /// and centred from top to bottom.
    /// </summary>
    private static MonochromeBitmap Band(
        MonochromeBitmap? ink, DotRectangle box, int padding, ReceiptAlignment alignment)
    {
        // Without shaped ink, a one-dot blank bitmap stands in so the band is still drawn at the
        // box's full size.
        if (ink is null)
            return LabelTextInk.Knockout(new MonochromeBitmap(1, 1, new byte[1]),
                box.Width, box.Height, 0, 0);

        int left = alignment switch
        {
            ReceiptAlignment.Centre => (box.Width - ink.Width) / 2,
            ReceiptAlignment.Right => box.Width - padding - ink.Width,
            _ => padding,
        };

        int top = Math.Max(0, (box.Height - ink.Height) / 2);

        // The clamp stops ink wider than the box from starting left of the band.
        return LabelTextInk.Knockout(ink, box.Width, box.Height, Math.Max(0, left), top);
    }

    private static MonochromeCanvas Wrap(MonochromeBitmap bitmap)
    {
        MonochromeCanvas canvas = new(bitmap.Width, bitmap.Height);
        canvas.Blit(bitmap, 0, 0);
        return canvas;
    }

    /// <summary>
    /// The run's glyphs, shaped at their natural size, or fitted to the width
    /// left in the box when that size overflows it.
    ///
    /// A struck run carries its rule in the same bitmap, so the rule turns and
    /// is knocked out together with the glyphs.
    /// </summary>
    private static MonochromeBitmap? Shape(
        LabelDrawing drawing, DotRectangle box, int available, bool rightToLeft,
        int dotsPerInch)
    {
        try
        {
            FormattedText shaped = LabelTextShaping.Shape(
                drawing.Text, drawing.PointSizeHundredths, drawing.Bold, dotsPerInch,
                0, 0, rightToLeft, ReceiptAlignment.Left);

            // The first shaping is unconstrained, at natural width, only to learn whether the run
            // fits.
            bool overflows = Math.Ceiling(shaped.Width) > available;

            // Only an overflowing run is shaped again, constrained to the available width and box
            // height and set to the label's alignment.
            if (overflows)
                shaped = LabelTextShaping.Shape(
                    drawing.Text, drawing.PointSizeHundredths, drawing.Bold, dotsPerInch,
                    available, box.Height, rightToLeft, drawing.Alignment);

            // An overflowing run fills the whole available width, so its own alignment inside the
            // bitmap decides where the glyphs sit; the height is clipped to the box.
            PixelSize size = new(
                Math.Max(1, overflows ? available : (int)Math.Ceiling(shaped.Width)),
                Math.Max(1, Math.Min(box.Height, (int)Math.Ceiling(shaped.Height))));

            using RenderTargetBitmap rendered = new(size, new Vector(96, 96));

            using (DrawingContext context = rendered.CreateDrawingContext())
            {
                context.FillRectangle(
                    Brushes.White, new Rect(0, 0, size.Width, size.Height));

                context.DrawText(shaped, new Point(0, 0));
            }

            MonochromeBitmap ink = Threshold(rendered, size.Width, size.Height);

            if (!drawing.Strike)
                return ink;

            int dpi = dotsPerInch > 0 ? dotsPerInch : 96;

            // The rule spans the glyphs only, not the whole bitmap, when the shaped text is
            // narrower than it.
            int width = Math.Min(size.Width, (int)Math.Ceiling(shaped.Width));

            // This offset matches where the constrained shaping placed the glyphs, so the rule
            // lines up under them.
            int left = overflows
                ? drawing.Alignment switch
                {
                    ReceiptAlignment.Centre => (size.Width - width) / 2,
                    ReceiptAlignment.Right => size.Width - width,
                    _ => 0,
                }
                : 0;

            int rule = LabelTextInk.StrikeTopDots(
                (int)Math.Round(shaped.Baseline),
                (int)Math.Round(
                    LabelTextShaping.EmSizeDots(drawing.PointSizeHundredths, dotsPerInch) * 100));

            return LabelTextInk.WithRule(
                ink, left, rule, width, LabelTextInk.StrikeThicknessDots(dpi));
        }
        catch (Exception ex) when (ex is ArgumentException
            or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    private static MonochromeBitmap Threshold(RenderTargetBitmap rendered, int width, int height)
    {
        // Four bytes a pixel, rows packed with no extra padding.
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];

        // The buffer is pinned so its address stays fixed while the native copy writes into it.
        GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);

        try
        {
            rendered.CopyPixels(
                new PixelRect(0, 0, width, height), pin.AddrOfPinnedObject(), pixels.Length, stride);
        }
        finally
        {
            pin.Free();
        }

        return MonochromeThreshold.Pack(pixels, stride, width, height);
    }
}
