using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Globalization = System.Globalization;

namespace TalroVia.Presentation.Features.Labels;

using Application.Printing;
using Core.Editions;
using Receipts;

/// <summary>Draws a <see cref="LabelPicturePlan"/> for a screen — never the printer.</summary>
[EditionFeature(Feature.ReceiptPrinting)]
public static partial class LabelPlanPainter
{
    /// <summary>The label's own size, in the orientation it is laid out in.</summary>
    public static Size LogicalDots(LabelPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Sizes below one dot are raised to one, so the fit never divides by zero.
        var width = Math.Max(1, plan.WidthDots);
        var height = Math.Max(1, plan.HeightDots);
        // At a quarter or three-quarter turn the laid-out width and height swap places.
        return plan.OrientationDegrees is 90 or 270 ? new Size(height, width) : new Size(width, height);
    }

    /// <summary>Screen drawing units per printer dot, so the sheet is truly life size at its dpi.</summary>
    public static double LifeSizeScale(LabelPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A missing or non-positive dpi counts as 96, giving a scale of 1. At 203 dpi, for
        // example, one dot is about 0.47 units.
        return 96.0 / (plan.DotsPerInch > 0 ? plan.DotsPerInch : 96);
    }

    /// <summary>
    /// Shrinks <paramref name="scale"/> by a hair if, and only if, that brings it onto a whole number
    /// of screen pixels per barcode module — so no column is drawn wider than its neighbours, which
    /// is what makes light columns collapse and merge on screen.
    /// </summary>
    /// <remarks>
    /// The snap is capped: it must round down by no more than 8 per cent of a module, and to at least
    /// two pixels per module, or it is not applied at all.
    /// </remarks>
    public static double SnapToWholeModules(LabelPlan plan, double scale, double renderScaling)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (scale <= 0 || renderScaling <= 0)
            return scale;

        var module = 0;
        // Only the first code with a positive module size sets the snap. Other codes on the same
        // label may not land on whole pixels.
        foreach (var drawing in plan.Drawings)
            if (drawing.Kind is LabelDrawKind.Bars or LabelDrawKind.Qr && drawing.ModuleDots > 0)
            {
                module = drawing.ModuleDots;
                break;
            }

        if (module < 1)
            return scale;

        var pixels = module * scale * renderScaling;
        // The tiny epsilon keeps a product like 2.9999999 from flooring to 2. Example: 3 dots at
        // 0.75 with scaling 1 gives 2.25 pixels. That floors to 2, a loss of 11 per cent, above 8
        // per cent, so scale stays unchanged.
        var rounded = Math.Floor(pixels + 1e-6);
        if (rounded < 2 || (pixels - rounded) / pixels > 0.08)
            return scale;

