using TalroVia.Core.Editions;

using System;
using System.Collections.Generic;
using System.Globalization;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Customers;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Statement;

/// <summary>
/// Lays a <see cref="StatementDocument"/> out onto pages.
///
/// A statement is free to run on to as many pages as the customer has rows.
/// </summary>
[EditionFeature(Feature.CustomerStatements)]
public static class StatementLayout
{
    // An A4 page, in points as the generator counts them.
    private const double PageWidth = 595.28;
    private const double PageHeight = 841.89;

    private const double Margin = 40;
    private const double Right = 555.28;          // PageWidth - Margin
    private const double ContentWidth = 515.28;   // Right - Margin

    // The bar across the top of every page, and the band under it when the
    // document has one.
    private const double TopBar = 5;
    private const double BandHeight = 20;

    // The hairline every page runs above everything written at the bottom.
    private const double FooterRule = 797.89;     // PageHeight - 44

    // Nothing may be written below this, and everything else may.
    private const double ContentBottom = 783.89;  // FooterRule - 14

    // Table columns, by the left edge of each figure's line. The three
    // amounts are right-aligned against theirs, so the money sits one to a
    // decimal place down the table.
    private const double DateX = 48;
    private const double WhatX = 110;
    private const double DetailsX = 208;
    private const double BalanceRight = 547.28;   // Right - 8
    private const double GotRight = 451.28;
    private const double GaveRight = 385.28;
    private const double DetailsRight = 329.28;   // GaveRight - 56
    private const double WhatRight = 200;         // DetailsX - 8

    /// <summary>
    /// Every page of a statement, in order.
    ///
    /// The table runs as far as the customer's rows do. A statement
    /// continued onto the next page carries the shop's name and the
    /// customer's along the top, so a page torn off still says who owes
    /// what and to whom it runs.
    /// </summary>
    public static IReadOnlyList<InvoicePage> Paginate(StatementDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The order matters: Header must run first, because it opens the first page, and every
        // later step only adds to whichever page is current.
        var builder = new Builder(document);
        builder.Header();
        builder.Customer();
        builder.Figures();
        builder.Sentence();
        builder.Table();
        builder.Closing();
        return builder.Finish();
    }

    private sealed class Builder
    {
        private readonly StatementDocument document;
        private readonly List<List<InvoiceMark>> pages;

        private List<InvoiceMark> marks;
        private double y;

        public Builder(StatementDocument document)
        {
            this.document = document;
            pages = new List<List<InvoiceMark>>();
            // This list is not in pages, so anything drawn before Header opens the first page
            // would never be printed.
            marks = new List<InvoiceMark>();
        }

