using System.Globalization;
using System.Text;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Application.Printing;
using TalroVia.Domain.Catalog;

namespace TalroVia.Adapters.Hardware.Pdf;

/// <summary>
/// Renders the shared receipt layout as a one-page PDF. Glyphs are laid on the
/// monospaced advance of the standard Courier faces and barcodes as filled rectangles.
/// </summary>
public static class PdfReceiptRenderer
{
    private const double PointsPerMillimetre = 2.834645669;
    private const double Margin = 8d;
    private const double DotsPerMillimetre = 203d / 25.4;

    // Courier advances 600/1000 of its size, so the size is chosen for a line
    // of the profile's characters to fill the usable width; the leading is a
    // quarter more than the advance.
    private const double CourierAdvanceRatio = 600d / 1000d;
    /// <summary>
    /// This gives a leading of 1.25 times the size, so a 7.32 pt size has about 9.15 pt of leading.
    /// </summary>
    private const double LeadingRatio = 250d / 200d;

    /// <summary>
    /// Lays out and hand-encodes one page for the profile, returning the bytes
    /// and how many glyphs in it had no representation.
    /// </summary>
    public static RenderedDocument Render(ReceiptDocument document, PrinterProfile profile)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(profile);

        var lines = ReceiptLayout.Compose(document, profile);
        double pageWidth = MillimetresWide(profile.Width) * PointsPerMillimetre;
        double usable = pageWidth - 2 * Margin;

        // This is the font size whose Courier advance fills the usable width. At 80 mm the page is
        // about 226.8 pt and usable width is about 210.8 pt; with 48 characters per line that
        // gives 210.8 / (0.6 × 48) ≈ 7.32 pt.
        double advance = usable / (CourierAdvanceRatio * profile.CharactersPerLine);
        double leading = advance * LeadingRatio;
        int unrepresentable = 0;
        var content = new StringBuilder();
        // 48 dots at 203 dpi is about 6.0 mm, or about 17.0 pt.
        const double barcodeHeight = 48 / DotsPerMillimetre * PointsPerMillimetre; // 48 printer dots

        // This must give the same height the drawing loop computes for an image, so that the page
        // height matches what is drawn.
        double ImageHeight(MonochromeBitmap bitmap)
            => usable * bitmap.Width / ReceiptRaster.DotsAcross(profile.Width) * bitmap.Height / bitmap.Width;

        // Lay the page out first so it can be sized to its content: a PDF page
        // has no paper to load, and a store receipt is only a couple of dozen
        // lines, so a fixed A-series page leaves most of the sheet blank. The
        // page costs nothing and the receipt keeps the chosen width.
        var laid = new List<(string Text, ReceiptEmphasis Emphasis, bool[]? Modules, MonochromeBitmap? Image, int Scale)>();
        var images = new List<MonochromeBitmap>();
        foreach (var line in lines)
        {
            if (line.Image is { } image)
            {
                images.Add(image);
                laid.Add((string.Empty, default, null, image, 1));
                continue;
            }

            // Draw a symbology only when the value actually encodes in it: the
            // rectangles are drawn unconditionally, so a value that encodes in
            // neither leaves the line as text alone.
            bool[]? modules = line.BarcodeValue is not { Length: > 0 } value
                ? null
                : line.BarcodeSymbology == BarcodeSymbology.Ean13
                    ? BarcodeGenerator.IsValidEan13(value) ? BarcodeModules.Ean13(value) : null
                    : BarcodeModules.CanEncodeCode128(value) ? BarcodeModules.Code128(value) : null;
            laid.Add((line.Text, line.Emphasis, modules, null, line.Scale));
        }

        // This must add up the same per-line step the drawing loop subtracts. If the two disagree,
        // the content runs off the bottom of the page or leaves a gap there.
        double contentHeight = 2 * Margin
            + laid.Sum(item => item.Image is { } bitmap
                ? leading + ImageHeight(bitmap)
                : item.Modules is not null ? leading + barcodeHeight : leading * Math.Clamp(item.Scale, 1, 3));

