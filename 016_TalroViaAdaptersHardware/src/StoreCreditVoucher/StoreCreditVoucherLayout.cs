using TalroVia.Application.Printing;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Core.Editions;

namespace TalroVia.Adapters.Hardware.StoreCreditVoucher;

/// <summary>
/// Positions a credit voucher on one fixed 380 by 760 pt page, reusing the invoice primitives unchanged.
/// </summary>
/// <remarks>
/// The amount and the QR are the two things the customer keeps and the two the till reads, so the amount
/// is the largest type on the page and the code sits at the centre above the closing notice. Nothing else
/// is drawn: the fields are one ruled list and the notice a wrapped paragraph, so the layout stays small
/// and every block carries its own position instead of inheriting one from a running flow. The logo, when
/// one is given, sits in the footer.
/// </remarks>
[EditionFeature(Feature.VoucherTickets)]
public static class StoreCreditVoucherLayout
{
    public const double PageWidth = 380;
    public const double PageHeight = 760;
    private const double Margin = 30;
    private const double BannerHeight = 150;
    private const double QrSide = 150;
    private const double LogoHeight = 28;
    private const double RowOverlap = 0.35;

    private static readonly InvoiceColour Brand = new(0x00, 0x85, 0x60);
    private static readonly InvoiceColour BrandDeep = new(0x00, 0x67, 0x4A);
    private static readonly InvoiceColour BrandTint = new(0xDB, 0xF1, 0xEB);
    private static readonly InvoiceColour BrandEdge = new(0xB6, 0xE0, 0xD3);
    private static readonly InvoiceColour OnBrand = InvoiceColour.Paper;

    /// <summary>
    /// Lays the sheet out at its designed size. Always one page; every block has a fixed position, so no measure of
    /// the content needs to be made to find its height.
    /// </summary>
    public static IReadOnlyList<InvoicePage> Paginate(StoreCreditVoucherSheet sheet, InvoiceLogo? logo = null)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        var marks = new List<InvoiceMark>();
        var width = PageWidth - (Margin * 2);

        // The banner carries the brand colour; the fields below sit in a light tint and the notice on paper.
        marks.Add(new InvoiceBoxMark(0, 0, PageWidth, BannerHeight, Brand));
        marks.Add(new InvoiceBoxMark(0, BannerHeight, PageWidth, 4, BrandDeep));

        var shopSize = Fit(sheet.ShopName, 16, 9, width, InvoiceFont.Bold);
        marks.Add(Centred(sheet.ShopName, 46, shopSize, InvoiceFont.Bold, OnBrand));

        var shopY = 62d;
        // Blank wrapped lines are dropped so the shop detail has no gaps inside the banner.
        foreach (var line in InvoiceLayout.Wrap(sheet.ShopDetail, 8.5, InvoiceFont.Regular, width).Where(line => line.Length > 0))
        {
            marks.Add(Centred(line, shopY, 8.5, InvoiceFont.Regular, BrandTint));
            shopY += 11;
        }

        var heading = sheet.Heading.ToUpperInvariant();
        var headingSize = Fit(heading, LogoHeight, 14, width, InvoiceFont.Bold);
        // The heading starts at LogoHeight (28 pt) and may shrink to 14 pt.
        marks.Add(new InvoiceBoxMark((PageWidth / 2) - 22, 98, 44, 1.5, BrandTint));
        marks.Add(Centred(heading, 134, headingSize, InvoiceFont.Bold, OnBrand));

        // The amount is the largest type on the page and stands clear of the banner on a paper field.
        var amountSize = Fit(sheet.Amount, 40, 18, width, InvoiceFont.Bold);
        marks.Add(Centred(sheet.Amount, 212, amountSize, InvoiceFont.Bold, BrandDeep));
        marks.Add(Centred(sheet.AmountCaption, 234, 11, InvoiceFont.Regular, InvoiceColour.Muted));

        // A dashed rule, then a tinted band holding one ruled row per fact.
        var divider = 256d;
        // Dashes are 6 pt long on an 11 pt pitch, which leaves 5 pt gaps between them.
        for (var x = Margin; x < PageWidth - Margin; x += 11)
        {
            marks.Add(new InvoiceBoxMark(x, divider, 6, 1.2, BrandEdge));
        }

        var boxTop = divider + 18;
        // Each fact takes 25 pt, plus 7 pt of padding above and below. With no facts, an empty 14
        // pt band is still drawn.
        var boxHeight = (sheet.Facts.Count * 25) + 14;
        marks.Add(new InvoiceBoxMark(Margin, boxTop, width, boxHeight, BrandTint));
        var factY = boxTop + 7 + 16;
        for (var row = 0; row < sheet.Facts.Count; row++)
        {
            var fact = sheet.Facts[row];
            marks.Add(new InvoiceTextMark(44, factY, fact.Label, 9.5, InvoiceFont.Regular, InvoiceColour.Muted));

            // The value is sized to the measured width of its own line: a fixed size clips the longest customer name,
            // and a clipped name is the one thing the cashier must not hand back.
            var valueSize = Fit(fact.Value, 11, 8, width - LogoHeight - InvoiceLayout.Measure(fact.Label, 9.5, InvoiceFont.Regular) - 12, InvoiceFont.Bold);
            var valueWidth = InvoiceLayout.Measure(fact.Value, valueSize, InvoiceFont.Bold);
            marks.Add(new InvoiceTextMark(PageWidth - 44 - valueWidth, factY, fact.Value, valueSize, InvoiceFont.Bold, InvoiceColour.Ink));
            // Rules separate rows only, so none is drawn under the last fact.
            if (row < sheet.Facts.Count - 1)
            {
                marks.Add(new InvoiceBoxMark(44, factY + 8, width - LogoHeight, 0.6, BrandEdge));
            }

            factY += 25;
        }

