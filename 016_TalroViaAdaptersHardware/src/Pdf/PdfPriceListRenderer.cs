/*
 * Checks and draws a price list. Unsupported looks at the shop name, title, note, date line,
 * footers, headings and line fields, and reports the characters in each that have no WinAnsi code,
 * tagging product lines with their product id. Render turns each page into an InvoicePage of text
 * marks and thin rules placed by PriceListGeometry, then draws all pages with PdfInvoiceRenderer.
 * Fit and WidthOf use the Helvetica metrics to cut text with "..." so it stays inside its space.
 */
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.PriceLists;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Pdf;

/// <summary>
/// Draws a laid-out price list as A4 PDF pages with the invoice writer, at the geometry the layout
/// was made for: the shop, title, date and note at the head of every page, the columns of lines and
/// category headings beneath, and the page footer. Text the standard faces cannot draw is named
/// before anything is rendered.
/// </summary>
[EditionFeature(Feature.PriceListPdf)]
public sealed class PdfPriceListRenderer : IPriceListRenderer
{
    /// <summary>
    /// Least space, in points, kept between a line's name and its price.
    /// </summary>
    private const double PriceGap = 8;

    /// <inheritdoc />
    public IReadOnlyList<PriceListUnsupported> Unsupported(PriceListDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var found = new List<PriceListUnsupported>();
        // Text that belongs to the whole document has no product, so its entries carry a null id.
        Check(null, document.ShopName, found);
        Check(null, document.Title, found);
        Check(null, document.Note, found);
        Check(null, document.DateLine, found);
        foreach (var page in document.Pages)
        {
            Check(null, page.Footer, found);
            foreach (var row in page.Columns.SelectMany(column => column))
            {
                switch (row)
                {
                    case PriceListLine line:
                        Check(line.ProductUid, line.Name, found);
                        Check(line.ProductUid, line.Price, found);
                        Check(line.ProductUid, line.Unit, found);
                        break;
                    case PriceListHeading heading:
                        Check(null, heading.Text, found);
                        break;
                }
            }
        }

        return found;
    }

