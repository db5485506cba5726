/*
 * Turns a purchase sheet model into pages, each a flat list of text, box and watermark marks in
 * points measured down from the top left. Paginate drives one Builder through the sections in a
 * fixed order. Each section reads and advances the builder's shared vertical cursor and appends to
 * the current page's mark list. Sections that can overflow start a continuation page with a short
 * repeated heading, and the table also repeats its header row. Footers need the final page count,
 * so Finish adds them to every page only after all sections have run.
 */
using System.Globalization;
using System.Linq;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Core.Support;

namespace TalroVia.Adapters.Hardware.PurchaseDocuments;

/// <summary>One mark on a purchase sheet. The geometry is plain reel space so the PDF and
/// preview writers place what this model laid out and cannot diverge.</summary>
internal abstract record SheetMark;

/// <summary>
/// Baseline is the y of the text baseline, not its top. Grey is a shade level as the constants
/// below use it: Ink is 0 and the light panel fill is 0.94.
/// </summary>
internal sealed record SheetText(double X, double Baseline, string Text, double Size, bool Bold, double Grey) : SheetMark;

/// <summary>
/// Every rule and outline in this layout is a box no more than 1.6 points thick; filled areas such
/// as the table header panel use the same record.
/// </summary>
internal sealed record SheetBox(double X, double Y, double Width, double Height, double Grey) : SheetMark;

/// <summary>
/// Carries no position, so its placement is decided outside this model; its shade is exposed as
/// WatermarkShade.
/// </summary>
internal sealed record SheetWatermark(string Text) : SheetMark;

/// <summary>
/// Marks are in drawing order, and footer marks come last because Finish appends them after layout.
/// </summary>
internal sealed record SheetPage(IReadOnlyList<SheetMark> Marks);

/// <summary>Lays a purchase sheet onto pages of A4 reel space (595x842 points, origin at the top left). It
/// owns wrapping, measuring, pagination and the table width rules; the writers own nothing but output.</summary>
internal static class PurchaseSheetLayout
{
    internal const double PageWidth = 595.28;

    internal const double PageHeight = 841.89;

    private const double Margin = 40;

    /// <summary>
    /// With a 40 point margin, Right is 555.28 and ContentWidth below is 515.28.
    /// </summary>
    private const double Right = PageWidth - Margin;

    private const double ContentWidth = PageWidth - Margin * 2;

    /// <summary>
    /// The footer rule sits at 789.89, and ContentBottom at 775.89 is the lowest y that sections
    /// fill before breaking to a new page.
    /// </summary>
    private const double FooterRule = PageHeight - 52;

    private const double ContentBottom = FooterRule - 14;

    private const double Ink = 0;

    private const double Muted = 0.38;

    private const double Hairline = 0.78;

    private const double Panel = 0.94;

    private const double WatermarkGrey = 0.9;

    private const double CellPad = 8;

    private const double LabelWidth = 120;

    /// <summary>
    /// Metrics are in thousandths of the font size, so a string of 500 units at size 10 measures 5
    /// points.
    /// </summary>
    internal static double Measure(string text, double size, bool bold) =>
        HelveticaMetrics.Width(text, bold ? InvoiceFont.Bold : InvoiceFont.Regular) * size / 1000;

    /// <summary>
    /// Call order matters: each section starts at the cursor left by the previous one, and Header
    /// must run first because its StartPage opens the page that every later section appends to.
    /// </summary>
    internal static IReadOnlyList<SheetPage> Paginate(PurchaseSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        Builder builder = new(sheet);
        builder.Header();
        builder.PartyAndFacts();
        builder.Figures();
        builder.Sentences();
        builder.Table();
        builder.Totals();
        builder.Blocks();
        builder.Signatures();
        return builder.Finish();
    }