        // Solves for the scale that makes module times scale times renderScaling exactly equal to
        // the rounded pixel count.
        return rounded / (module * renderScaling);
    }

    /// <summary>
    /// Caches each code's geometry, which would otherwise be reshaped every time its drawing context
    /// is handed over — tens of times a second while the window is being sized. Keyed by the drawing,
    /// which the plan owns, so the cache's lifetime is the plan's: it cannot hand one plan another
    /// plan's geometry, and it lets go of the geometry the moment the plan does.
    /// </summary>
    private static readonly ConditionalWeakTable<TalroVia.Application.Printing.LabelDrawing, Geometry> Shapes = [];

    /// <summary>
    /// Draws the plan into <paramref name="target"/>, which is mapped onto the label's own logical
    /// orientation and then fitted to the target while keeping its proportions. Because the whole
    /// plan is replayed in that orientation, what is drawn is what would print.
    /// </summary>
    public static void Draw(DrawingContext context, LabelPicturePlan picture, Rect target)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(picture);

        var plan = picture.Plan;
        var logical = LogicalDots(plan);
        if (target.Width <= 0 || target.Height <= 0)
            return;

        // Uniform fit with the spare space split evenly, so the label is centred and keeps its
        // proportions.
        var fit = Math.Min(target.Width / logical.Width, target.Height / logical.Height);
        var offsetX = target.X + (target.Width - logical.Width * fit) / 2;
        var offsetY = target.Y + (target.Height - logical.Height * fit) / 2;

        // Matrices apply left to right: turn into the logical orientation, then scale, then move
        // into the target.
        var transform = Turn(plan.OrientationDegrees, plan.WidthDots, plan.HeightDots)
                        * Matrix.CreateScale(fit, fit)
                        * Matrix.CreateTranslation(offsetX, offsetY);

        using (context.PushTransform(transform))
        using (context.PushClip(new Rect(0, 0, Math.Max(1, plan.WidthDots), Math.Max(1, plan.HeightDots))))
            foreach (var drawing in plan.Drawings)
                switch (drawing.Kind)
                {
                    case LabelDrawKind.Bars:
                        DrawBars(context, drawing);
                        if (drawing.Text.Length > 0)
                            DrawText(context, drawing, LabelRasteriser.DigitsBox(drawing), picture.RightToLeft, plan.DotsPerInch);
                        break;

                    case LabelDrawKind.Image:
                        DrawImage(context, drawing);
                        break;

                    case LabelDrawKind.Qr:
                        DrawQr(context, drawing);
                        break;

                    default:
                        DrawText(context, drawing, drawing.Box, picture.RightToLeft, plan.DotsPerInch);
                        break;
                }
    }

    private static Matrix Turn(int degrees, double width, double height) =>
        degrees switch
        {
            90 => new Matrix(0, 1, -1, 0, height, 0),
            180 => new Matrix(-1, 0, 0, -1, width, height),
            270 => new Matrix(0, -1, 1, 0, 0, width),
            _ => Matrix.Identity,
        };

    private static void DrawBars(DrawingContext context, TalroVia.Application.Printing.LabelDrawing drawing)
    {
        // Nothing is drawn for an empty module list or a module under one dot, and no geometry is
        // cached for it.
        if (drawing.Modules is not { Count: > 0 } modules || drawing.ModuleDots < 1)
            return;

        // GetValue builds the path only on the first draw of this drawing. Later frames reuse it.
        context.DrawGeometry(Brushes.Black, null, Shapes.GetValue(drawing, BarsOf));
    }

    private static Geometry BarsOf(TalroVia.Application.Printing.LabelDrawing drawing)
    {
        var modules = drawing.Modules!;
        var totalWidth = modules.Count * drawing.ModuleDots;
        var left = drawing.Alignment switch
        {
            ReceiptAlignment.Left => drawing.Box.X,
            ReceiptAlignment.Right => drawing.Box.X + drawing.Box.Width - totalWidth,
            _ => drawing.Box.X + (drawing.Box.Width - totalWidth) / 2,
        };
        var height = Math.Max(1, drawing.BarHeightDots);

        // One path per code rather than one rectangle per bar: a barcode has hundreds of bars, and
        // the drawing context re-interprets every geometry it is handed on every frame. As a single
        // path it is the cheap case on every backend, which is what keeps the window responsive
        // while it is being dragged. The path is built once for the plan and reused while only the
        // transform around it changes.
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            context.SetFillRule(FillRule.NonZero);
            for (var column = 0; column < modules.Count; column++)
            {
                if (!modules[column])
                    continue;

                var first = column;
                // Consecutive dark modules merge into one rectangle, so a wide bar is a single
                // figure with no seams.
                while (column + 1 < modules.Count && modules[column + 1])
                    column++;

                Rectangle(context, left + first * drawing.ModuleDots, drawing.Box.Y,
                    (column - first + 1) * drawing.ModuleDots, height);
            }
        }

        return path;
    }

    private static void DrawQr(DrawingContext context, TalroVia.Application.Printing.LabelDrawing drawing)
    {
        if (drawing.Qr is not { } qr || drawing.ModuleDots < 1)
            return;

        context.DrawGeometry(Brushes.Black, null, Shapes.GetValue(drawing, QrOf));
    }

    /// <summary>The code's modules as one path, plus its quiet zone — see <see cref="BarsOf"/>.</summary>
    private static Geometry QrOf(TalroVia.Application.Printing.LabelDrawing drawing)
    {
        var qr = drawing.Qr!;
        var moduleDots = drawing.ModuleDots;
        // Half the code type's quiet zone is used on each side.
        var quietZone = LabelCanvas.QuietZoneModules(LabelCodeType.Qr) / 2;
        var spanDots = (qr.Size + 2 * quietZone) * moduleDots;
        var left = drawing.Alignment switch
        {
            ReceiptAlignment.Left => drawing.Box.X,
            ReceiptAlignment.Right => drawing.Box.X + drawing.Box.Width - spanDots,
            _ => drawing.Box.X + (drawing.Box.Width - spanDots) / 2,
        };
        // Only centred codes are centred vertically, and never above the box top. Left and right
        // codes hang from the box top.
        var top = drawing.Alignment == ReceiptAlignment.Centre
            ? drawing.Box.Y + Math.Max(0, (drawing.Box.Height - spanDots) / 2)
            : drawing.Box.Y;

        // Run-length along each row, so a QR's thousands of modules become a handful of rectangles.
        var path = new StreamGeometry();
        using (var context = path.Open())
        {
            context.SetFillRule(FillRule.NonZero);
            for (var row = 0; row < qr.Size; row++)
                for (var column = 0; column < qr.Size; column++)
                {
                    if (!qr[row, column])
                        continue;

                    var first = column;
                    while (column + 1 < qr.Size && qr[row, column + 1])
                        column++;

                    Rectangle(context, left + (first + quietZone) * moduleDots,
                        top + (row + quietZone) * moduleDots, (column - first + 1) * moduleDots, moduleDots);
                }
        }

        return path;
    }

    private static void Rectangle(StreamGeometryContext path, double x, double y, double width, double height)
    {
        path.BeginFigure(new Point(x, y), true);
        path.LineTo(new Point(x + width, y), true);
        path.LineTo(new Point(x + width, y + height), true);
        path.LineTo(new Point(x, y + height), true);
        path.EndFigure(true);
    }

    /// <summary>The dark pixels of a converted mark as black-or-transparent, for the screen to draw.</summary>
    static readonly ConditionalWeakTable<MonochromeBitmap, Bitmap> Logos = [];

    /// <summary>
    /// A converted mark, black where it is ink and clear elsewhere, as an Avalonia bitmap.
    /// </summary>
    private static Bitmap InkOnClear(MonochromeBitmap artwork)
    {
        // Premultiplied BGRA: with colour bytes left at zero, alpha alone gives black for ink and
        // transparent for the rest.
        var bitmap = new WriteableBitmap(new PixelSize(artwork.Width, artwork.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Premul);

        using var frame = bitmap.Lock();
        // One zeroed row is reused for every line. Only the alpha bytes are ever written, so the
        // colour bytes stay zero.
        var row = new byte[artwork.Width * 4];
        var scan = frame.Address;
        for (var y = 0; y < artwork.Height; y++)
        {
            for (var x = 0; x < artwork.Width; x++)
                row[x * 4 + 3] = artwork.IsInk(x, y) ? (byte)0xFF : (byte)0;

            Marshal.Copy(row, 0, scan, row.Length);
            // The copy writes only Width times 4 bytes, then steps by RowBytes, because the locked
            // rows may be padded wider.
            scan += frame.RowBytes;
        }

        return bitmap;
    }

    /// <summary>A line struck through the text's ink.</summary>
    private static void DrawStrike(DrawingContext context, TalroVia.Application.Printing.LabelDrawing drawing, FormattedText formatted,
        bool wraps, int inkWidth, int resolution, int dotsPerInch)
    {
        var width = Math.Min(inkWidth, (int)Math.Ceiling(formatted.Width));
        // A single line starts at zero. Wrapped text is placed within the ink width by its
        // alignment.
        var left = !wraps ? 0 : drawing.Alignment switch
        {
            ReceiptAlignment.Centre => (inkWidth - width) / 2,
            ReceiptAlignment.Right => inkWidth - width,
            _ => 0,
        };
        var baseline = (int)Math.Round(formatted.Baseline);
        // The em size is passed in hundredths of a dot, rounded to an integer.
        var emSize = (int)Math.Round(LabelTextShaping.EmSizeDots(drawing.PointSizeHundredths, dotsPerInch) * 100);
        var top = LabelTextInk.StrikeTopDots(baseline, emSize);

        context.DrawRectangle(Brushes.Black, null,
            new Rect(left, top, width, LabelTextInk.StrikeThicknessDots(resolution)));
    }
}
