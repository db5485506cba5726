/*
 * Turns laid-out pages into PDF bytes by building the numbered object list that
 * PdfDocumentWriter.Assemble writes. Object 1 is the catalog, 2 the page tree, 3 and 4 the regular
 * and bold Helvetica faces, then a page dictionary and its content stream for each page, then one
 * RGB image for each distinct logo. Content turns one page's marks into drawing operators, turning
 * the layout's top-down y into PDF's bottom-up y. Every page's text adds to one unrepresentable
 * count, which is returned with the bytes.
 */
using System.Globalization;
using System.Text;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Pdf;

/// <summary>
/// Draws laid-out A4 pages (<see cref="InvoicePage"/>: text, filled boxes, barcode bars and logos)
/// into a PDF with the shared engine: Helvetica and Helvetica-Bold in WinAnsi, vector boxes, the
/// logo as a Flate-compressed RGB image. Text the faces cannot draw is counted, not dropped silently.
/// </summary>
public static class PdfInvoiceRenderer
{
    /// <summary>An invoice, laid out by <see cref="InvoiceLayout.Paginate"/> and drawn.</summary>
    public static RenderedDocument Render(InvoiceDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Render(InvoiceLayout.Paginate(document));
    }

    /// <summary>Pages already laid out (invoice, statement, store credit voucher), drawn one PDF page each.</summary>
    public static RenderedDocument Render(IReadOnlyList<InvoicePage> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Objects: catalog, page tree, the two faces, then a page and its content per page, then logos.
        var logos = pages.SelectMany(page => page.Marks.OfType<InvoiceLogoMark>()).Select(mark => mark.Logo).Distinct().ToList();
        // Four fixed objects and two per page come before the logos: with three pages, the pages
        // are objects 5, 7 and 9, their contents 6, 8 and 10, and the first logo is 11.
        var firstLogo = 5 + (pages.Count * 2);
        var objects = new List<(string Dictionary, byte[]? Stream)>
        {
            ("<< /Type /Catalog /Pages 2 0 R >>", null),
            (FormattableString.Invariant($"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, index) => FormattableString.Invariant($"{5 + (index * 2)} 0 R")))}] /Count {pages.Count} >>"), null),
            ("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>", null),
            ("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>", null),
        };

        var unrepresentable = 0;
        foreach (var page in pages)
        {
            var body = PdfDocumentWriter.Deflate(Encoding.ASCII.GetBytes(Content(page, logos, ref unrepresentable)));
            // Every page lists all logos as /Im1, /Im2 and so on, whether it draws them or not;
            // Content picks the same name from the logo's position in the list.
            var images = logos.Count == 0
                ? string.Empty
                : " /XObject << " + string.Join(" ", logos.Select((_, index) => FormattableString.Invariant($"/Im{index + 1} {firstLogo + index} 0 R"))) + " >>";
            // Before this add, objects.Count is the number of objects so far, so the page becomes
            // object Count + 1 and its content Count + 2: for the first page that is 5 and 6,
            // which matches the page tree's kids.
            objects.Add((FormattableString.Invariant(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(page.Width)} {N(page.Height)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >>{images} >> /Contents {objects.Count + 2} 0 R >>"), null));
            objects.Add((FormattableString.Invariant($"<< /Filter /FlateDecode /Length {body.Length} >>"), body));
        }

        foreach (var logo in logos)
        {
            // The image dictionary reads the inflated data as Width by Height pixels of three
            // 8-bit components.
            var data = PdfDocumentWriter.Deflate(logo.Rgb);
            objects.Add((FormattableString.Invariant(
                $"<< /Type /XObject /Subtype /Image /Width {logo.Width} /Height {logo.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {data.Length} >>"), data));
        }

        return new RenderedDocument(PdfDocumentWriter.Assemble(objects), unrepresentable);
    }

    private static string Content(InvoicePage page, List<InvoiceLogo> logos, ref int unrepresentable)
    {
        // The layout measures from the top of the page, PDF from the bottom.
        var builder = new StringBuilder();
        foreach (var mark in page.Marks)
        {
            switch (mark)
            {
                case InvoiceBoxMark box:
                    // re takes the lower-left corner, so y is the page height minus the top minus
                    // the box height: a 20-point box 100 points down an 842-point page starts at
                    // 722.
                    builder.Append(CultureInfo.InvariantCulture,
                        $"{Colour(box.Fill)} rg {N(box.X)} {N(page.Height - box.Y - box.Height)} {N(box.Width)} {N(box.Height)} re f\n");
                    break;
                case InvoiceTextMark text:
                    builder.Append(CultureInfo.InvariantCulture,
                        $"{Colour(text.Colour)} rg BT /{(text.Font == InvoiceFont.Bold ? "F2" : "F1")} {N(text.Size)} Tf {N(text.X)} {N(page.Height - text.Baseline)} Td (");
                    builder.Append(PdfDocumentWriter.EscapeWinAnsi(text.Text, ref unrepresentable)).Append(") Tj ET\n");
                    break;
                case InvoiceBarsMark bars:
                    // Each run of dark modules is one black rectangle.
                    builder.Append("0 0 0 rg\n");
                    // Modules 1, 1, 0, 1 at X 10 with a 2-point module give one rectangle 4 wide
                    // at 10 and one 2 wide at 16.
                    for (var start = 0; start < bars.Modules.Count;)
                    {
                        if (!bars.Modules[start])
                        {
                            start++;
                            continue;
                        }

                        var end = start;
                        while (end < bars.Modules.Count && bars.Modules[end])
                        {
                            end++;
                        }

                        builder.Append(CultureInfo.InvariantCulture,
                            $"{N(bars.X + (start * bars.Module))} {N(page.Height - bars.Y - bars.Height)} {N((end - start) * bars.Module)} {N(bars.Height)} re f\n");
                        start = end;
                    }

                    break;
                case InvoiceLogoMark logo:
                    // cm scales the unit-square image to the mark's size and moves it to its
                    // lower-left corner; q and Q keep that transform from reaching later marks.
                    builder.Append(CultureInfo.InvariantCulture,
                        $"q {N(logo.Width)} 0 0 {N(logo.Height)} {N(logo.X)} {N(page.Height - logo.Y - logo.Height)} cm /Im{logos.IndexOf(logo.Logo) + 1} Do Q\n");
                    break;
                default:
                    // A mark type with no case here stops the whole render with this error.
                    throw new ArgumentException(FormattableString.Invariant(
                        $"'{mark.GetType().Name}' is an invoice mark this writer cannot draw."), nameof(page));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Channels of 0 to 255 become fractions rounded by N: 255, 128, 0 gives "1 0.502 0".
    /// </summary>
    private static string Colour(InvoiceColour colour) =>
        FormattableString.Invariant($"{N(colour.Red / 255.0)} {N(colour.Green / 255.0)} {N(colour.Blue / 255.0)}");

    private static string N(double value) => PdfDocumentWriter.Number(value);
}