        // PDF's origin is the bottom-left corner, so the cursor starts at the top, one margin and
        // one advance down, and moves downward.
        double cursorY = contentHeight - Margin - advance;
        foreach (var (text, emphasis, modules, image, scale) in laid)
        {
            if (image is not null)
            {
                double width = usable * image.Width / ReceiptRaster.DotsAcross(profile.Width);
                double height = width * image.Height / image.Width;
                double x = Margin + (usable - width) / 2;
                content.Append("q\n");
                // The matrix scales the unit image square to width by height. Adding leading lines
                // the image's top up with where a text line's top would sit.
                content.Append(CultureInfo.InvariantCulture, $"{Number(width)} 0 0 {Number(height)} {Number(x)} {Number(cursorY - height + leading)} cm\n");
                // The name comes from the image's position in images, which must match the /ImN
                // order in the resources. IndexOf resolves to the first matching entry.
                content.Append(CultureInfo.InvariantCulture, $"/Im{images.IndexOf(image) + 1} Do\n");
                content.Append("Q\n");
                cursorY -= height;
                cursorY -= leading;
                continue;
            }

            if (modules is not null)
            {
                // Bars are stretched so the whole symbol spans the usable width, whatever the
                // module count.
                double moduleWidth = usable / modules.Length;
                content.Append("0 g\n");
                for (int index = 0; index < modules.Length; index++)
                {
                    if (modules[index])
                    {
                        content.Append(CultureInfo.InvariantCulture, $"{Number(Margin + index * moduleWidth)} {Number(cursorY - barcodeHeight + leading)} {Number(moduleWidth)} {Number(barcodeHeight)} re f\n");
                    }
                }
                // A barcode line still sets its text below the bars, at the cursor lowered by the
                // bar height.
                cursorY -= barcodeHeight;
            }

            bool bold = emphasis is ReceiptEmphasis.Bold or ReceiptEmphasis.BoldDoubleHeight;
            double size = emphasis is ReceiptEmphasis.DoubleHeight or ReceiptEmphasis.BoldDoubleHeight
                ? advance * 1.35
                : advance;
            if (scale > 1)
            {
                // A scale above 1 overrides the Double emphasis size, and the scale is capped at
                // 3.
                size = advance * Math.Min(scale, 3);
            }

            // A doubled line is one printed line of doubled glyphs, so take the
            // extra rows away again rather than scaling the line gap as well.
            int factor = scale > 1 ? Math.Min(scale, 3) : 1;
            cursorY -= (factor - 1) * advance;

            content.Append("BT\n");
            content.Append(CultureInfo.InvariantCulture, $"/{(bold ? "F2" : "F1")} {Number(size)} Tf\n");
            content.Append(CultureInfo.InvariantCulture, $"{Number(Margin)} {Number(cursorY)} Td\n");
            content.Append('(').Append(Escape(text, ref unrepresentable)).Append(") Tj\n");
            content.Append("ET\n");
            // For a scaled line this takes off the line gap plus the extra leading-over-advance of
            // each added row. A factor of 1 moves down exactly one leading.
            cursorY -= leading + (factor - 1) * (leading - advance);
        }

        return new RenderedDocument(
            Assemble(content.ToString(), pageWidth, contentHeight, images),
            unrepresentable);
    }

    /// <summary>
    /// An unrecognised width falls back to the 80 mm paper.
    /// </summary>
    private static double MillimetresWide(PaperWidth width) => width switch
    {
        PaperWidth.Mm58 => 58,
        PaperWidth.Mm80 => 80,
        PaperWidth.A4 => 210,
        _ => 80
    };

    private static string Number(double value) => PdfDocumentWriter.Number(value);

    // Substitutes the letters the receipt font cannot show and counts the
    // glyphs still left without a representation.
    private static string Escape(string text, ref int unrepresentable)
        => PdfDocumentWriter.EscapeAscii(ReceiptCharacters.ToAscii(text), ref unrepresentable);

    // A content stream and the fonts it names, each as its own body object.
    private static byte[] Assemble(string content, double pageWidth, double pageHeight, List<MonochromeBitmap> images)
    {
        // ASCII is enough here because every text run passes through Escape before it is appended.
        var body = Encoding.ASCII.GetBytes(content);
        string imageResources = images.Count == 0
            ? string.Empty
            : " /XObject << " + string.Join(" ", images.Select((_, index) => string.Create(CultureInfo.InvariantCulture, $"/Im{index + 1} {7 + index} 0 R"))) + " >>";
        return PdfDocumentWriter.Assemble(
            new[]
            {
                ("<< /Type /Catalog /Pages 2 0 R >>", null),
                ("<< /Type /Pages /Kids [3 0 R] /Count 1 >>", null),
                (string.Create(CultureInfo.InvariantCulture, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Number(pageWidth)} {Number(pageHeight)}] /Resources << /Font << /F1 5 0 R /F2 6 0 R >>{imageResources} >> /Contents 4 0 R >>"), null),
                (string.Create(CultureInfo.InvariantCulture, $"<< /Length {body.Length} >>"), body),
                ("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>", null),
                ("<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>", null)
            }.Concat(images.Select(image => PdfDocumentWriter.OneBitImage(image, false))).ToList(),
            body.Length + 1024,
            "1.4");
    }
}