        var qrTop = boxTop + boxHeight + 16;
        // With an empty or unencodable payload, the frame and caption are both skipped and the
        // notice moves up to follow the fact band.
        if (sheet.QrPayload.Length > 0)
        {
            var code = Square(sheet.QrPayload);
            if (code is not null)
            {
                // A brand-coloured frame around a paper field; the code keeps its own quiet zone inside it.
                var frame = QrSide + 16;
                var left = (PageWidth - frame) / 2;
                marks.Add(new InvoiceBoxMark(left, qrTop, frame, frame, Brand));
                marks.Add(new InvoiceBoxMark(left + 1.5, qrTop + 1.5, frame - 3, frame - 3, InvoiceColour.Paper));

                // One cell per module, including the quiet zone. For 33 modules, 150 / 33 ≈ 4.55
                // pt.
                var cell = QrSide / code.Count;
                var originX = left + 8;
                var originY = qrTop + 8;
                for (var y = 0; y < code.Count; y++)
                {
                    // Rows with no ink, such as the quiet zone rows, add no mark at all.
                    if (code[y].Contains(true))
                    {
                        marks.Add(new InvoiceBarsMark(
                            originX,
                            originY + (y * cell),
                            cell,
                            cell + RowOverlap,
                            code[y]));
                    }
                }

                qrTop += frame + 14;
                marks.Add(Centred(sheet.QrCaption, qrTop, 9.5, InvoiceFont.Bold, BrandDeep));
                qrTop += 14;
            }
        }

        var noticeTop = qrTop + 10;
        foreach (var paragraph in sheet.Terms)
        {
            foreach (var line in InvoiceLayout.Wrap(paragraph, 8.5, InvoiceFont.Regular, width))
            {
                marks.Add(Centred(line, noticeTop, 8.5, InvoiceFont.Regular, InvoiceColour.Muted));
                noticeTop += 11;
            }
        }

        var footerRule = PageHeight - 100;
        marks.Add(new InvoiceBoxMark(Margin, footerRule, width, 0.8, BrandEdge));

        // The logo sits in the footer beside the brand line it belongs to.
        if (logo is not null && logo.Height > 0)
        {
            // Width follows the logo's aspect ratio at a 28 pt height. The Height > 0 check keeps
            // this division defined.
            var logoWidth = LogoHeight * logo.Width / logo.Height;
            marks.Add(new InvoiceLogoMark((PageWidth - logoWidth) / 2, footerRule + 8, logoWidth, LogoHeight, logo));
        }

        marks.Add(Centred(sheet.PoweredBy, PageHeight - 44, 9.5, InvoiceFont.Bold, BrandDeep));
        marks.Add(Centred(sheet.Support, PageHeight - 31, 9, InvoiceFont.Regular, InvoiceColour.Muted));
        marks.Add(new InvoiceBoxMark(0, PageHeight - 10, PageWidth, 10, Brand));

        return [new InvoicePage(PageWidth, PageHeight, marks)];
    }

    /// <summary>
    /// Rasterises the QR symbol and reads it back one cell per module, so the page can draw each row as bars.
    /// </summary>
    private static List<List<bool>>? Square(string payload)
    {
        // With 4000 dots at 2 dots per module, the width cap never binds, because even the largest
        // symbol plus its quiet zone stays far under 1500 modules. The bitmap therefore always has
        // exactly 2 dots per module.
        var bitmap = ReceiptQrRaster.Render(payload, 4000, 2);
        if (bitmap is null)
        {
            return null;
        }

        // Halving the width gives the module count, quiet zone included.
        var cells = bitmap.Width / 2;
        var rows = new List<List<bool>>();
        for (var y = 0; y < cells; y++)
        {
            var row = new List<bool>(cells);
            for (var x = 0; x < cells; x++)
            {
                // The top-left dot of each 2 × 2 cell is the sample for its module.
                row.Add(bitmap.IsInk(x * 2, y * 2));
            }

            rows.Add(row);
        }

        return rows;
    }

    private static double Fit(string text, double wanted, double floor, double width, InvoiceFont font)
    {
        var size = wanted;
        // The size steps down 0.5 pt at a time and stops at the floor even if the text still
        // overflows, so the result is never below the floor.
        while (size > floor && InvoiceLayout.Measure(text, size, font) > width)
        {
            size -= 0.5;
        }

        return size;
    }

    private static InvoiceTextMark Centred(string text, double baseline, double size, InvoiceFont font, InvoiceColour colour)
    {
        var measured = InvoiceLayout.Measure(text, size, font);
        return new InvoiceTextMark((PageWidth - measured) / 2, baseline, text, size, font, colour);
    }
}
