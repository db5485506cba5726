/*
 * Turns an invoice document into fixed-size pages of positioned marks (text, boxes, a logo and
 * barcode bars), and supplies text measuring, word wrapping and the centred credit line. Paginate
 * drives a private builder through a fixed order of sections: header, parties, line table, totals,
 * returned goods, voucher fields, then closing notes. Every section draws at a shared vertical
 * cursor and moves it down. Most sections start a continuation page when their next block would
 * pass the content bottom. Finish runs last, because the page count and page footers are known
 * only once every page exists.
 */
using System.Globalization;
using TalroVia.Application.Printing;
using TalroVia.Core.Support;
using TalroVia.Domain.Catalog;

namespace TalroVia.Adapters.Hardware.Invoice;

/// <summary>
/// Lays an A4 invoice (<see cref="InvoiceDocument"/>) onto pages, and holds what the invoice-family
/// layouts (statement, store credit voucher) share: the page size in points, Helvetica widths at a
/// size, greedy word wrapping and the credit line every page carries.
/// </summary>
public static class InvoiceLayout
{
    /// <summary>A4 width in points.</summary>
    public const double PageWidth = 595.28;

    /// <summary>A4 height in points.</summary>
    public const double PageHeight = 841.89;

    /// <summary>The width of <paramref name="text"/> in points at <paramref name="size"/>.</summary>
    public static double Measure(string text, double size, InvoiceFont font) =>
        HelveticaMetrics.Width(text ?? string.Empty, font) * size / 1000;

    /// <summary>
    /// Breaks <paramref name="text"/> into lines no wider than <paramref name="width"/>: at line
    /// breaks, then between words, and inside a word only when the word alone is too wide. Always
    /// at least one line, empty for empty text.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, double size, InvoiceFont font, double width)
    {
        var lines = new List<string>();
        // Converting "\r\n" to "\n" first keeps stray carriage returns out of the words. Each
        // paragraph adds at least one line, even when it has no words, so blank lines in the text
        // stay blank and empty or null text gives a single empty line.
        foreach (var paragraph in (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            var line = string.Empty;
            // Removing empty entries collapses runs of spaces, so words are rejoined with exactly
            // one space.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var joined = line.Length == 0 ? word : line + " " + word;
                if (Measure(joined, size, font) <= width)
                {
                    line = joined;
                    continue;
                }

                // The line is empty here only when the paragraph's first word is already too wide
                // on its own, so no empty line is emitted ahead of it.
                if (line.Length > 0)
                {
                    lines.Add(line);
                }

                line = word;
                // A word wider than the line is cut where it overflows.
                while (line.Length > 1 && Measure(line, size, font) > width)
                {
                    // The cut keeps at least one character per pass, so the loop always ends, even
                    // when one character is wider than the line. If only "abcd" of "abcdef" fits,
                    // "abcd" is emitted and "ef" is checked again.
                    var fits = 1;
                    while (fits < line.Length && Measure(line[..(fits + 1)], size, font) <= width)
                    {
                        fits++;
                    }

                    lines.Add(line[..fits]);
                    line = line[fits..];
                }
            }

            // The last piece of a cut word stays as the open line, so the words that follow can
            // still join it before it is emitted.
            lines.Add(line);
        }

        return lines;
    }

    /// <summary>The credit line, small and muted, centred at the foot of the page.</summary>
    public static InvoiceMark PoweredBy()
    {
        // The mark is centred by subtracting its measured width from the page width and halving
        // the rest. Its baseline sits 14 points above the bottom edge.
        var text = TelmeZoSupport.PoweredByLine;
        const double size = 7;
        return new InvoiceTextMark((PageWidth - Measure(text, size, InvoiceFont.Regular)) / 2, PageHeight - 14, text, size,
            InvoiceFont.Regular, InvoiceColour.Muted);
    }

    /// <summary>
    /// All y values are measured downward from the top of the page. With a 40 point margin, Right
    /// is 555.28 and ContentWidth is 515.28.
    /// </summary>
    private const double Margin = 40;
    private const double Right = PageWidth - Margin;
    private const double ContentWidth = Right - Margin;
    private const double TopBar = 5;
    private const double BandHeight = 20;
    private const double FooterRule = PageHeight - 44;
    /// <summary>
    /// FooterRule comes to 797.89 and ContentBottom to 783.89. Every page-break check compares the
    /// cursor plus the next block's height against ContentBottom, so content stops 14 points above
    /// the footer rule.
    /// </summary>
    private const double ContentBottom = FooterRule - 14;

