using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Interchange;

namespace TalroVia.Adapters.Hardware.Pdf;

/// <summary>
/// Renders an exported table as A4 PDF pages with the invoice writer: the title and filter summary
/// on the first page, the column headings repeated on every page, and a value wider than its column
/// wrapped between words onto more lines of its row.
/// Money and count columns are right-aligned. Text the standard faces cannot draw is counted.
/// </summary>
public sealed class PdfTableRenderer : ITableExportRenderer
{
    private const double PageWidth = 595;
    private const double PageHeight = 842;
    private const double Margin = 36;
    private const double RowHeight = 14;
    private const double TextSize = 8;

    /// <inheritdoc />
    public TableExportFormat Format => TableExportFormat.Pdf;

    /// <inheritdoc />
    public TableExportRendering Render(TableExport table)
    {
        ArgumentNullException.ThrowIfNull(table);
        // Each column is as wide as its widest heading or value. A table too wide for a portrait
        // page turns the page, and one too wide for that narrows only its widest columns, to one cap.
        double[] widths = [.. table.Columns.Select((heading, column) => 6 + table.Rows.Select(row => column < row.Count ? Width(row[column].Display, InvoiceFont.Regular) : 0)
            .Append(Width(heading.Header, InvoiceFont.Bold)).Max())];
        var (pageWidth, pageHeight) = widths.Sum() > PageWidth - (2 * Margin) ? (PageHeight, PageWidth) : (PageWidth, PageHeight);
        var cap = pageWidth - (2 * Margin);
        while (widths.Sum(width => Math.Min(width, cap)) > pageWidth - (2 * Margin))
        {
            cap--;
        }

        var spare = (pageWidth - (2 * Margin) - widths.Sum(width => Math.Min(width, cap))) / Math.Max(1, widths.Length);
        widths = [.. widths.Select(width => Math.Min(width, cap) + spare)];
        var bodyTop = Margin + 44;
        var rowsPerPage = Math.Max(1, (int)((pageHeight - bodyTop - Margin - RowHeight - 16) / RowHeight));
        // A page takes whole rows while their lines fit it.
        var lines = table.Rows.Select(row => row.Take(widths.Length).Select((cell, column) => Wrap(cell.Display, widths[column] - 6, InvoiceFont.Regular).Count).DefaultIfEmpty(1).Max()).ToList();
        var paged = new List<List<int>> { new() };
        for (int row = 0, used = 0; row < lines.Count; used += lines[row++])
        {
            if (paged[^1].Count > 0 && used + lines[row] > rowsPerPage) { paged.Add([]); used = 0; }
            paged[^1].Add(row);
        }

        var pageCount = paged.Count;

        var pages = new List<InvoicePage>(pageCount);
        for (var page = 0; page < pageCount; page++)
        {
            var marks = new List<InvoiceMark>();
            var y = Margin + 14;
            if (page == 0)
            {
                marks.Add(new InvoiceTextMark(Margin, y, table.Title, 14, InvoiceFont.Bold, InvoiceColour.Ink));
                if (table.FilterSummary.Length > 0)
                {
                    marks.Add(new InvoiceTextMark(Margin, y + 16, Fit(table.FilterSummary, pageWidth - (2 * Margin), 9, InvoiceFont.Regular),
                        9, InvoiceFont.Regular, InvoiceColour.Muted));
                }
            }

            y = bodyTop;
            marks.Add(new InvoiceBoxMark(Margin, y, pageWidth - (2 * Margin), RowHeight, InvoiceColour.Panel));
            for (var column = 0; column < table.Columns.Count; column++)
            {
                marks.Add(Cell(table.Columns[column].Header, widths, column, y, InvoiceFont.Bold, RightAligned(table.Columns[column].Kind)));
            }

            foreach (var index in paged[page])
            {
                var row = table.Rows[index];
                y += RowHeight;
                for (var column = 0; column < row.Count && column < table.Columns.Count; column++)
                {
                    var wrapped = Wrap(row[column].Display, widths[column] - 6, InvoiceFont.Regular);
                    marks.AddRange(wrapped.Select((line, at) => Cell(line, widths, column, y + (at * RowHeight), InvoiceFont.Regular, RightAligned(table.Columns[column].Kind))));
                }

                y += (lines[index] - 1) * RowHeight;
                marks.Add(new InvoiceBoxMark(Margin, y + RowHeight - 0.5, pageWidth - (2 * Margin), 0.5, InvoiceColour.Hairline));
            }

            if (table.PageFooter is { } footer)
            {
                marks.Add(new InvoiceTextMark(Margin, pageHeight - (Margin / 2), footer(page + 1, pageCount), TextSize,
                    InvoiceFont.Regular, InvoiceColour.Muted));
            }

            pages.Add(new InvoicePage(pageWidth, pageHeight, marks));
        }

        RenderedDocument rendered = PdfInvoiceRenderer.Render(pages);
        return new TableExportRendering(rendered.Payload, rendered.UnrepresentableCharacters);
    }

    private static bool RightAligned(TableCellKind kind) => kind is TableCellKind.Money or TableCellKind.Count;

    private static double Width(string text, InvoiceFont font) => HelveticaMetrics.Width(text, font) * TextSize / 1000.0;

    private static InvoiceTextMark Cell(string text, double[] widths, int column, double top, InvoiceFont font, bool right)
    {
        // Each cell keeps a small inset on both sides of its column.
        var room = widths[column] - 6;
        var fitted = Fit(text, room, TextSize, font);
        var x = Margin + widths.Take(column).Sum() + 3;
        if (right)
        {
            x += room - (HelveticaMetrics.Width(fitted, font) * TextSize / 1000.0);
        }

        return new InvoiceTextMark(x, top + RowHeight - 4, fitted, TextSize, font, InvoiceColour.Ink);
    }

    /// <summary>The text in lines no wider than the room, broken between words; a word wider than the room is cut.</summary>
    private static List<string> Wrap(string text, double room, InvoiceFont font)
    {
        var lines = new List<string> { string.Empty };
        foreach (var word in text.Split(' '))
        {
            var joined = lines[^1].Length == 0 ? word : lines[^1] + " " + word;
            if (lines[^1].Length == 0 || Width(joined, font) <= room) { lines[^1] = joined; } else { lines.Add(word); }
        }

        return [.. lines.Select(line => Fit(line, room, TextSize, font))];
    }

    /// <summary>The text, cut and marked with "..." when it is wider than the room at this size.</summary>
    private static string Fit(string text, double room, double size, InvoiceFont font)
    {
        if (HelveticaMetrics.Width(text, font) * size / 1000.0 <= room)
        {
            return text;
        }

        var length = text.Length;
        while (length > 0 && HelveticaMetrics.Width(text[..length] + "...", font) * size / 1000.0 > room)
        {
            length--;
        }

        return text[..length] + "...";
    }
}
