using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Composition;

/// <summary>Draws a laid-out receipt with Avalonia drawing primitives, one line at a time — the same lines ESC/POS
/// walks, so the WhatsApp picture cannot disagree with the paper.</summary>
[EditionFeature(Feature.LanPrinting)]
internal static class ReceiptImageRenderer
{
    private const double CellWidth = 14;

    private const double LineHeight = 30;

    private const double Margin = 18;

    /// <summary>The printer dots one character column spans; a logo's dots are scaled by the cell width over this, so
    /// it keeps its size against the text.</summary>
    private const double DotsPerColumn = 12;

    private const double FrameStroke = 3.5;

    private const int JpegQuality = 90;

    private static readonly FontFamily Family = ReceiptTypefaces.Of(ReceiptTextFont.JetBrainsMono)!;

    /// <summary>Every line, top to bottom, at <paramref name="columns"/> characters a row.</summary>
    public static byte[] RenderJpeg(IReadOnlyList<LaidOutLine> lines, int columns)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(columns, 0);

        // '0' is measured at 20 points, so this is the point size at which one glyph is exactly a cell wide.
        var unit = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(Family), 20, Brushes.Black).Width;
        // 10×28 is 20×CellWidth, so this is 20 × 14 / unit. For example, a '0' 12 wide at 20
        // points gives about 23.3 points. If the measured width is zero, 22 is used.
        var pointSize = unit > 0 ? 10 * 28 / unit : 22;
        var paper = columns * CellWidth;
        // Pixels per printer dot: 14/12 ≈ 1.167. For example, a 384-dot-wide logo draws 448 pixels
        // wide.
        var scale = CellWidth / DotsPerColumn;

        var pictures = new Dictionary<int, WriteableBitmap>();
        // One margin at the top and one at the bottom. Lines add their heights below.
        var height = 2 * Margin;
        try
        {
            // A logo is measured before the surface exists, so its pixels go through the dot scale not the point size.
            foreach (var (index, line) in lines.Index())
            {
                if (line.Image is { } picture)
                {
                    // Bitmaps exist from here on, so the finally block disposes them even if
                    // measuring or encoding throws.
                    pictures[index] = MonochromeBitmapImage.Draw(picture);
                    height += picture.Height * scale;
                }
                else
                {
                    height += LineHeight * RowMultiple(line);
                }
            }

            var size = new PixelSize((int)Math.Ceiling(paper + 2 * Margin), (int)Math.Ceiling(height));
            using var bitmap = new RenderTargetBitmap(size, new Vector(96, 96));
            using (var context = bitmap.CreateDrawingContext())
            {
                context.FillRectangle(Brushes.White, new Rect(0, 0, size.Width, size.Height));

                var y = Margin;
                for (var index = 0; index < lines.Count; index++)
                {
                    var line = lines[index];
                    if (pictures.TryGetValue(index, out var picture))
                    {
                        var width = picture.PixelSize.Width * scale;
                        var pictureHeight = picture.PixelSize.Height * scale;
                        context.DrawImage(picture, new Rect(Margin + Across(line.Alignment, paper, width), y, width, pictureHeight));
                        y += pictureHeight;
                        continue;
                    }

                    // A barcode line with no text prints its value as text, because this picture
                    // draws no bars.
                    var text = line.Text.Length == 0 && line.BarcodeValue is { Length: > 0 } barcode ? barcode : line.Text;
                    var bold = IsBold(line.Emphasis);
                    var double_ = IsDouble(line.Emphasis);
                    // Scale is capped at 3, the same cap RowMultiple uses for the height, so
                    // drawing and measurement agree.
                    var multiple = line.Scale > 1 ? Math.Min(line.Scale, 3) : 1;
                    var rowHeight = LineHeight * RowMultiple(line);

                    if (text.Length > 0)
                    {
                        var boxes = BoxDrawing.ContainsBox(text);
                        var formatted = new FormattedText(
                            boxes ? BoxDrawing.Blanked(text) : text,
                            System.Globalization.CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            new Typeface(Family, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal),
                            pointSize,
                            Brushes.Black);

                        // The scale is applied about the left edge the line starts at, so a centred or right-aligned repeat does not
                        // wander sideways as it grows.
                        var indent = Margin + Across(line.Alignment, paper, formatted.WidthIncludingTrailingWhitespace * multiple);
                        // Translating by indent×(1−m) cancels the scale's shift of the left edge:
                        // indent×m + indent×(1−m) = indent. Double emphasis only stretches
                        // vertically, so it needs no correction.
                        using (context.PushTransform(Matrix.CreateScale(multiple, multiple > 1 ? multiple : double_ ? 2 : 1) * Matrix.CreateTranslation(multiple > 1 ? indent * (1 - multiple) : 0, y)))
                        {
                            // Centred within one unscaled row. The vertical scale then stretches
                            // the row to the full rowHeight.
                            context.DrawText(formatted, new Point(indent, (LineHeight - formatted.Height) / 2));
                        }

                        // A drawn frame, not the font's: it joins across the rows above and below it, which is what makes the header
                        // a box at all rather than a run of characters that happen to meet.
                        if (boxes)
                        {
                            ReceiptBoxPainter.Draw(context, text, indent, y, CellWidth, rowHeight, FrameStroke, Brushes.Black);
                        }
                    }

                    y += rowHeight;
                }
            }

            using var stream = new MemoryStream();
            bitmap.Save(stream, new JpegBitmapEncoderOptions { Quality = JpegQuality });
            return stream.ToArray();
        }
        finally
        {
            foreach (var picture in pictures.Values)
            {
                picture.Dispose();
            }
        }
    }

    /// <summary>How many rows a line occupies.</summary>
    private static int RowMultiple(LaidOutLine line) => line.Scale > 1 ? Math.Min(line.Scale, 3) : IsDouble(line.Emphasis) ? 2 : 1;

    private static bool IsDouble(ReceiptEmphasis emphasis) => emphasis is ReceiptEmphasis.DoubleHeight or ReceiptEmphasis.BoldDoubleHeight;

    private static bool IsBold(ReceiptEmphasis emphasis) => emphasis is ReceiptEmphasis.Bold or ReceiptEmphasis.BoldDoubleHeight;

    /// <summary>
    /// Clamped at 0, so a line wider than the paper starts at the margin and overflows to the
    /// right.
    /// </summary>
    private static double Across(ReceiptAlignment alignment, double paper, double width) => alignment switch
    {
        ReceiptAlignment.Centre => Math.Max(0, (paper - width) / 2),
        ReceiptAlignment.Right => Math.Max(0, paper - width),
        _ => 0,
    };
}