    // Table columns: the number and description by their left edge, the figures by their right.
    private const double NumberX = 48;
    private const double DescriptionX = 80;
    private const double DescriptionRight = 318;
    private const double QuantityRight = 378;
    private const double UnitPriceRight = 462;
    /// <summary>
    /// AmountRight comes to 547.28, which keeps the amounts 8 points inside the right margin.
    /// </summary>
    private const double AmountRight = Right - 8;

    /// <summary>
    /// Every page of the invoice, in order. The line table runs on to as many pages as it needs; a
    /// continued page carries the seller and the document's title along the top and the table's
    /// heading again, so no page opens on an orphaned row.
    /// </summary>
    public static IReadOnlyList<InvoicePage> Paginate(InvoiceDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The builder's calls must keep this order. Header opens the first page, and any mark
        // added before it would land in a list that is not among the pages. Finish needs the final
        // page count.
        var builder = new InvoiceBuilder(document);
        builder.Header();
        builder.Parties();
        builder.Table(document.Columns, document.Lines);
        builder.Totals();
        builder.Returned();
        builder.Fields(document.VoucherHeading, document.VoucherRows);
        builder.Closing();
        return builder.Finish();
    }

    private sealed class InvoiceBuilder(InvoiceDocument document)
    {
        /// <summary>
        /// The mark lists of all pages started so far, in page order. The last one is the same list
        /// that marks refers to.
        /// </summary>
        private readonly List<List<InvoiceMark>> pages = [];
        private readonly InvoiceMetrics metrics = document.Metrics;
        /// <summary>
        /// The page currently being drawn. StartPage replaces it, so every helper writes to the
        /// newest page.
        /// </summary>
        private List<InvoiceMark> marks = [];
        /// <summary>
        /// The vertical cursor in points from the page top. Each section reads it to place marks
        /// and then advances it past what it drew.
        /// </summary>
        private double y;

