using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Interchange;

namespace TalroVia.Adapters.Hardware.Pdf;

/// <summary>
/// Renders an exported table as A4 PDF pages with the invoice writer: the title and filter summary
/// on the first page, the column headings repeated on every page, and each cell cut to its column.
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
        var columns = Math.Max(1, table.Columns.Count);
        var columnWidth = (PageWidth - (2 * Margin)) / columns;
        var bodyTop = Margin + 44;
        var rowsPerPage = Math.Max(1, (int)((PageHeight - bodyTop - Margin - RowHeight - 16) / RowHeight));
        var pageCount = Math.Max(1, (table.Rows.Count + rowsPerPage - 1) / rowsPerPage);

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
                    marks.Add(new InvoiceTextMark(Margin, y + 16, Fit(table.FilterSummary, PageWidth - (2 * Margin), 9, InvoiceFont.Regular),
                        9, InvoiceFont.Regular, InvoiceColour.Muted));
                }
            }

            y = bodyTop;
            marks.Add(new InvoiceBoxMark(Margin, y, PageWidth - (2 * Margin), RowHeight, InvoiceColour.Panel));
            for (var column = 0; column < table.Columns.Count; column++)
            {
                marks.Add(Cell(table.Columns[column].Header, column, columnWidth, y, InvoiceFont.Bold, RightAligned(table.Columns[column].Kind)));
            }

            foreach (var row in table.Rows.Skip(page * rowsPerPage).Take(rowsPerPage))
            {
                y += RowHeight;
                for (var column = 0; column < row.Count && column < table.Columns.Count; column++)
                {
                    marks.Add(Cell(row[column].Display, column, columnWidth, y, InvoiceFont.Regular, RightAligned(table.Columns[column].Kind)));
                }

                marks.Add(new InvoiceBoxMark(Margin, y + RowHeight - 0.5, PageWidth - (2 * Margin), 0.5, InvoiceColour.Hairline));
            }

            if (table.PageFooter is { } footer)
            {
                marks.Add(new InvoiceTextMark(Margin, PageHeight - (Margin / 2), footer(page + 1, pageCount), TextSize,
                    InvoiceFont.Regular, InvoiceColour.Muted));
            }

            pages.Add(new InvoicePage(PageWidth, PageHeight, marks));
        }

        RenderedDocument rendered = PdfInvoiceRenderer.Render(pages);
        return new TableExportRendering(rendered.Payload, rendered.UnrepresentableCharacters);
    }

    private static bool RightAligned(TableCellKind kind) => kind is TableCellKind.Money or TableCellKind.Count;

    private static InvoiceTextMark Cell(string text, int column, double columnWidth, double top, InvoiceFont font, bool right)
    {
        // Each cell keeps a small inset on both sides of its column.
        var room = columnWidth - 6;
        var fitted = Fit(text, room, TextSize, font);
        var x = Margin + (column * columnWidth) + 3;
        if (right)
        {
            x += room - (HelveticaMetrics.Width(fitted, font) * TextSize / 1000.0);
        }

        return new InvoiceTextMark(x, top + RowHeight - 4, fitted, TextSize, font, InvoiceColour.Ink);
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