    /// <summary>
    /// Adds words greedily while the measured line fits. A word wider than the line is cut into the
    /// longest prefixes that fit, and the leftover starts the next line. Each paragraph adds at
    /// least one line, even when it is empty, so blank lines in the text survive as empty lines.
    /// </summary>
    internal static IReadOnlyList<string> Wrap(string text, double size, bool bold, double width)
    {
        List<string> lines = [];
        // Normalising \r\n and lone \r first keeps either line ending from producing extra empty
        // paragraphs; tabs become spaces so they separate words.
        foreach (string paragraph in text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Replace('\t', ' ').Split('\n'))
        {
            string line = string.Empty;
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (Measure(candidate, size, bold) <= width)
                {
                    line = candidate;
                    continue;
                }

                // The current line is flushed before the overlong word, so the word begins on a
                // line of its own.
                if (line.Length > 0)
                {
                    lines.Add(line);
                    line = string.Empty;
                }

                string remainder = word;
                // The length check stops at one character, which is emitted even if it alone is
                // wider than width; this guarantees every pass shortens remainder.
                while (Measure(remainder, size, bold) > width && remainder.Length > 1)
                {
                    int fits = remainder.Length - 1;
                    while (fits > 1 && Measure(remainder[..fits], size, bold) > width)
                    {
                        fits--;
                    }

                    // Backs off one character when the cut would end on a high surrogate, so a
                    // surrogate pair is not split across lines.
                    if (char.IsHighSurrogate(remainder[fits - 1]) && fits > 1)
                    {
                        fits--;
                    }

                    lines.Add(remainder[..fits]);
                    remainder = remainder[fits..];
                }

                line = remainder;
            }

            lines.Add(line);
        }

