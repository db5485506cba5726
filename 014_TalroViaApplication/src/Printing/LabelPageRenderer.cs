/*
 * Turns a label layout and the rendered label bitmaps into one monochrome bitmap per sheet. Render
 * takes the sheet count from LabelSheetPlanner.Pages, or makes a single sheet when there are no
 * labels but outlines are asked for. It walks the layout's cells on every sheet, and one running
 * index hands out labels across all sheets. Turned cells get a label rotated by 90 degrees.
 * Outlines and cut marks are drawn on top of the labels.
 */
using System.Collections.ObjectModel;

using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Tiles the labels onto their sheets with the position correction applied, and — only on plain
/// stock when asked — draws the marks the scissors follow.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public static class LabelPageRenderer
{
    /// <summary>
    /// Cut-mark ticks run from 1200 to 4000 micrometres outside the outermost label edge: a 2800
    /// micrometre tick that stops short of the labels.
    /// </summary>
    private const int TickNearMicrometres = 1200;
    private const int TickFarMicrometres = 4000;
    /// <summary>One bitmap per sheet of <paramref name="labels"/>; empty when the layout fits no label.</summary>
    public static IReadOnlyList<MonochromeBitmap> Render(
        LabelPageLayout layout,
        IReadOnlyList<MonochromeBitmap> labels,
        LabelPageOptions options)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(labels);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.DotsPerInch, 1);
        // An unfitting layout yields no sheets before the sheet count is ever planned.
        if (!layout.Fits)
        {
            return Array.Empty<MonochromeBitmap>();
        }

        // Outlines without labels are an alignment test: one sheet out.
        var sheets = labels.Count == 0
            ? (options.Outlines ? 1 : 0)
            : LabelSheetPlanner.Pages(layout, labels.Count).Sheets;
        var dotsPerInch = options.DotsPerInch;
        var pageWidth = LabelCanvas.Dots(layout.PageWidthMicrometres, dotsPerInch);
        var pageHeight = LabelCanvas.Dots(layout.PageHeightMicrometres, dotsPerInch);
        var result = new List<MonochromeBitmap>(sheets);
        // The index into labels lives outside the sheet loop, so labels continue in cell order
        // from one sheet to the next. Once it reaches labels.Count, the remaining cells stay blank
        // but are still outlined.
        var drawn = 0;
        for (var sheet = 0; sheet < sheets; sheet++)
        {
            var canvas = new MonochromeCanvas(pageWidth, pageHeight);
            foreach (var cell in layout.Cells)
            {
                // The nudge is added in micrometres before conversion, so every cell and its
                // outline shifts by the same amount.
                var left = LabelCanvas.Dots(cell.XMicrometres + options.NudgeXMicrometres, dotsPerInch);
                var top = LabelCanvas.Dots(cell.YMicrometres + options.NudgeYMicrometres, dotsPerInch);
                // Cells already used are skipped on the first sheet only.
                if ((!cell.Used || sheet > 0) && drawn < labels.Count)
                {
                    canvas.Blit(Oriented(labels[drawn], cell.Turned), left, top);
                    drawn++;
                }

                if (options.Outlines)
                {
                    // The right and bottom edges are converted from micrometre positions rather
                    // than from a converted width, using the same conversion as left and top.
                    Outline(
                        canvas,
                        left,
                        top,
                        LabelCanvas.Dots(cell.XMicrometres + options.NudgeXMicrometres + cell.WidthMicrometres, dotsPerInch),
                        LabelCanvas.Dots(cell.YMicrometres + options.NudgeYMicrometres + cell.HeightMicrometres, dotsPerInch));
                }
            }

            // Cut marks are asked for but ignored on pre-cut stock.
            if (options.CutMarks && layout.Kind == LabelPageKind.Plain)
            {
                DrawCutMarks(canvas, layout, options);
            }

            result.Add(canvas.ToBitmap());
        }

        return new ReadOnlyCollection<MonochromeBitmap>(result);
    }

    /// <summary>
    /// An upright label is returned as it is. A turned one is copied onto a canvas of its own size
    /// and rotated there.
    /// </summary>
    private static MonochromeBitmap Oriented(MonochromeBitmap label, bool turned)
    {
        if (!turned)
        {
            return label;
        }

        var canvas = new MonochromeCanvas(label.Width, label.Height);
        canvas.Blit(label, 0, 0);
        return canvas.Rotated(90).ToBitmap();
    }

    /// <summary>
    /// Lines are one dot thick and lie inside the edges, at bottomEdge - 1 and rightEdge - 1. The
    /// clamp keeps a cell under one dot wide from giving a zero-length line.
    /// </summary>
    private static void Outline(MonochromeCanvas canvas, int left, int top, int rightEdge, int bottomEdge)
    {
        var width = Math.Max(
            1,
            rightEdge - left);
        var height = Math.Max(
            1,
            bottomEdge - top);
        canvas.Fill(new DotRectangle(left, top, width, 1));
        canvas.Fill(new DotRectangle(left, bottomEdge - 1, width, 1));
        canvas.Fill(new DotRectangle(left, top, 1, height));
        canvas.Fill(new DotRectangle(rightEdge - 1, top, 1, height));
    }

    /// <summary>
    /// The sorted sets drop repeated edges. With a gap of 0, one column's right edge equals the
    /// next column's left edge and yields one tick; with a gap, both edges get ticks. The four
    /// extents span all cells.
    /// </summary>
    private static void DrawCutMarks(MonochromeCanvas canvas, LabelPageLayout layout, LabelPageOptions options)
    {
        var dotsPerInch = options.DotsPerInch;
        var columns = new SortedSet<int>();
        var rows = new SortedSet<int>();
        var leftEdge = int.MaxValue;
        var rightEdge = int.MinValue;
        var topEdge = int.MaxValue;
        var bottomEdge = int.MinValue;
        foreach (var cell in layout.Cells)
        {
            var x = cell.XMicrometres + options.NudgeXMicrometres;
            var y = cell.YMicrometres + options.NudgeYMicrometres;
            columns.Add(x);
            columns.Add(x + cell.WidthMicrometres);
            rows.Add(y);
            rows.Add(y + cell.HeightMicrometres);
            leftEdge = Math.Min(leftEdge, x);
            rightEdge = Math.Max(rightEdge, x + cell.WidthMicrometres);
            topEdge = Math.Min(topEdge, y);
            bottomEdge = Math.Max(bottomEdge, y + cell.HeightMicrometres);
        }

        // Each distinct x gets a tick above and below the block. With topEdge at 10000
        // micrometres, the upper tick spans 6000 to 8800.
        foreach (var column in columns)
        {
            var dot = LabelCanvas.Dots(column, dotsPerInch);
            VerticalTick(canvas, dot, LabelCanvas.Dots(topEdge - TickFarMicrometres, dotsPerInch), LabelCanvas.Dots(topEdge - TickNearMicrometres, dotsPerInch));
            VerticalTick(canvas, dot, LabelCanvas.Dots(bottomEdge + TickNearMicrometres, dotsPerInch), LabelCanvas.Dots(bottomEdge + TickFarMicrometres, dotsPerInch));
        }

        // Each distinct y gets a tick left and right of the block, mirroring the column ticks.
        foreach (var row in rows)
        {
            var dot = LabelCanvas.Dots(row, dotsPerInch);
            HorizontalTick(canvas, dot, LabelCanvas.Dots(leftEdge - TickFarMicrometres, dotsPerInch), LabelCanvas.Dots(leftEdge - TickNearMicrometres, dotsPerInch));
            HorizontalTick(canvas, dot, LabelCanvas.Dots(rightEdge + TickNearMicrometres, dotsPerInch), LabelCanvas.Dots(rightEdge + TickFarMicrometres, dotsPerInch));
        }
    }

    /// <summary>
    /// A tick is one dot wide, and its length is clamped to at least one dot.
    /// </summary>
    private static void VerticalTick(MonochromeCanvas canvas, int column, int from, int to)
    {
        canvas.Fill(new DotRectangle(column, from, 1, Math.Max(1, to - from)));
    }

    private static void HorizontalTick(MonochromeCanvas canvas, int row, int from, int to)
    {
        canvas.Fill(new DotRectangle(from, row, Math.Max(1, to - from), 1));
    }
}
