using System.Globalization;
using System.Text;
using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Adapters.Hardware.Pdf;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.Labels;

/// <summary>
/// The document's drawn labels on A4 sheets, for an office printer: each image at its true size
/// (printer dots at the default pitch), left to right and top to bottom, a new page when one is full.
/// Like the label-printer path, only image elements print.
/// </summary>
[EditionFeature(Feature.Labels)]
public static class LabelSheetPdfRenderer
{
    private const double PageWidth = 595.28;
    private const double PageHeight = 841.89;
    private const double Margin = 28;
    private const double Gap = 6;

    public static RenderedDocument Render(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var images = document.Elements.OfType<ReceiptImage>().Select(image => image.Bitmap).ToList();

        // Each page: its content and the images it draws, as (image index, x, y, width, height).
        var pages = new List<List<(int Image, double X, double Y, double Width, double Height)>> { new() };
        double x = Margin, top = Margin, rowHeight = 0;
        for (var index = 0; index < images.Count; index++)
        {
            var width = Math.Min(images[index].Width * 72.0 / PrinterProfile.DefaultDotsPerInch, PageWidth - (2 * Margin));
            var height = images[index].Height * width / images[index].Width;
            if (x > Margin && x + width > PageWidth - Margin)
            {
                x = Margin;
                top += rowHeight + Gap;
                rowHeight = 0;
            }

            if (top > Margin && top + height > PageHeight - Margin)
            {
                pages.Add([]);
                x = Margin;
                top = Margin;
                rowHeight = 0;
            }

            pages[^1].Add((index, x, top, width, height));
            x += width + Gap;
            rowHeight = Math.Max(rowHeight, height);
        }

        // Objects: catalog, page tree, then each page and its content, then the images.
        var firstImage = 3 + (pages.Count * 2);
        var objects = new List<(string Dictionary, byte[]? Stream)>
        {
            ("<< /Type /Catalog /Pages 2 0 R >>", null),
            (FormattableString.Invariant($"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, index) => FormattableString.Invariant($"{3 + (index * 2)} 0 R")))}] /Count {pages.Count} >>"), null),
        };
        foreach (var page in pages)
        {
            var content = new StringBuilder();
            foreach (var placed in page)
            {
                content.Append(CultureInfo.InvariantCulture,
                    $"q {N(placed.Width)} 0 0 {N(placed.Height)} {N(placed.X)} {N(PageHeight - placed.Y - placed.Height)} cm /Im{placed.Image + 1} Do Q\n");
            }

            var body = Encoding.ASCII.GetBytes(content.ToString());
            var resources = string.Join(" ", page.Select(placed => FormattableString.Invariant($"/Im{placed.Image + 1} {firstImage + placed.Image} 0 R")));
            objects.Add((FormattableString.Invariant(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] /Resources << /XObject << {resources} >> >> /Contents {objects.Count + 2} 0 R >>"), null));
            objects.Add((FormattableString.Invariant($"<< /Length {body.Length} >>"), body));
        }

        objects.AddRange(images.Select(image => PdfDocumentWriter.OneBitImage(image, true)));
        return new RenderedDocument(PdfDocumentWriter.Assemble(objects), 0);
    }

    private static string N(double value) => PdfDocumentWriter.Number(value);
}
