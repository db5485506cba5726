using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange;

/// <summary>
/// Paid-tier <c>.xlsx</c> rendering, delegating the SpreadsheetML package to
/// the shared Core serialiser. Money and count columns, and any other cell
/// carrying a number, are written as typed numeric cells; the rest stay text.
/// </summary>
[EditionFeature(Feature.Xlsx)]
public sealed class XlsxTableRenderer : ITableExportRenderer
{
    /// <summary>Pixels per character used to turn column pixel widths into sheet widths.</summary>
    private const decimal PixelsPerCharacter = 7m;

    public TableExportFormat Format => TableExportFormat.Xlsx;

    public TableExportRendering Render(TableExport table)
    {
        ArgumentNullException.ThrowIfNull(table);

        // The header row goes first, hence the capacity of one more than the data rows.
        // Characters a sheet's XML cannot carry are left out of the text and counted.
        var dropped = 0;
        var rows = new List<IReadOnlyList<XlsxCell>>(table.Rows.Count + 1)
        {
            table.Columns.Select(column => new XlsxCell(Representable(column.Header, ref dropped), null, XlsxCellStyle.Header)).ToList(),
        };

        foreach (IReadOnlyList<TableExportCell> row in table.Rows)
        {
            var cells = new XlsxCell[table.Columns.Count];
            for (int index = 0; index < cells.Length; index++)
            {
                // A row shorter than the column list is padded with default cells, so every sheet
                // row has one cell per column; extra cells in a longer row are dropped.
                TableExportCell cell = index < row.Count ? row[index] : default;
                cells[index] = Cell(table.Columns[index].Kind, cell, ref dropped);
            }

            rows.Add(cells);
        }

        // A column of 70 pixels becomes 10 character units; a zero or negative width gives 0.
        decimal[] widths = table.Columns
            .Select(column => column.WidthPixels > 0 ? column.WidthPixels / PixelsPerCharacter : 0m)
            .ToArray();

        using var buffer = new MemoryStream();
        Xlsx.Write(buffer, new XlsxSheet(table.Title, widths, rows, table.MoneyDecimals));
        return new TableExportRendering(buffer.ToArray(), dropped);
    }

    /// <summary>
    /// A cell with no number falls back to its display text even in a money or count column; the
    /// column kind only picks the numeric style.
    /// </summary>
    private static XlsxCell Cell(TableCellKind kind, TableExportCell cell, ref int dropped) => (kind, cell.Number) switch
    {
        (TableCellKind.Money, { } money) => new XlsxCell(Value: money, Style: XlsxCellStyle.Money),
        (TableCellKind.Count, { } count) => new XlsxCell(Value: count, Style: XlsxCellStyle.Number),
        (_, { } number) => new XlsxCell(Value: number, Style: XlsxCellStyle.Plain),
        _ => new XlsxCell(Text: Representable(cell.Display, ref dropped)),
    };

    /// <summary>
    /// The text without the characters XML 1.0 cannot hold (control characters other than tab and
    /// line breaks, lone surrogates), adding how many were left out to <paramref name="dropped"/>.
    /// </summary>
    private static string? Representable(string? text, ref int dropped)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        System.Text.StringBuilder? kept = null;
        for (int index = 0; index < text.Length; index++)
        {
            char character = text[index];
            bool pair = char.IsHighSurrogate(character) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]);
            if (pair || System.Xml.XmlConvert.IsXmlChar(character))
            {
                kept?.Append(character);
                if (pair)
                {
                    kept?.Append(text[++index]);
                }

                continue;
            }

            kept ??= new System.Text.StringBuilder(text.Length).Append(text, 0, index);
            dropped++;
        }

        return kept?.ToString() ?? text;
    }
}