        /// <summary>The shop, on the left; the document and its span, on the right.</summary>
        public void Header()
        {
            StartPage();
            double start = y;
            double textLeft = Margin;
            double logoBottom = start;

            // The shop's mark, fitted inside its box; the text moves to one
            // side of it.
            InvoiceLogo? logo = document.Logo;
            if (logo is not null && logo.Width > 0 && logo.Height > 0)
            {
                // Scales the logo to fit a 112 by 60 box, keeping its proportions. A 224 by 60
                // logo gives min(0.5, 1) = 0.5, so it is drawn 112 by 30.
                double fit = Math.Min(112 / logo.Width, 60 / logo.Height);
                double width = logo.Width * fit;
                double height = logo.Height * fit;
                marks.Add(new InvoiceLogoMark(Margin, start, width, height, logo));
                textLeft = Margin + width + 14;
                logoBottom = start + height;
            }

            // Leaves 200 points on the right for the title block. With no logo the shop text gets
            // 555.28 - 200 - 40 = 315.28 points.
            double shopWidth = Right - 200 - textLeft;
            double leftY = start + 16;
            foreach (var line in InvoiceLayout.Wrap(document.ShopName, 18, InvoiceFont.Bold, shopWidth))
            {
                Text(textLeft, leftY, line, 18, InvoiceFont.Bold, InvoiceColour.Ink);
                leftY += 21;
            }

            // Pulls the details up toward the name, whose 21-point step leaves more room than the
            // smaller text needs.
            leftY -= 4;
            foreach (string paragraph in document.ShopDetails)
            {
                foreach (var line in InvoiceLayout.Wrap(paragraph, 8.5, InvoiceFont.Regular, shopWidth))
                {
                    Text(textLeft, leftY, line, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
                    leftY += 11.5;
                }
            }

            // leftY is already the next unused baseline, so the text's bottom is taken to be 8
            // above it. A taller logo wins.
            double leftBottom = Math.Max(logoBottom, leftY - 8);

            // The document, and the span of days it covers. The period is a
            // range, so it keeps a line to itself.
            TextRight(Right, start + 16, document.Title, 16, InvoiceFont.Bold, InvoiceColour.Ink);
            TextRight(Right, start + 34, document.Period, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
            TextRight(Right, start + 46, document.Printed, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
            double rightBottom = start + 46 + 6;

            // The rule sits under whichever column, the shop's or the title's, runs lower.
            y = Math.Max(leftBottom, rightBottom) + 12;

            // The line the customer block hangs off.
            Box(Margin, y, ContentWidth, 1.6, InvoiceColour.Ink);
            y += 18;
        }

        /// <summary>Who the statement is of.</summary>
        public void Customer()
        {
            Text(Margin, y + 8, document.CustomerHeading, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);

            double customerY = y + 24;
            foreach (var line in InvoiceLayout.Wrap(document.CustomerName, 12, InvoiceFont.Bold, ContentWidth * 0.6))
            {
                Text(Margin, customerY, line, 12, InvoiceFont.Bold, InvoiceColour.Ink);
                customerY += 15;
            }

            foreach (string paragraph in document.CustomerDetails)
            {
                foreach (var line in InvoiceLayout.Wrap(paragraph, 8.5, InvoiceFont.Regular, ContentWidth * 0.6))
                {
                    Text(Margin, customerY, line, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
                    customerY += 11.5;
                }
            }

            y = customerY - 2;
        }

        /// <summary>
        /// The document's figures, drawn as a strip of cells split by
        /// hairlines, each the width of its share of the line.
        /// </summary>
        public void Figures()
        {
            var figures = document.Figures;
            // Returning here also keeps the cell width below from dividing by zero.
            if (figures.Count == 0)
            {
                return;
            }

            // With four figures, each cell is 515.28 / 4 = 128.82 points wide.
            double cell = ContentWidth / figures.Count;
            const double cellHeight = 40;

            // Each figure is drawn within its share of the line.
            Box(Margin, y, ContentWidth, 0.7, InvoiceColour.Rule);
            Box(Margin, y + cellHeight, ContentWidth, 0.7, InvoiceColour.Rule);
            Box(Margin, y, 0.7, cellHeight, InvoiceColour.Rule);
            // Set 0.7 in from Right so the right edge stays inside the content width.
            Box(Right - 0.7, y, 0.7, cellHeight, InvoiceColour.Rule);
            for (int i = 0; i < figures.Count; i++)
            {
                double left = Margin + i * cell;
                // The first cell's left edge is the strip's own border, drawn above.
                if (i > 0)
                {
                    Box(left, y, 0.7, cellHeight, InvoiceColour.Rule);
                }

                InvoiceField field = figures[i];
                var label = InvoiceLayout.Wrap(field.Label, 7, InvoiceFont.Bold, cell - 16);
                Text(left + 8, y + 13, label[0], 7, InvoiceFont.Bold, InvoiceColour.Muted);
                Text(left + 8, y + 31, field.Value, 12, InvoiceFont.Bold, InvoiceColour.Ink);
            }

            y += cellHeight + 18;
        }

        /// <summary>The sentence the whole statement is for.</summary>
        public void Sentence()
        {
            foreach (var line in InvoiceLayout.Wrap(document.Sentence, 11, InvoiceFont.Bold, ContentWidth))
            {
                Text(Margin, y + 10, line, 11, InvoiceFont.Bold, InvoiceColour.Ink);
                y += 15;
            }

            y += 12;
        }

        /// <summary>
        /// The customer's lines, one row each.
        ///
        /// A row that will not fit is set on a new page with the table's
        /// header above it, so no page opens on an orphaned line of figures.
        /// </summary>
        public void Table()
        {
            TableHeader();

            foreach (var row in document.Rows)
            {
                // An opening row's text runs on across the details column.
                var what = InvoiceLayout.Wrap(
                    row.What, 9, row.IsOpening ? InvoiceFont.Bold : InvoiceFont.Regular,
                    WhatRight - WhatX + (row.IsOpening ? DetailsRight - DetailsX : 0));
                // An opening row's text spans the details column, so it has no details of its own.
                IReadOnlyList<string> details = row.IsOpening || row.Details.Length == 0
                    ? Array.Empty<string>()
                    : InvoiceLayout.Wrap(row.Details, 8.5, InvoiceFont.Regular, DetailsRight - DetailsX);

                // A row is as tall as its longest column of wrapped lines.
                int lines = Math.Max(what.Count, Math.Max(details.Count, 1));
                // Three wrapped lines give 8 + 34.5 + 4 = 46.5. With one line and a caption, the
                // 26 minimum holds, so the caption's baseline at 23.5 stays inside the row.
                double height = Math.Max(row.DirectionCaption.Length > 0 ? 26 : 20, 8 + lines * 11.5 + 4);

                // The check comes before anything in the row is drawn, so the tint and text all
                // land on the new page together.
                if (y + height > ContentBottom)
                {
                    ContinuationPage();
                    TableHeader();
                }

                // An opening row is set on the panel's tint.
                if (row.IsOpening)
                {
                    // Added before the row's text, so the text follows the tint in the page's
                    // marks.
                    Box(Margin, y, ContentWidth, height, InvoiceColour.Panel);
                }

                double ruleY = y + 14;
                var lineFont = row.IsOpening ? InvoiceFont.Bold : InvoiceFont.Regular;
                var lineColour = row.IsInfo ? InvoiceColour.Muted : InvoiceColour.Ink;

                Text(DateX, ruleY, row.Date, 9, lineFont, lineColour);
                double lineY = ruleY;
                foreach (var wrapped in what)
                {
                    Text(WhatX, lineY, wrapped, 9, lineFont, lineColour);
                    lineY += 11.5;
                }

                lineY = ruleY;
                foreach (var wrapped in details)
                {
                    Text(DetailsX, lineY, wrapped, 8.5, InvoiceFont.Regular, InvoiceColour.Muted);
                    lineY += 11.5;
                }

                TextRight(GaveRight, ruleY, row.Gave, 9, InvoiceFont.Regular, InvoiceColour.Ink);
                TextRight(GotRight, ruleY, row.Got, 9, InvoiceFont.Regular, InvoiceColour.Ink);
                TextRight(BalanceRight, ruleY, row.Balance, 9.5, row.IsInfo ? InvoiceFont.Regular : InvoiceFont.Bold, lineColour);
                if (row.DirectionCaption.Length > 0)
                {
                    TextRight(BalanceRight, ruleY + 9.5, row.DirectionCaption, 7, InvoiceFont.Regular, InvoiceColour.Muted);
                }

                y += height;
                // Drawn half a point up, so the hairline lies inside the row it closes.
                Box(Margin, y - 0.5, ContentWidth, 0.5, InvoiceColour.Hairline);
            }

            y += 10;
        }

        /// <summary>What the shop wants remembered, and what is printed at the foot.</summary>
        public void Closing()
        {
            foreach (string notice in document.Notices)
            {
                foreach (var line in InvoiceLayout.Wrap(notice, 8.5, InvoiceFont.Bold, ContentWidth))
                {
                    // A closing line is kept whole, so there must be room
                    // for it on this page; one that does not fit opens a
                    // continuation page.
                    if (y + 12 > ContentBottom)
                    {
                        ContinuationPage();
                    }

                    Text(Margin, y + 9, line, 8.5, InvoiceFont.Bold, InvoiceColour.Alert);
                    y += 12;
                }

                y += 4;
            }

            if (document.Footer.Length == 0)
            {
                return;
            }

            // The closing footer is kept together: opened on a new page
            // rather than started too close to the foot.
            var footer = InvoiceLayout.Wrap(document.Footer, 8.5, InvoiceFont.Regular, ContentWidth);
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

        /// <summary>
        /// Hands back the pages with their furniture drawn in: a hairline at
        /// the foot, the document's reference under it on the left, the
        /// page's own count on the right, and the powered-by mark.
        /// </summary>
        public List<InvoicePage> Finish()
        {
            // Every page must already exist, since {pages} needs the final count. This also
            // appends to each page's marks, so it must run exactly once, after the layout is done.
            int total = pages.Count;
            var result = new List<InvoicePage>();
            for (int number = 0; number < total; number++)
            {
                var page = pages[number];

                // FooterRule is 14 below ContentBottom, so no content ever reaches this hairline.
                page.Add(new InvoiceBoxMark(Margin, FooterRule, ContentWidth, 0.6, InvoiceColour.Hairline));
                if (document.Reference.Length > 0)
                {
                    // The baseline is 813.89, 16 points under the footer rule.
                    page.Add(new InvoiceTextMark(Margin, PageHeight - 28, document.Reference, 7.5, InvoiceFont.Regular, InvoiceColour.Muted));
                }

                if (document.PageCaption.Length > 0)
                {
                    // "Page {page} of {pages}" on the second of three pages reads "Page 2 of 3".
                    // The invariant culture keeps the digits plain.
                    string caption = document.PageCaption
                        .Replace("{page}", (number + 1).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                        .Replace("{pages}", total.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
                    // Right-aligned by hand, because TextRight only writes to marks, which points
                    // at the last page opened, not this one.
                    page.Add(new InvoiceTextMark(Right - InvoiceLayout.Measure(caption, 7.5, InvoiceFont.Regular), PageHeight - 28, caption, 7.5, InvoiceFont.Regular, InvoiceColour.Muted));
                }

                page.Add(InvoiceLayout.PoweredBy());
                result.Add(new InvoicePage(PageWidth, PageHeight, page));
            }

            return result;
        }

        /// <summary>Opens a page, with its top bar and the band if it has one.</summary>
        private void StartPage()
        {
            marks = new List<InvoiceMark>();
            // pages holds this same list, so every later mark goes straight onto the new page.
            pages.Add(marks);
            Box(0, 0, PageWidth, TopBar, InvoiceColour.Ink);
            // With no band, the content starts at the margin.
            y = Margin;

            if (document.Band is { Length: > 0 } band)
            {
                Box(0, TopBar, PageWidth, BandHeight, InvoiceColour.Panel);
                double width = InvoiceLayout.Measure(band, 9, InvoiceFont.Bold);
                // Centred across the full page width, with the baseline 6.5 above the band's lower
                // edge.
                Text((PageWidth - width) / 2, TopBar + BandHeight - 6.5, band, 9, InvoiceFont.Bold, InvoiceColour.Alert);
                // 5 + 20 + 18 = 43, which pushes content below the band.
                y = TopBar + BandHeight + 18;
            }
        }

        /// <summary>
        /// Opens a page the statement continues on, carrying the shop's name
        /// and the customer's so a page torn off still says who owes what
        /// and to whom it runs.
        /// </summary>
        private void ContinuationPage()
        {
            StartPage();
            Text(Margin, y + 10, document.ShopName, 10, InvoiceFont.Bold, InvoiceColour.Ink);
            TextRight(Right, y + 10, document.CustomerName, 10, InvoiceFont.Bold, InvoiceColour.Ink);
            // Leaves room under the carried names for the rule.
            y += 18;
            Box(Margin, y, ContentWidth, 0.8, InvoiceColour.Rule);
            y += 12;
        }

        /// <summary>Writes the table's heading under the current line.</summary>
        private void TableHeader()
        {
            var columns = document.Columns;
            Box(Margin, y, ContentWidth, 22, InvoiceColour.Panel);
            double baseline = y + 14.5;
            Text(DateX, baseline, columns.Date, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            Text(WhatX, baseline, columns.What, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            Text(DetailsX, baseline, columns.Details, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            TextRight(GaveRight, baseline, columns.Gave, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            TextRight(GotRight, baseline, columns.Got, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            TextRight(BalanceRight, baseline, columns.Balance, 7.5, InvoiceFont.Bold, InvoiceColour.Muted);
            y += 22;
        }

        private void Text(double x, double baseline, string text, double size, InvoiceFont font, InvoiceColour colour)
        {
            // An empty string adds no mark, so a blank field leaves nothing on the page.
            if (text.Length > 0)
            {
                marks.Add(new InvoiceTextMark(x, baseline, text, size, font, colour));
            }
        }

        private void TextRight(double right, double baseline, string text, double size, InvoiceFont font, InvoiceColour colour)
        {
            Text(right - InvoiceLayout.Measure(text, size, font), baseline, text, size, font, colour);
        }

        private void Box(double x, double top, double width, double height, InvoiceColour fill)
        {
            marks.Add(new InvoiceBoxMark(x, top, width, height, fill));
        }
    }
}