        return lines.Count == 0 ? [string.Empty] : lines;
    }

    /// <summary>
    /// Returns text unchanged if it fits, otherwise the longest prefix, with trailing spaces
    /// trimmed, plus an ellipsis that fits, measured in the regular face. It returns an empty
    /// string when nothing fits, and Text then draws nothing.
    /// </summary>
    private static string Fit(string text, double size, double room)
    {
        if (Measure(text, size, false) <= room)
        {
            return text;
        }

        for (int cut = text.Length - 1; cut > 0; cut--)
        {
            // Cutting before a low surrogate would separate it from its high surrogate.
            if (char.IsLowSurrogate(text[cut]))
            {
                continue;
            }

            string candidate = string.Concat(text.AsSpan(0, cut).TrimEnd(), "…");
            if (Measure(candidate, size, false) <= room)
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    internal static double WatermarkShade => WatermarkGrey;

    /// <summary>
    /// Holds the mutable layout state for one sheet; Paginate creates a new one per call.
    /// </summary>
    private sealed class Builder
    {
        private readonly PurchaseSheet sheet;

        /// <summary>
        /// One mark list per page; marks always refers to the last of them, so adding to marks
        /// fills the current page.
        /// </summary>
        private readonly List<List<SheetMark>> pages;

        private List<SheetMark> marks;

        /// <summary>
        /// Vertical cursor in points from the page top; sections place marks relative to it and
        /// move it past what they drew.
        /// </summary>
        private double y;

        public Builder(PurchaseSheet sheet)
        {
            this.sheet = sheet;
            pages = [];
            marks = [];
        }

        /// <summary>
        /// Lays out the left column with the shop name and details and the right column with title,
        /// number and optional status. The cursor then moves below whichever column ends lower,
        /// followed by a 1.6 point rule.
        /// </summary>
        public void Header()
        {
            StartPage();
            double top = y;
            double textTop = top + 16;
            // 315.28 points for the shop text leaves 200 points on the right for title, number and
            // status.
            double titleWidth = ContentWidth - 200;
            double baseline = textTop;
            foreach (string line in Wrap(sheet.ShopName, 16, true, titleWidth))
            {
                Text(Margin, baseline, line, 16, true, Ink);
                baseline += 19;
            }

            baseline -= 3;
            foreach (string detail in sheet.ShopDetails)
            {
                foreach (string line in Wrap(detail, 8.5, false, titleWidth))
                {
                    Text(Margin, baseline, line, 8.5, false, Muted);
                    baseline += 11.5;
                }
            }

            double leftBottom = baseline - 8;
            TextRight(Right, top + 16, sheet.Title, 16, true, Ink);
            TextRight(Right, top + 36, sheet.Number, 13, true, Ink);
            double rightBottom = top + 44;
            // The status is outlined by four 0.8 point boxes forming a frame 15.8 points high
            // around the measured text plus 6 points of padding each side.
            if (sheet.Status.Length > 0)
            {
                double boxWidth = Measure(sheet.Status, 8.5, true) + 12;
                double boxX = Right - boxWidth;
                double boxY = top + 46;
                Box(boxX, boxY, boxWidth, 0.8, Muted);
                Box(boxX, boxY + 15, boxWidth, 0.8, Muted);
                Box(boxX, boxY, 0.8, 15.8, Muted);
                Box(boxX + boxWidth - 0.8, boxY, 0.8, 15.8, Muted);
                Text(boxX + 6, boxY + 11.5, sheet.Status, 8.5, true, Ink);
                rightBottom = boxY + 16;
            }

            y = Math.Max(leftBottom, rightBottom) + 12;
            Box(Margin, y, ContentWidth, 1.6, Ink);
            y += 18;
        }

        public void PartyAndFacts()
        {
            double top = y;
            // The party column takes 55 percent, 283.404 points, and the facts sit to its right.
            double partyWidth = ContentWidth * 0.55;
            Text(Margin, top + 8, sheet.PartyHeading, 7.5, true, Muted);
            double baseline = top + 24;
            foreach (string line in Wrap(sheet.PartyName, 12, true, partyWidth))
            {
                Text(Margin, baseline, line, 12, true, Ink);
                baseline += 15;
            }

            foreach (string detail in sheet.PartyDetails)
            {
                foreach (string line in Wrap(detail, 8.5, false, partyWidth))
                {
                    Text(Margin, baseline, line, 8.5, false, Muted);
                    baseline += 11.5;
                }
            }

            double leftBottom = baseline - 2;
            double factTop = top + 8;
            double valueRight = Right;
            // Here valueWidth is 515.28 - 283.404 - 120 - 10 = 101.876, kept at least 60, so
            // labels start at x 333.404 and values are right aligned at Right.
            double valueWidth = ContentWidth - partyWidth - LabelWidth - 10;
            foreach (PurchaseSheetField fact in sheet.Facts)
            {
                IReadOnlyList<string> lines = Wrap(fact.Value, 9, true, Math.Max(valueWidth, 60));
                // The label is drawn once at the first value line; a multi-line value moves
                // factTop down 12.5 points per line.
                Text(Right - Math.Max(valueWidth, 60) - LabelWidth, factTop + 3, fact.Label, 8, false, Muted);
                foreach (string line in lines)
                {
                    TextRight(valueRight, factTop + 3, line, 9, true, Ink);
                    factTop += 12.5;
                }

                factTop += 3;
            }

            y = Math.Max(leftBottom, factTop) + 12;
        }

        /// <summary>
        /// Draws a framed strip of equal cells showing only the first wrapped line of each label
        /// and value; with four figures each cell is 128.82 wide. The first value is 12 points, the
        /// rest 10.
        /// </summary>
        public void Figures()
        {
            if (sheet.Figures.Count == 0)
            {
                return;
            }

            double width = ContentWidth / sheet.Figures.Count;
            Box(Margin, y, ContentWidth, 0.7, Hairline);
            Box(Margin, y + 40, ContentWidth, 0.7, Hairline);
            Box(Margin, y, 0.7, 40, Hairline);
            Box(Right - 0.7, y, 0.7, 40, Hairline);
            for (int index = 0; index < sheet.Figures.Count; index++)
            {
                double x = Margin + index * width;
                if (index > 0)
                {
                    Box(x, y, 0.7, 40, Hairline);
                }

                PurchaseSheetField figure = sheet.Figures[index];
                Text(x + 8, y + 13, Wrap(figure.Label, 7, true, width - 16)[0], 7, true, Muted);
                Text(x + 8, y + 31, Wrap(figure.Value, index == 0 ? 12 : 10, true, width - 16)[0], index == 0 ? 12 : 10, true, Ink);
            }

            y += 56;
        }

        public void Sentences()
        {
            foreach (string sentence in sheet.Sentences)
            {
                foreach (string line in Wrap(sentence, 10.5, true, ContentWidth))
                {
                    Text(Margin, y + 10, line, 10.5, true, Ink);
                    y += 14.5;
                }

                y += 4;
            }

            // Extra space after the sentences is added only when there was at least one.
            if (sheet.Sentences.Count > 0)
            {
                y += 8;
            }
        }

        /// <summary>
        /// Only the first column wraps; other cells are a single line. One first-column line gives
        /// a 23.5 point row and two give 35, with a 20 point floor. A row that would cross
        /// ContentBottom moves to a continuation page with the header repeated.
        /// </summary>
        public void Table()
        {
            PurchaseSheetTable table = sheet.Table;
            if (table is null)
            {
                return;
            }

            if (sheet.TableHeading.Length > 0)
            {
                Text(Margin, y + 8, sheet.TableHeading, 7.5, true, Muted);
                y += 14;
            }

            double[] widths = ColumnWidths(table);
            TableHeader(table, widths);
            foreach (IReadOnlyList<string> row in table.Rows)
            {
                IReadOnlyList<string> lines = Wrap(row[0], 9, false, widths[0] - 16);
                double height = Math.Max(20, 8 + lines.Count * 11.5 + 4);
                if (y + height > ContentBottom)
                {
                    ContinuationPage();
                    TableHeader(table, widths);
                }

                // First baseline of the row, 14 points below its top.
                double bottom = y + 14;
                double x = Margin;
                // x advances in the loop increment, so the continue for column 0 still moves x on
                // to the next column.
                for (int column = 0; column < table.Columns.Count; x += widths[column], column++)
                {
                    PurchaseSheetColumn spec = table.Columns[column];
                    if (column == 0)
                    {
                        double line = bottom;
                        foreach (string text in lines)
                        {
                            Text(x + CellPad, line, text, 9, false, Ink);
                            line += 11.5;
                        }

                        continue;
                    }

                    if (spec.RightAligned)
                    {
                        TextRight(x + widths[column] - CellPad, bottom, row[column], 9, false, Ink);
                    }
                    else
                    {
                        Text(x + CellPad, bottom, row[column], 9, false, Ink);
                    }
                }

                y += height;
                Box(Margin, y - 0.5, ContentWidth, 0.5, Hairline);
            }

            y += 10;
        }

        public void Totals()
        {
            if (sheet.Totals.Count == 0)
            {
                return;
            }

            // Keeps the totals block together: 16 points per total plus 12 must fit, or it starts
            // on a new page.
            double needed = sheet.Totals.Count * 16 + 12;
            if (y + needed > ContentBottom)
            {
                ContinuationPage();
            }

            // Labels start at x 325.28, and values are right aligned 8 points inside the right
            // edge.
            double labelX = ContentWidth - 190;
            foreach (PurchaseSheetTotal total in sheet.Totals)
            {
                if (total.Strong)
                {
                    // A strong total gets a thin ink rule above it, 6 extra points and a 20 point
                    // row instead of 16.
                    Box(labelX, y + 2, Right - labelX, WatermarkGrey, Ink);
                    y += 6;
                }

                double size = total.Strong ? 11 : 9.5;
                Text(labelX, y + 11, total.Label, size, total.Strong, total.Strong ? Ink : Muted);
                TextRight(Right - 8, y + 11, total.Value, size, true, Ink);
                y += total.Strong ? 20 : 16;
            }

            y += 8;
        }

        /// <summary>
        /// A block moves to a new page when it does not fit whole; the per-line check below still
        /// breaks blocks taller than a page, without repeating the heading.
        /// </summary>
        public void Blocks()
        {
            foreach (PurchaseSheetBlock block in sheet.Blocks)
            {
                IReadOnlyList<string> lines = Wrap(block.Text, 9, false, ContentWidth);
                double needed = 14 + lines.Count * 12 + 8;
                if (y + needed > ContentBottom)
                {
                    ContinuationPage();
                }

                Text(Margin, y + 8, block.Heading, 7.5, true, Muted);
                y += 14;
                foreach (string line in lines)
                {
                    if (y + 12 > ContentBottom)
                    {
                        ContinuationPage();
                    }

                    Text(Margin, y + 9, line, 9, false, Ink);
                    y += 12;
                }

                y += 10;
            }
        }

        public void Signatures()
        {
            if (sheet.Signatures.Count == 0)
            {
                return;
            }

            // Requires 64 points so the signing space and captions stay on one page.
            if (y + 64 > ContentBottom)
            {
                ContinuationPage();
            }

            // Leaves room for a wet signature above each line.
            y += 34;
            double gap = 28;
            // With two signatures each line is (515.28 - 28) / 2 = 243.64 points wide.
            double lineWidth = (ContentWidth - gap * (sheet.Signatures.Count - 1)) / sheet.Signatures.Count;
            for (int index = 0; index < sheet.Signatures.Count; index++)
            {
                double x = Margin + index * (lineWidth + gap);
                Box(x, y, lineWidth, 0.7, Ink);
                // Only the first wrapped line of each caption is drawn.
                Text(x, y + 11, Wrap(sheet.Signatures[index], 8, false, lineWidth)[0], 8, false, Muted);
            }

            y += 24;
        }

        /// <summary>
        /// Runs after all sections because {pages} needs the final count: on page 2 of 3, "{page}
        /// of {pages}" becomes "2 of 3". The made line is fitted into the room left of the caption
        /// minus a 12 point gap, and the reference takes the full width.
        /// </summary>
        public List<SheetPage> Finish()
        {
            int total = pages.Count;
            List<SheetPage> result = [];
            for (int page = 0; page < total; page++)
            {
                List<SheetMark> content = pages[page];
                content.Add(new SheetBox(Margin, FooterRule, ContentWidth, 0.6, Hairline));
                string caption = sheet.PageCaption
                    .Replace("{page}", (page + 1).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
                    .Replace("{pages}", total.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
                double captionWidth = Measure(caption, 7.5, false);
                content.Add(new SheetText(Margin, FooterRule + 15, Fit(sheet.MadeLine, 7.5, ContentWidth - captionWidth - 12), 7.5, false, Muted));
                content.Add(new SheetText(Right - captionWidth, FooterRule + 15, caption, 7.5, false, Muted));
                content.Add(new SheetText(Margin, FooterRule + 27, Fit(sheet.Reference, 7.5, ContentWidth), 7.5, false, Muted));
                string powered = TelmeZoSupport.PoweredByLine;
                // The centered x is half of the page width minus the measured line.
                content.Add(new SheetText((PageWidth - Measure(powered, 7, false)) / 2, FooterRule + 38, powered, 7, false, Muted));
                result.Add(new SheetPage(content));
            }

            return result;
        }

        /// <summary>
        /// Columns after the first take their percent of the content width, and the first takes the
        /// rest. For 15, 15 and 20 percent they get 77.292, 77.292 and 103.056, leaving 257.64 for
        /// the first.
        /// </summary>
        private static double[] ColumnWidths(PurchaseSheetTable table)
        {
            double[] widths = new double[table.Columns.Count];
            double fixedWidth = 0;
            for (int index = 1; index < widths.Length; index++)
            {
                widths[index] = table.Columns[index].WidthPercent * ContentWidth / 100;
                fixedWidth += widths[index];
            }

            widths[0] = ContentWidth - fixedWidth;
            return widths;
        }

        /// <summary>
        /// Draws a 22 point panel with headers fitted to each column less padding. The first column
        /// is always left aligned even when marked RightAligned.
        /// </summary>
        private void TableHeader(PurchaseSheetTable table, double[] widths)
        {
            Box(Margin, y, ContentWidth, 22, Panel);
            double x = Margin;
            for (int index = 0; index < table.Columns.Count; index++)
            {
                PurchaseSheetColumn column = table.Columns[index];
                string text = Fit(column.Header, 7.5, widths[index] - CellPad * 2);
                if (column.RightAligned && index > 0)
                {
                    TextRight(x + widths[index] - CellPad, y + 14.5, text, 7.5, true, Muted);
                }
                else
                {
                    Text(x + CellPad, y + 14.5, text, 7.5, true, Muted);
                }

                x += widths[index];
            }

            y += 22;
        }

        /// <summary>
        /// Adds a new page list, puts any status watermark as its first mark and resets the cursor
        /// to the top margin.
        /// </summary>
        private void StartPage()
        {
            marks = [];
            pages.Add(marks);
            if (sheet.StatusAsWatermark && sheet.Status.Length > 0)
            {
                marks.Add(new SheetWatermark(sheet.Status));
            }

            y = Margin;
        }

        /// <summary>
        /// Repeats the shop name and number under a thin rule, leaving the cursor at 70.
        /// </summary>
        private void ContinuationPage()
        {
            StartPage();
            Text(Margin, y + 10, sheet.ShopName, 10, true, Ink);
            TextRight(Right, y + 10, sheet.Number, 10, true, Ink);
            y += 18;
            Box(Margin, y, ContentWidth, 0.8, Ink);
            y += 12;
        }

        /// <summary>
        /// Empty strings add no mark, which is how an empty Fit result or empty field disappears.
        /// </summary>
        private void Text(double x, double baseline, string text, double size, bool bold, double grey)
        {
            if (text.Length > 0)
            {
                marks.Add(new SheetText(x, baseline, text, size, bold, grey));
            }
        }

        private void TextRight(double right, double baseline, string text, double size, bool bold, double grey) =>
            Text(right - Measure(text, size, bold), baseline, text, size, bold, grey);

        private void Box(double x, double top, double width, double height, double grey) =>
            marks.Add(new SheetBox(x, top, width, height, grey));
    }
}
