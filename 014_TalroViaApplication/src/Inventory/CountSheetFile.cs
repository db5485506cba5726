using System.Globalization;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Interchange;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory;

/// <summary>One line a counter takes the floor with.</summary>
/// <param name="BatchLabel">
/// Empty against a line that is not tracked by batch.
/// </param>
/// <param name="Barcode">
/// Printed on the sheet so a counter can find a product from its label. Empty
/// against a product carrying none.
/// </param>
[EditionFeature(Feature.EnterpriseInventory)]
public readonly record struct CountSheetLine(
    string Code,
    string ProductName,
    string UnitCode,
    Quantity Expected,
    string BatchLabel = "",
    string Barcode = "");

/// <summary>One row read back from a filled sheet.</summary>
/// <param name="RowNumber">For a report that wants to point at a row.</param>
/// <param name="BatchLabel">Empty against a row that is not by lot.</param>
[EditionFeature(Feature.EnterpriseInventory)]
public readonly record struct CountFileRow(
    string Code,
    decimal Counted,
    int RowNumber,
    string BatchLabel = "");

/// <summary>The sheet a stock count is taken on.</summary>
/// <remarks>
/// A COUNTED COLUMN BLANK MEANS NOT COUNTED. A counter fills in what they see
/// and leaves the rest empty, and the difference between leaving a row empty
/// and writing 0 in it is the difference between "I didn't look" and "I looked
/// and there are none", so the two are kept apart really differently: an empty
/// cell is set aside, and a cell holding 0 is read as a zero count.
/// </remarks>
[EditionFeature(Feature.EnterpriseInventory)]
public static class CountSheetFile
{
    /// <summary>The column a counter reads a product's code from.</summary>
    public const string CodeColumn = "code";
    /// <summary>The column a counter writes what they counted into.</summary>
    public const string CountedColumn = "counted";
    /// <summary>The barcode, for a counter with a scanner.</summary>
    public const string BarcodeColumn = "barcode";
    /// <summary>The product's name, there so the code is checkable.</summary>
    public const string ProductColumn = "product";
    /// <summary>The unit the count is taken in.</summary>
    public const string UnitColumn = "unit";
    /// <summary>Which batch the line is.</summary>
    public const string BatchColumn = "batch";
    /// <summary>What the stock on file says, when the sheet shows it.</summary>
    public const string ExpectedColumn = "expected";

    /// <summary>Writes a sheet with the lines and a column to fill in.</summary>
    public static string Write(
        IReadOnlyList<CountSheetLine> lines,
        bool includeExpected)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var text = new StringBuilder();
        // The byte order mark lets a spreadsheet program open the file as UTF-8, so product names
        // keep their accents.
        text.Append('\uFEFF');
        text.Append(Csv.Row(HeaderOf(includeExpected))).Append('\n');
        foreach (var line in lines)
        {
            // The order here must match HeaderOf. Code, barcode, batch, product, unit and then
            // expected, so that each value sits under its own header.
            var values = new List<string>(7)
            {
                line.Code,
                line.Barcode,
                line.BatchLabel,
                line.ProductName,
                line.UnitCode,
            };
            if (includeExpected)
            {
                // Machine formatting keeps the expected figure readable by the invariant parse,
                // whatever culture the file is opened in.
                values.Add(ValueFormat.Machine(line.Expected));
            }
            // The counted cell is always written empty and always last, so a counter never sees a
            // value already filled in.
            values.Add(string.Empty);
            text.Append(Csv.Row(values)).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>Reads a filled sheet back.</summary>
    public static CountFileReadResult Read(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var rows = Csv.Read(text);
        if (rows.Count == 0)
        {
            // A file with no rows at all gives no row to point at, so it reports row 0.
            return CountFileReadResult.Faulted(CountFileVerdict.Empty, 0);
        }

        var header = rows[0];
        var codeColumn = IndexOf(header, CodeColumn);
        var countedColumn = IndexOf(header, CountedColumn);
        var batchColumn = IndexOf(header, BatchColumn);
        // Batch is optional, so a sheet without that column still reads. Code and counted are
        // required.
        if (codeColumn < 0 || countedColumn < 0)
        {
            return CountFileReadResult.Faulted(CountFileVerdict.NoHeader, 1);
        }

        var filled = new List<CountFileRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var r = 1; r < rows.Count; r++)
        {
            var row = rows[r];
            // Row numbers are one-based, with the header as row 1, so the first data row reports
            // as 2.
            var rowNumber = r + 1;
            var code = At(row, codeColumn).Trim();
            var counted = At(row, countedColumn).Trim();
            var batch = batchColumn < 0 ? string.Empty : At(row, batchColumn).Trim();
            if (code.Length == 0)
            {
                // A filled count with no code is read as an accident rather
                // than skipped: 40 written against the wrong product and then
                // adjusted in would silently move stock.
                if (counted.Length != 0)
                {
                    return CountFileReadResult.Faulted(
                        CountFileVerdict.MissingCode, rowNumber);
                }
                continue;
            }
            // The key is code plus batch, joined by a unit-separator character. The same code can
            // then appear once for each batch, and "AB"+"C" never matches "A"+"BC". Codes compare
            // without regard to case. Duplicates are checked before the blank test, so even an
            // uncounted repeat is refused.
            if (!seen.Add(code + "\u001F" + batch))
            {
                return CountFileReadResult.Faulted(
                    CountFileVerdict.DuplicateCode, rowNumber, code);
            }
            if (counted.Length == 0)
            {
                // A blank count is a line not counted, which is not the same
                // as a count of zero, and must not be reported as one.
                continue;
            }
            // Only an invariant format is accepted, with no exponent and no currency. For example,
            // "1,234.5" reads as 1234.5.
            if (!decimal.TryParse(counted, NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out var amount))
            {
                return CountFileReadResult.Faulted(
                    CountFileVerdict.UnreadableQuantity, rowNumber, code);
            }
            // Zero is a real count, so it passes. Only values below zero are refused.
            if (amount < 0)
            {
                return CountFileReadResult.Faulted(
                    CountFileVerdict.NegativeQuantity, rowNumber, code);
            }
            filled.Add(new CountFileRow(code, amount, rowNumber, batch));
        }

        // A sheet with every count left blank counts as empty, not as a file of zero counts.
        return filled.Count == 0
            ? CountFileReadResult.Faulted(CountFileVerdict.Empty, 0)
            : new CountFileReadResult(CountFileVerdict.Read, filled);
    }

    /// <summary>The header row of a sheet.</summary>
    public static IReadOnlyList<string> HeaderOf(bool includeExpected) =>
        includeExpected
            ? new[]
            {
                CodeColumn, BarcodeColumn, BatchColumn, ProductColumn,
                UnitColumn, ExpectedColumn, CountedColumn,
            }
            : new[]
            {
                CodeColumn, BarcodeColumn, BatchColumn, ProductColumn,
                UnitColumn, CountedColumn,
            };

    private static int IndexOf(IReadOnlyList<string> header, string column)
    {
        for (var c = 0; c < header.Count; c++)
        {
            // Header names are trimmed and compared without regard to case, and the first match
            // wins.
            if (string.Equals(header[c].Trim(), column,
                StringComparison.OrdinalIgnoreCase))
            {
                return c;
            }
        }
        return -1;
    }

    /// <summary>
    /// A short row, or a column that does not exist, reads as an empty cell instead of throwing.
    /// </summary>
    private static string At(IReadOnlyList<string> row, int index) =>
        index < 0 || index >= row.Count ? string.Empty : row[index];
}