    /// <inheritdoc />
    public byte[] Render(PriceListDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Fails when there are no pages or every column on every page is empty, so at least one
        // row is drawn.
        if (document.Pages.Count == 0 || document.Pages.All(page => page.Columns.All(column => column.Count == 0)))
        {
            throw new ArgumentException("A price list with no lines has nothing to draw.", nameof(document));
        }

        var width = (double)PriceListGeometry.PageWidth;
        var height = (double)PriceListGeometry.PageHeight;
        var margin = (double)PriceListGeometry.Margin;
        var rowHeight = (double)PriceListGeometry.RowHeight;
        var columnWidth = (double)PriceListGeometry.ColumnWidth;
        var lineSize = (double)PriceListGeometry.LineFontSize;
        var headingSize = (double)PriceListGeometry.HeadingFontSize;
        var bodyTop = margin + (double)PriceListGeometry.HeaderHeight;

        var pages = new List<InvoicePage>(document.Pages.Count);
        foreach (var page in document.Pages)
        {
            // The shop name at 12 points bold and the title at 10 sit on baselines 12 and 26
            // points below the top margin, each cut to the width between the margins.
            var marks = new List<InvoiceMark>
            {
                new InvoiceTextMark(margin, margin + 12, Fit(document.ShopName, width - (2 * margin), 12, InvoiceFont.Bold),
                    12, InvoiceFont.Bold, InvoiceColour.Ink),
                new InvoiceTextMark(margin, margin + 26, Fit(document.Title, width - (2 * margin), 10, InvoiceFont.Regular),
                    10, InvoiceFont.Regular, InvoiceColour.Ink),
            };
            // The date line and note share one muted line joined by a middle dot; an empty part is
            // left out, and when both are empty no line is added.
            var dated = string.Join("  ·  ", new[] { document.DateLine, document.Note }.Where(text => text.Length > 0));
            if (dated.Length > 0)
            {
                marks.Add(new InvoiceTextMark(margin, margin + 39, Fit(dated, width - (2 * margin), 8, InvoiceFont.Regular),
                    8, InvoiceFont.Regular, InvoiceColour.Muted));
            }

            marks.Add(new InvoiceBoxMark(margin, bodyTop - 6, width - (2 * margin), 0.5, InvoiceColour.Hairline));
            for (var index = 0; index < page.Columns.Count; index++)
            {
                // Columns sit side by side from the left margin: column 2 starts two column widths
                // and two gaps in.
                var left = margin + (index * (columnWidth + (double)PriceListGeometry.ColumnGap));
                var top = bodyTop;
                foreach (var row in page.Columns[index])
                {
                    // A row takes Units row heights, and its text sits just above the bottom of
                    // that band.
                    var bottom = top + (row.Units * rowHeight);
                    switch (row)
                    {
                        case PriceListHeading heading:
                            marks.Add(new InvoiceTextMark(left, bottom - 4, Fit(heading.Text, columnWidth, headingSize, InvoiceFont.Bold),
                                headingSize, InvoiceFont.Bold, InvoiceColour.Ink));
                            marks.Add(new InvoiceBoxMark(left, bottom - 1.5, columnWidth, 0.5, InvoiceColour.Hairline));
                            break;
                        case PriceListLine line:
                            var price = line.Unit.Length > 0 ? line.Price + " / " + line.Unit : line.Price;
                            // The price is measured in bold and set flush with the column's right
                            // edge, never cut; the name gets what is left less PriceGap, so a
                            // 250-point column with a 30-point price fits the name to 212 points.
                            var priceWidth = WidthOf(price, lineSize, InvoiceFont.Bold);
                            marks.Add(new InvoiceTextMark(left, bottom - 3, Fit(line.Name, columnWidth - priceWidth - PriceGap, lineSize, InvoiceFont.Regular),
                                lineSize, InvoiceFont.Regular, InvoiceColour.Ink));
                            marks.Add(new InvoiceTextMark(left + columnWidth - priceWidth, bottom - 3, price,
                                lineSize, InvoiceFont.Bold, InvoiceColour.Ink));
                            break;
                    }

                    top = bottom;
                }
            }

            if (page.Footer.Length > 0)
            {
                marks.Add(new InvoiceTextMark(margin, height - margin + 4, Fit(page.Footer, width - (2 * margin), 8, InvoiceFont.Regular),
                    8, InvoiceFont.Regular, InvoiceColour.Muted));
            }

            pages.Add(new InvoicePage(width, height, marks));
        }

        // Only the bytes are kept; the invoice writer's unrepresentable count is dropped here.
        return PdfInvoiceRenderer.Render(pages).Payload;
    }

    /// <summary>Names <paramref name="text"/> when it holds characters the WinAnsi faces cannot draw.</summary>
    private static void Check(Guid? productUid, string text, List<PriceListUnsupported> found)
    {
        // Each character appears once, in order of first appearance; directional marks are skipped
        // because EscapeWinAnsi drops them rather than drawing '?'. Empty text adds nothing.
        var missing = new string(text
            .Where(character => !PdfDocumentWriter.IsDirectionalMark(character) && HelveticaMetrics.WinAnsi(character) is null)
            .Distinct()
            .ToArray());
        if (missing.Length > 0)
        {
            found.Add(new PriceListUnsupported(productUid, text, missing));
        }
    }

    /// <summary>
    /// Metric widths are in thousandths of the font size: 5000 units at size 8 is 40 points.
    /// </summary>
    private static double WidthOf(string text, double size, InvoiceFont font) => HelveticaMetrics.Width(text, font) * size / 1000.0;

    /// <summary>The text, cut and marked with "..." when it is wider than the room at this size.</summary>
    private static string Fit(string text, double room, double size, InvoiceFont font)
    {
        if (WidthOf(text, size, font) <= room)
        {
            return text;
        }

        var length = text.Length;
        // Drops one character at a time until the prefix plus "..." fits; if even "..." alone is
        // too wide, the loop stops at length 0 and only "..." is returned.
        while (length > 0 && WidthOf(text[..length] + "...", size, font) > room)
        {
            length--;
        }

        return text[..length] + "...";
    }
}
