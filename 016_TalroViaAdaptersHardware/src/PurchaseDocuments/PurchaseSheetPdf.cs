/*
 * Turns a purchase sheet into the bytes of a multi-page PDF, or into a list of the texts it cannot
 * draw. Render first runs Unsupported, which walks every author-supplied string from Texts and
 * tests each character with CannotDraw. Only when nothing is flagged does it paginate through
 * PurchaseSheetLayout and then build the catalog, page tree and font objects. It then emits one
 * page object and one deflated content stream per page and hands them to
 * PdfDocumentWriter.Assemble. Content translates each layout mark into PDF drawing operators,
 * flipping the top-down layout coordinates to PDF's bottom-up ones.
 */
using System.Globalization;
using System.Text;

using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Adapters.Hardware.Pdf;
using TalroVia.Application.PurchaseDocuments;

namespace TalroVia.Adapters.Hardware.PurchaseDocuments;

/// <summary>
/// Renders a <see cref="PurchaseSheet"/> to a paginated A4 PDF with only the PDF engine
/// the application already uses: standard Helvetica through WinAnsi codes, vector rules
/// and Flate compression. No font, image or third-party package.
/// </summary>
public static class PurchaseSheetPdf
{
    public static PurchasePdfResult Render(PurchaseSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var unsupported = Unsupported(sheet);

        // Any undrawable character rejects the whole sheet: the result carries no bytes and zero
        // pages, only the file stem and the offending texts.
        if (unsupported.Count > 0)
        {
            return new PurchasePdfResult([], 0, sheet.FileStem, unsupported);
        }

        IReadOnlyList<SheetPage> pages = PurchaseSheetLayout.Paginate(sheet);

        // The hard-coded references fix these four entries as objects 1 to 4: catalog, page tree,
        // regular font (F1) and bold font (F2). Page objects therefore start at 5, with each page
        // using two numbers, so page index i is object 5 + 2i. For example, pages 0 and 1 become
        // objects 5 and 7.
        List<(string Text, byte[]? Stream)> objects =
        [
            ("<< /Type /Catalog /Pages 2 0 R >>", null),
            (string.Create(CultureInfo.InvariantCulture,
                $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, index) =>
                    string.Create(CultureInfo.InvariantCulture, $"{5 + (index * 2)} 0 R")))}] /Count {pages.Count} >>"), null),
            ("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>", null),
            ("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>", null)
        ];

        for (var index = 0; index < pages.Count; index++)
        {
            // Latin1 writes each char of the escaped content as one byte, which the stream then
            // holds compressed under FlateDecode.
            byte[] data = PdfDocumentWriter.Deflate(Encoding.Latin1.GetBytes(Content(pages[index])));

            // The MediaBox is A4 in points. Contents points at the next object, 6 + 2i, which is
            // added right after this one.
            objects.Add((string.Create(CultureInfo.InvariantCulture,
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(595.28)} {N(841.89)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {5 + (index * 2) + 1} 0 R >>"),
                null));
            // Length is the compressed size, since that is what the stream holds.
            objects.Add((string.Create(CultureInfo.InvariantCulture,
                $"<< /Filter /FlateDecode /Length {data.Length} >>"),
                data));
        }

        return new PurchasePdfResult(PdfDocumentWriter.Assemble(objects), pages.Count, sheet.FileStem, []);
    }

    /// <summary>
    /// Every place an author typed text through <see cref="PurchaseSheet"/>, listed once
    /// so nothing is skipped: a remark drawn in no font at all is lost without an error.
    /// </summary>
    public static IReadOnlyList<PurchasePdfUnsupported> Unsupported(PurchaseSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var found = new List<PurchasePdfUnsupported>();

        foreach (string text in Texts(sheet))
        {
            // Each offending character is reported once per text, in order of first appearance.
            // For example, "a€€b" with € undrawable yields "€".
            string cannotDraw = string.Concat(text.Where(CannotDraw).Distinct());

            if (cannotDraw.Length > 0)
            {
                found.Add(new PurchasePdfUnsupported(text, cannotDraw));
            }
        }

        return found;
    }

    private static IEnumerable<string> Texts(PurchaseSheet sheet)
    {
        yield return sheet.Title;
        yield return sheet.Number;
        yield return sheet.Status;
        yield return sheet.ShopName;

        foreach (string line in sheet.ShopDetails)
        {
            yield return line;
        }

        // Facts come before figures, and each field gives its label and then its value.
        foreach (PurchaseSheetField field in sheet.Facts.Concat(sheet.Figures))
        {
            yield return field.Label;
            yield return field.Value;
        }

        yield return sheet.PartyHeading;
        yield return sheet.PartyName;

        foreach (string line in sheet.PartyDetails.Concat(sheet.Sentences))
        {
            yield return line;
        }

        yield return sheet.TableHeading;

        // A sheet with no table contributes no column headers or cells, though its table heading
        // is still checked.
        if (sheet.Table is PurchaseSheetTable table)
        {
            foreach (PurchaseSheetColumn column in table.Columns)
            {
                yield return column.Header;
            }

            foreach (IReadOnlyList<string> cells in table.Rows)
            {
                foreach (string cell in cells)
                {
                    yield return cell;
                }
            }
        }

        foreach (PurchaseSheetTotal total in sheet.Totals)
        {
            yield return total.Label;
            yield return total.Value;
        }

        foreach (PurchaseSheetBlock block in sheet.Blocks)
        {
            yield return block.Heading;
            yield return block.Text;
        }

        foreach (string caption in sheet.Signatures)
        {
            yield return caption;
        }

        yield return sheet.MadeLine;
        yield return sheet.Reference;
        yield return sheet.PageCaption;
    }

    /// <summary>
    /// Characters that have no WinAnsi code in standard Helvetica. Line breaks, tabs and
    /// directional marks never count.
    /// </summary>
    private static bool CannotDraw(char character) => character switch
    {
        '\n' or '\r' or '\t' => false,
        _ when PdfDocumentWriter.IsDirectionalMark(character) => false,
        _ => HelveticaMetrics.WinAnsi(character) is null
    };

    private static string Content(SheetPage page)
    {
        var builder = new StringBuilder();

        // PDF coordinates start at the bottom of the page, the layout's at the top.
        const double height = 841.89;

        foreach (SheetMark mark in page.Marks)
        {
            switch (mark)
            {
                // A filled rectangle in the mark's grey. The PDF origin is its lower-left corner,
                // so the layout's top edge is pushed down by the height. For example, Y 100 and
                // Height 20 give 841.89 − 120 = 721.89.
                case SheetBox box:
                    builder.Append(CultureInfo.InvariantCulture,
                        $"{N(box.Grey)} g {N(box.X)} {N(height - box.Y - box.Height)} {N(box.Width)} {N(box.Height)} re f\n");
                    break;

                case SheetWatermark watermark:
                    // Turned 45° about the centre of the page.
                    const double angle = Math.PI / 4;
                    double cos = Math.Cos(angle);
                    double sin = Math.Sin(angle);
                    double width = PurchaseSheetLayout.Measure(watermark.Text, 120, true);
                    double cx = 595.28 / 2;
                    double cy = height / 2;

                    // The q/Q pair keeps the rotation and the lighter shade from leaking into
                    // marks drawn later. The cm matrix rotates by 45° and moves the origin to the
                    // centre of the page.
                    builder.Append(CultureInfo.InvariantCulture,
                        $"q {N(PurchaseSheetLayout.WatermarkShade)} g {N(cos)} {N(sin)} {N(-sin)} {N(cos)} {N(cx)} {N(cy)} cm\n");
                    // Shifting left by half the measured bold 120-point width centres the text on
                    // the rotated origin. The measurement uses the same size and weight as the
                    // font set here.
                    builder.Append(CultureInfo.InvariantCulture,
                        $"BT /F2 {N(120)} Tf {N(-width / 2)} {N(-42)} Td (");
                    int watermarkLength = 0;
                    builder.Append(PdfDocumentWriter.EscapeWinAnsi(watermark.Text, ref watermarkLength));
                    builder.Append(") Tj ET\nQ\n");
                    break;

                case SheetText text:
                    int textLength = 0;
                    // Text is placed by its baseline, flipped to PDF coordinates. Bold picks F2,
                    // otherwise F1.
                    builder.Append("BT\n").Append(CultureInfo.InvariantCulture,
                        $"{N(text.Grey)} g /{(text.Bold ? "F2" : "F1")} {N(text.Size)} Tf {N(text.X)} {N(height - text.Baseline)} Td\n");
                    builder.Append("(").Append(PdfDocumentWriter.EscapeWinAnsi(text.Text, ref textLength)).Append(") Tj\nET\n");
                    break;

                // Only boxes, watermarks and texts are drawn, and any other mark type stops
                // rendering with an exception.
                default:
                    throw new ArgumentException(FormattableString.Invariant(
                        $"'{mark.GetType().Name}' is a purchase-sheet mark this writer cannot draw."), nameof(page));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// All numbers in the PDF go through PdfDocumentWriter.Number, so that decimals are formatted
    /// the same way in every object.
    /// </summary>
    private static string N(double value) => PdfDocumentWriter.Number(value);
}
