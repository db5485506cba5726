using System.Text;

namespace TalroVia.Core.Interchange;

/// <summary>One sheet of a reference workbook, values only.</summary>
public sealed record TabularSheet(string Name, bool Hidden, IReadOnlyList<IReadOnlyList<string>> Rows);

/// <param name="Limit">The documented maximum that was exceeded; zero when nothing was.</param>
public sealed record TabularFileResult(
    IReadOnlyList<TabularSheet> Sheets,
    TabularRefusal Refusal,
    int Limit = 0);

/// <summary>Values-only reader for .xlsx reference workbooks and .csv references.</summary>
public static class TabularFile
{
    // Maximum Size of the workbook container the customer selects.
    public const long MaximumBytes = 10 * 1024 * 1024;
    // Maximum Rows per Workbook across its sheets, header rows included.
    public const int MaximumRows = 50_000;
    // Maximum Columns in the Widest Row of any Sheet.
    public const int MaximumColumns = 200;
    // Maximum ratio of extracted to submitted Bytes.
    public const int MaximumExpansionRatio = 50;
    // Maximum Shared Values and Inline Text Cells in the Workbook, combined.
    public const int MaximumCells = 5_000_000;
    private const int LineBreakAllowance = 200_000;

    public static TabularFileResult Read(string fileName, ReadOnlyMemory<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        var extension = Path.GetExtension(fileName);
        if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return XlsxReader.Read(bytes);
        }
        if (extension.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return ReadCsv(Path.GetFileNameWithoutExtension(fileName), bytes);
        }
        return Refused(TabularRefusal.Unsupported, 0);
    }

    /// <remarks>
    /// A refusal carries no sheets, only the reason and the limit involved.
    /// </remarks>
    internal static TabularFileResult Refused(TabularRefusal refusal, int limit)
    {
        return new TabularFileResult([], refusal, limit);
    }

    private static TabularFileResult ReadCsv(string name, ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length == 0)
        {
            return Refused(TabularRefusal.Unreadable, 0);
        }
        if (bytes.Length > MaximumBytes)
        {
            // Fits in int: ten mebibytes is 10,485,760.
            return Refused(TabularRefusal.TooLarge, (int)MaximumBytes);
        }
        // Bound the work before handing the document to the parser. Counting
        // line breaks over-approximates the rows (quotes can swallow them, a
        // \r\n pair counts on both sides), so only a document far beyond the
        // row limit is refused here; the parser decides the rest.
        var document = bytes.Span;
        // Taking the larger count means \r\n counts once and bare \r or \n files are still
        // bounded; 200,000 is four times the row limit.
        var lineBreaks = Math.Max(document.Count((byte)'\n'), document.Count((byte)'\r'));
        if (lineBreaks > LineBreakAllowance)
        {
            // Reported as the row limit, not the allowance, so the user sees the documented
            // figure.
            return Refused(TabularRefusal.TooManyRows, MaximumRows);
        }
        // Rows are counted after parsing, so a record spanning lines counts once.
        var rows = Csv.Read(Decode(document));
        if (rows.Count > MaximumRows)
        {
            return Refused(TabularRefusal.TooManyRows, MaximumRows);
        }
        // Columns are checked per row; ragged rows are accepted if none exceeds the limit.
        foreach (var row in rows)
        {
            if (row.Count > MaximumColumns)
            {
                return Refused(TabularRefusal.TooManyColumns, MaximumColumns);
            }
        }
        return new TabularFileResult(
            [new TabularSheet(string.IsNullOrWhiteSpace(name) ? "Sheet1" : name, false, rows)],
            TabularRefusal.None, 0);
    }

    // Try strict UTF-8 first; a byte sequence that is not valid UTF-8 falls
    // back to Windows-1252, resolved at run time, or Latin-1 where the
    // platform has no such code page.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // Throwing on invalid bytes is what triggers the fallback; a lenient decoder would
            // insert replacement characters instead.
            return StrictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // The provider is asked directly, so no global encoding registration is needed.
            var fallback = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
            return fallback.GetString(bytes);
        }
    }
}
