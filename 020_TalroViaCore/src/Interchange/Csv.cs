/*
 * Converts between lists of string fields and comma-separated text in both directions. Row joins
 * fields with commas, passing each through Field, which adds quotes and doubles inner quotes only
 * when the value needs them. Read is a single-pass state machine over characters that builds the
 * current cell and row. It adds the row to the result at each line break that ends a non-blank
 * line, and again at the end of the text.
 */
using System.Text;

namespace TalroVia.Core.Interchange;

/// <summary>
/// The CSV conventions the product speaks: comma-separated fields, quoted
/// where needed, with doubled quotes inside quoted fields.
/// </summary>
public static class Csv
{
    /// <summary>
    /// Read skips this character only at position 0.
    /// </summary>
    public const char ByteOrderMark = '\uFEFF';

    public static string Row(IReadOnlyList<string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var line = new StringBuilder();
        for (var index = 0; index < fields.Count; index++)
        {
            if (index > 0) line.Append(',');
            line.Append(Field(fields[index]));
        }
        return line.ToString();
    }

    public static string Field(string? value)
    {
        // Null and empty both become an empty field, so reading the text back always gives "" for
        // either.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var text = value;
        // Leading or trailing whitespace also forces quotes, for example " a" is written as quoted
        // text.
        var quoted = text.Contains(',', StringComparison.Ordinal)
            || text.Contains('"', StringComparison.Ordinal)
            || text.Contains('\n', StringComparison.Ordinal)
            || text.Contains('\r', StringComparison.Ordinal)
            || char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1]);
        // Example: a"b becomes "a""b", which Read turns back into a"b.
        return quoted ? "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : text;
    }

    /// <summary>
    /// Reads a CSV document into rows of cells, tolerating quoting, embedded
    /// breaks, doubled quotes and a leading byte-order mark.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var rows = new List<IReadOnlyList<string>>();
        var cell = new StringBuilder();
        var row = new List<string>();
        var rowHasContent = false;
        var index = text.Length > 0 && text[0] == ByteOrderMark ? 1 : 0;
        var cellOpen = false;

        while (index < text.Length)
        {
            var ch = text[index];
            // Inside quotes, commas and line breaks are cell text. A lone quote closes quoting,
            // and later characters still append to the same cell.
            if (cellOpen)
            {
                if (ch == '"')
                {
                    if (index + 1 < text.Length && text[index + 1] == '"')
                    {
                        cell.Append('"');
                        index += 2;
                        continue;
                    }
                    cellOpen = false;
                    index++;
                    continue;
                }
                cell.Append(ch);
                index++;
                continue;
            }

            switch (ch)
            {
                // A quote opens quoting even in mid-cell: ab"c,d" reads as the single cell abc,d.
                case '"':
                    cellOpen = true;
                    // Marking content here lets a line holding only "" yield a row with one empty
                    // cell.
                    rowHasContent = true;
                    index++;
                    break;
                case ',':
                    row.Add(cell.ToString());
                    cell.Clear();
                    rowHasContent = true;
                    index++;
                    break;
                case '\n' or '\r':
                    // A \r\n pair counts as one break, while a lone \r or \n also ends the row.
                    if (ch == '\r' && index + 1 < text.Length && text[index + 1] == '\n') index++;
                    // Blank lines add no row, but "a," gives ["a", ""].
                    if (rowHasContent || cell.Length > 0 || row.Count > 0)
                    {
                        row.Add(cell.ToString());
                        rows.Add(row);
                        row = [];
                        cell.Clear();
                        rowHasContent = false;
                    }
                    index++;
                    break;
                default:
                    cell.Append(ch);
                    rowHasContent = true;
                    index++;
                    break;
            }
        }
        // Flushes a last line with no trailing break, including an unclosed quoted cell. Empty
        // text returns no rows.
        if (rowHasContent || cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
