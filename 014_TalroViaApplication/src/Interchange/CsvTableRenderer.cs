using System.Globalization;
using System.Text;

using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange;

/// <summary>Writes a table export as UTF-8 CSV with a byte-order mark.</summary>
[EditionFeature(Feature.Exports)]
public sealed class CsvTableRenderer : ITableExportRenderer
{
	public TableExportFormat Format => TableExportFormat.Csv;

	public TableExportRendering Render(TableExport table)
	{
		ArgumentNullException.ThrowIfNull(table);

		StringBuilder text = new();
		// The byte-order mark lets spreadsheet programs detect UTF-8 instead of guessing a local
		// code page.
		text.Append('\uFEFF');
		// Headers are guarded too, since they are free text as well.
		text.Append(Csv.Row(table.Columns.Select(column => Guarded(column.Header)).ToArray())).Append("\r\n");

		foreach (IReadOnlyList<TableExportCell> row in table.Rows)
		{
			string[] fields = new string[table.Columns.Count];

			// Every row gets exactly as many fields as there are columns, so the grid stays
			// rectangular.
			for (int index = 0; index < fields.Length; index++)
			{
				// A short row is padded with default cells, which have no number and no text and
				// so write as empty fields. Cells beyond the column count are dropped.
				TableExportCell cell = index < row.Count ? row[index] : default;

				fields[index] = Field(cell);
			}

			text.Append(Csv.Row(fields)).Append("\r\n");
		}

		return new TableExportRendering(Encoding.UTF8.GetBytes(text.ToString()), 0);
	}

	/// <summary>Numbers by value in the invariant culture — a decimal separator inside a column is a column break handed back by the next machine over.</summary>
	private static string Field(TableExportCell cell)
	{
		// Only numeric cells skip the guard. A negative number such as -5 stays a number rather
		// than turning into text.
		return cell.Number is { } value ? value.ToString(CultureInfo.InvariantCulture) : Guarded(cell.Display);
	}

	/// <summary>Neutralises a free-text cell: text that opens with <c>=</c>, <c>+</c>, <c>-</c> or <c>@</c> is a formula in a spreadsheet that opens the file, so it is prefixed with an apostrophe.</summary>
	private static string Guarded(string? text)
	{
		// Only the first character is tested. The apostrophe is added before Csv.Row applies any
		// quoting.
		return text is { Length: > 0 } && text[0] is '+' or '-' or '=' or '@' ? "'" + text : text ?? string.Empty;
	}
}