        public void Header()
        {
            // Only the header opens a page unconditionally, so the header itself is never moved to
            // a later page.
            StartPage();
            var start = y;
            var textLeft = Margin;
            var logoBottom = start;
            var logoBox = (double)metrics.LogoBoxHeight;
            if (document.Logo is { Width: > 0, Height: > 0 } logo)
            {
                // The logo is scaled by the smaller of two ratios so it fits 112 points wide and
                // LogoBoxHeight tall with its aspect kept. For example, a 400 by 200 logo with a
                // 56 point box gives min(0.28, 0.28), which draws it at 112 by 56.
                var fit = Math.Min(112.0 / logo.Width, logoBox / logo.Height);
                marks.Add(new InvoiceLogoMark(Margin, start, logo.Width * fit, logo.Height * fit, logo));
                textLeft = Margin + (logo.Width * fit) + 14;
                logoBottom = start + (logo.Height * fit);
            }

            // The seller on the left, the title and the document's facts on the right.
            var sellerWidth = Right - 210 - textLeft;
            // The seller column starts after the logo plus 14 points and stops 210 points short of
            // Right, leaving that space for the title and the facts. Without a logo it is 305.28
            // points wide.
            var leftY = start + 16;
            foreach (var line in Wrap(document.SellerName, 16, InvoiceFont.Bold, sellerWidth))
            {
                Text(textLeft, leftY, line, 16, InvoiceFont.Bold, InvoiceColour.Ink);
                leftY += 19;
            }

            // Pulling the cursor back 4 points sets the first detail line closer under the seller
            // name.
            leftY -= 4;
            foreach (var paragraph in document.SellerDetails)
            {
                foreach (var line in Wrap(paragraph, 8.5, InvoiceFont.Regular, sellerWidth))
                {
                    Text(textLeft, leftY, line, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
                    leftY += 11.5;
                }
            }

            var titleSize = (double)metrics.TitleSize;
            // Subtracting 4 from the title size places the baseline so the bold title's top lines
            // up near the header's top edge.
            TextRight(Right, start + titleSize - 4, document.Title, titleSize, InvoiceFont.Bold, InvoiceColour.Ink);
            var rightY = start + titleSize + 12;
            foreach (var fact in document.Facts)
            {
                TextRight(Right, rightY, fact.Value, 8.5, InvoiceFont.Bold, InvoiceColour.Ink);
                // The label is right-aligned 6 points to the left of its value, so label and value
                // read as one right-aligned pair.
                TextRight(Right - Measure(fact.Value, 8.5, InvoiceFont.Bold) - 6, rightY, fact.Label, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
                rightY += 12;
            }

            // The cursor moves below whichever is lowest of the logo, the seller column and the
            // facts column, before the 1.6 point ink rule is drawn.
            y = Math.Max(Math.Max(logoBottom, leftY - 8), rightY - 6) + 12;
            Box(Margin, y, ContentWidth, 1.6, InvoiceColour.Ink);
            y += (double)metrics.SectionGap;
        }

        public void Parties()
        {
            // Bill-to on the left half, payments on the right half.
            var half = (ContentWidth / 2) - 10;
            // Each half is 247.64 points wide, and the right half begins at Right minus that
            // width, which is 307.64.
            var leftY = y + 8;
            Text(Margin, leftY, document.BillToHeading, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            leftY += 16;
            foreach (var line in Wrap(document.BillToName, 12, InvoiceFont.Bold, half))
            {
                Text(Margin, leftY, line, 12, InvoiceFont.Bold, InvoiceColour.Ink);
                leftY += 15;
            }

            foreach (var paragraph in document.BillToDetails)
            {
                foreach (var line in Wrap(paragraph, 8.5, InvoiceFont.Regular, half))
                {
                    Text(Margin, leftY, line, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
                    leftY += 11.5;
                }
            }

            var rightY = y + 8;
            // With no payments the right column draws nothing, and rightY stays at its start so it
            // cannot push the cursor down.
            if (document.Payments.Count > 0)
            {
                Text(Right - half, rightY, document.PaymentsHeading, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
                rightY += 16;
                foreach (var payment in document.Payments)
                {
                    // The label wraps in what the value beside it leaves of the half.
                    TextRight(Right, rightY, payment.Value, 9, InvoiceFont.Bold, InvoiceColour.Ink);
                    // An empty value gives the label the whole half. Otherwise the label loses the
                    // value's width plus an 8 point gap.
                    var valueWidth = payment.Value.Length == 0 ? 0 : Measure(payment.Value, 9, InvoiceFont.Bold) + 8;
                    foreach (var line in Wrap(payment.Label, 9, InvoiceFont.Regular, half - valueWidth))
                    {
                        Text(Right - half, rightY, line, 9, InvoiceFont.Regular, InvoiceColour.Ink);
                        // An empty label still wraps to one empty line, so its row advances 13
                        // points even though Text skips the empty string.
                        rightY += 13;
                    }
                }
            }

            // PartiesGap minus 10 is added below the taller column. Parties checks no page break,
            // because it always follows the header on the first page.
            y = Math.Max(leftY, rightY) + (double)metrics.PartiesGap - 10;
        }

        public void Table(InvoiceColumns columns, IReadOnlyList<InvoiceLine> lines)
        {
            // With no lines, not even the column heading is drawn, so an empty returned-goods list
            // adds nothing.
            if (lines.Count == 0)
            {
                return;
            }

            // The heading needs room for itself plus one minimal row. Otherwise a heading could
            // end a page with no row under it.
            if (y + (double)metrics.TableHeaderHeight + (double)metrics.RowMinHeight > ContentBottom)
            {
                ContinuationPage();
            }

            TableHeader(columns);
            var size = (double)metrics.RowTextSize;
            var step = (double)metrics.RowLineStep;
            foreach (var line in lines)
            {
                var description = Wrap(line.Description, size, InvoiceFont.Bold, DescriptionRight - DescriptionX).ToList();
                var details = line.Details.SelectMany(detail => Wrap(detail, size - 1.5, InvoiceFont.Regular, DescriptionRight - DescriptionX)).ToList();
                // The first text line sits within RowBaseline, so only the extra lines add a step
                // each. For example, two description lines and one detail line with a step of 11
                // and padding of 8 give 2×11+8+6=36, unless RowMinHeight is larger.
                var height = Math.Max((double)metrics.RowMinHeight,
                    ((description.Count + details.Count - 1) * step) + (double)metrics.RowPadding + 6);
                // A row is never split. If it does not fit, it moves whole to a new page, and the
                // column heading is repeated above it.
                if (y + height > ContentBottom)
                {
                    ContinuationPage();
                    TableHeader(columns);
                }

                // The number and the figures share the first line's baseline, and the description
                // and detail lines then run down from it.
                var baseline = y + (double)metrics.RowBaseline;
                Text(NumberX, baseline, line.Number, size, InvoiceFont.Regular, InvoiceColour.Muted);
                TextRight(QuantityRight, baseline, line.Quantity, size, InvoiceFont.Regular, InvoiceColour.Ink);
                TextRight(UnitPriceRight, baseline, line.UnitPrice, size, InvoiceFont.Regular, InvoiceColour.Ink);
                TextRight(AmountRight, baseline, line.Amount, size, InvoiceFont.Bold, InvoiceColour.Ink);
                var lineY = baseline;
                foreach (var text in description)
                {
                    Text(DescriptionX, lineY, text, size, InvoiceFont.Bold, InvoiceColour.Ink);
                    lineY += step;
                }

                foreach (var text in details)
                {
                    Text(DescriptionX, lineY, text, size - 1.5, InvoiceFont.Regular, InvoiceColour.Muted);
                    lineY += step;
                }

                // Each row ends with a hairline at its bottom edge, which is also where the next
                // row starts.
                y += height;
                Box(Margin, y, ContentWidth, 0.6, InvoiceColour.Hairline);
            }

            y += 8;
        }

        public void Totals()
        {
            if (document.ItemCount.Length > 0)
            {
                Text(Margin, y + 10, document.ItemCount, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
            }

            var step = (double)metrics.TotalsStep;
            // The whole totals block is measured together so it moves to a new page as one piece
            // rather than splitting.
            if (y + (document.Totals.Count * step) + 10 > ContentBottom)
            {
                ContinuationPage();
            }

            // Labels end 110 points left of the amounts, at 437.28.
            const double labelRight = AmountRight - 110;
            foreach (var total in document.Totals)
            {
                var grand = total.Kind == InvoiceTotalKind.Grand;
                var size = grand ? 12 : 9.5;
                // Ordinary totals are regular weight, and every other kind is bold. Only the
                // balance kind takes the alert colour.
                var font = total.Kind == InvoiceTotalKind.Ordinary ? InvoiceFont.Regular : InvoiceFont.Bold;
                var colour = total.Kind == InvoiceTotalKind.Balance ? InvoiceColour.Alert : InvoiceColour.Ink;
                if (grand)
                {
                    // The rule above the grand total runs from labelRight minus 120 (317.28) for
                    // 110+128=238 points, so it ends exactly at Right (555.28).
                    Box(labelRight - 120, y + 2, AmountRight - labelRight + 128, 0.8, InvoiceColour.Rule);
                    y += 4;
                }

                TextRight(labelRight, y + 12, total.Label, size, font, grand ? InvoiceColour.Ink : InvoiceColour.Muted);
                TextRight(AmountRight, y + 12, total.Value, size, font, colour);
                // The grand total takes 4 extra points after it, on top of the 4 added before it
                // for the rule.
                y += grand ? step + 4 : step;
            }

            y += (double)metrics.TotalsEndGap;
            if (document.AmountInWords is { Length: > 0 })
            {
                Paragraph(document.AmountInWordsLabel, document.AmountInWords);
            }
        }

        public void Returned()
        {
            // The section is drawn when either returned lines or a returned summary exists.
            if (document.ReturnedLines.Count == 0 && document.ReturnedSummary.Count == 0)
            {
                return;
            }

            Heading(document.ReturnedHeading);
            if (document.ReturnedAgainst.Length > 0)
            {
                foreach (var line in Wrap(document.ReturnedAgainst, 8.5, InvoiceFont.Regular, ContentWidth))
                {
                    Text(Margin, y + 8, line, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
                    y += 11.5;
                }

                y += 6;
            }

            // Reusing Table gives the returned lines their own column heading and the same
            // page-break handling as the main table.
            Table(document.Columns, document.ReturnedLines);
            // The empty heading makes Fields skip Heading, so the section's rule and title are
            // drawn only once.
            Fields(string.Empty, document.ReturnedSummary);
        }

        public void Fields(string heading, IReadOnlyList<InvoiceField> fields)
        {
            if (fields.Count == 0)
            {
                return;
            }

            // An empty heading draws no rule either, because the rule is drawn inside Heading.
            if (heading.Length > 0)
            {
                Heading(heading);
            }

            foreach (var field in fields)
            {
                // Each 14-point row is checked on its own, so a long list of fields may continue
                // on the next page.
                if (y + 14 > ContentBottom)
                {
                    ContinuationPage();
                }

                Text(Margin, y + 10, field.Label, 9, InvoiceFont.Regular, InvoiceColour.Muted);
                TextRight(Right, y + 10, field.Value, 9, InvoiceFont.Bold, InvoiceColour.Ink);
                y += 14;
            }

            y += 10;
        }

        public void Closing()
        {
            foreach (var notice in document.Notices)
            {
                foreach (var line in Wrap(notice, 8.5, InvoiceFont.Bold, ContentWidth))
                {
                    if (y + 12 > ContentBottom)
                    {
                        ContinuationPage();
                    }

                    Text(Margin, y + 9, line, 8.5, InvoiceFont.Bold, InvoiceColour.Alert);
                    y += 12;
                }
            }

            // The document's number as a Code 128 symbol, one point a module, centred.
            if (document.BarcodeValue.Length > 0 && BarcodeModules.CanEncodeCode128(document.BarcodeValue))
            {
                // Values that Code 128 cannot encode are skipped by the condition above, so no
                // barcode and no caption are drawn for them.
                var modules = BarcodeModules.Code128(document.BarcodeValue);
                // The 52 points reserved match what the block uses: 8 before the bars plus the 48
                // advanced after them.
                if (y + 52 > ContentBottom)
                {
                    ContinuationPage();
                }

                y += 8;
                // At one point per module, the symbol's width in points equals its module count,
                // which is what centres it. The bars are 30 points tall, and the value is printed
                // below them at y+40.
                marks.Add(new InvoiceBarsMark((PageWidth - modules.Length) / 2, y, 1, 30, modules));
                var width = Measure(document.BarcodeValue, 8, InvoiceFont.Regular);
                Text((PageWidth - width) / 2, y + 40, document.BarcodeValue, 8, InvoiceFont.Regular, InvoiceColour.Muted);
                y += 48;
            }

            if (document.Footer.Length == 0)
            {
                return;
            }

            var footer = Wrap(document.Footer, 8.5, InvoiceFont.Regular, ContentWidth);
            // The 6-point gap plus 13 points per line and the text offset are reserved together,
            // so the rule and all footer lines stay on one page.
            if (y + 17 + footer.Count * 13 > ContentBottom)
            {
                ContinuationPage();
            }

            y += 6;
            Box(Margin, y, ContentWidth, 0.6, InvoiceColour.Rule);
            foreach (var line in footer)
            {
                y += 13;
                Text(Margin, y + 8, line, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
            }
        }

        public List<InvoicePage> Finish()
        {
            // Page numbering can only be filled in here, because the total is fixed only after
            // every section has run.
            var total = pages.Count;
            var result = new List<InvoicePage>(total);
            for (var number = 0; number < total; number++)
            {
                var page = pages[number];
                // Every page gets the same closing marks: a hairline at FooterRule, the optional
                // business number at the left, the optional caption at the right and the credit
                // line.
                page.Add(new InvoiceBoxMark(Margin, FooterRule, ContentWidth, 0.6, InvoiceColour.Hairline));
                if (document.BusinessNumber.Length > 0)
                {
                    page.Add(new InvoiceTextMark(Margin, PageHeight - 28, document.BusinessNumber, 7.5, InvoiceFont.Regular, InvoiceColour.Muted));
                }

                if (document.PageCaption.Length > 0)
                {
                    // The page number is 1-based. With a caption of "Page {page} of {pages}",
                    // index 1 of 3 pages becomes "Page 2 of 3". Invariant culture keeps the digits
                    // fixed.
                    var caption = document.PageCaption
                        .Replace("{page}", (number + 1).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                        .Replace("{pages}", total.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
                    page.Add(new InvoiceTextMark(Right - Measure(caption, 7.5, InvoiceFont.Regular), PageHeight - 28, caption, 7.5,
                        InvoiceFont.Regular, InvoiceColour.Muted));
                }

                page.Add(PoweredBy());
                result.Add(new InvoicePage(PageWidth, PageHeight, page));
            }

            return result;
        }

        private void Paragraph(string label, string text)
        {
            // The label, when present, uses 12 points above the wrapped text. Each text line then
            // checks for a page break separately.
            if (label.Length > 0)
            {
                Text(Margin, y + 8, label, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
                y += 12;
            }

            foreach (var line in Wrap(text, 9, InvoiceFont.Regular, ContentWidth))
            {
                if (y + 12 > ContentBottom)
                {
                    ContinuationPage();
                }

                Text(Margin, y + 9, line, 9, InvoiceFont.Regular, InvoiceColour.Ink);
                y += 12;
            }

            y += 10;
        }

        private void Heading(string heading)
        {
            // A heading needs 40 points for its rule, its title and some content after it.
            // Otherwise it moves to a new page rather than ending the current one.
            if (y + 40 > ContentBottom)
            {
                ContinuationPage();
            }

            Box(Margin, y, ContentWidth, 0.8, InvoiceColour.Rule);
            y += 6;
            if (heading.Length > 0)
            {
                Text(Margin, y + 10, heading, 10, InvoiceFont.Bold, InvoiceColour.Ink);
                y += 18;
            }
        }

        private void StartPage()
        {
            // The new list is added to pages and also becomes marks, so all later drawing goes to
            // the new page.
            marks = [];
            pages.Add(marks);
            Box(0, 0, PageWidth, TopBar, InvoiceColour.Ink);
            y = Margin;
            // The optional band is a 20-point panel under the 5-point top bar, with centred text
            // on a baseline at 18.5. With the band, content starts at 43 instead of 40.
            if (document.Band is { Length: > 0 } band)
            {
                Box(0, TopBar, PageWidth, BandHeight, InvoiceColour.Panel);
                Text((PageWidth - Measure(band, 9, InvoiceFont.Bold)) / 2, TopBar + BandHeight - 6.5, band, 9, InvoiceFont.Bold, InvoiceColour.Alert);
                y = TopBar + BandHeight + 18;
            }
        }

        private void ContinuationPage()
        {
            // A continued page repeats the seller name and the title as a 10-point line with a
            // rule under it. This moves the cursor down 30 points before content resumes.
            StartPage();
            Text(Margin, y + 10, document.SellerName, 10, InvoiceFont.Bold, InvoiceColour.Ink);
            TextRight(Right, y + 10, document.Title, 10, InvoiceFont.Bold, InvoiceColour.Ink);
            y += 18;
            Box(Margin, y, ContentWidth, 0.8, InvoiceColour.Rule);
            y += 12;
        }

        private void TableHeader(InvoiceColumns columns)
        {
            var height = (double)metrics.TableHeaderHeight;
            Box(Margin, y, ContentWidth, height, InvoiceColour.Panel);
            // The captions' baseline sits 3.5 points below the middle of the header box.
            var baseline = y + (height / 2) + 3.5;
            Text(NumberX, baseline, columns.Number, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            Text(DescriptionX, baseline, columns.Description, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            TextRight(QuantityRight, baseline, columns.Quantity, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            TextRight(UnitPriceRight, baseline, columns.UnitPrice, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            TextRight(AmountRight, baseline, columns.Amount, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            y += height;
        }

        private void Text(double x, double baseline, string text, double size, InvoiceFont font, InvoiceColour colour)
        {
            // Empty strings add no mark, so optional values can be passed without checking. The
            // caller's cursor still advances by its own amounts.
            if (text.Length > 0)
            {
                marks.Add(new InvoiceTextMark(x, baseline, text, size, font, colour));
            }
        }

        /// <summary>
        /// The x position is the right edge minus the measured width, so the text ends exactly at
        /// that edge.
        /// </summary>
        private void TextRight(double right, double baseline, string text, double size, InvoiceFont font, InvoiceColour colour) =>
            Text(right - Measure(text, size, font), baseline, text, size, font, colour);

        /// <summary>
        /// Boxes are placed by their top edge, using the same downward cursor that text uses for
        /// baselines.
        /// </summary>
        private void Box(double x, double top, double width, double height, InvoiceColour fill) =>
            marks.Add(new InvoiceBoxMark(x, top, width, height, fill));
    }
}
