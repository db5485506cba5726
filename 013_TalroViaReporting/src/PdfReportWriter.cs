using System.Globalization;
using System.Text;
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Support;

namespace TalroVia.Reporting;

/// <summary>
/// Writes a report as a PDF with no native dependency — the file is assembled directly from
/// object and cross-reference entries.
/// </summary>
/// <remarks>
/// <para>
/// The font is Courier, whose glyphs advance by a fixed width. That single fact is what makes it possible
/// to write this without a PDF dependency: a report column can be padded to a character count and guaranteed to
/// line up on the page, which a proportional face cannot. Text is written under WinAnsi, whose upper half
/// Courier draws ("–", "·", "é"); a character WinAnsi lacks is substituted per character rather than failing the export.
/// </para>
/// <para>
/// The coverage statement follows the title on the first page, and the Telmezo signature closes every
/// page at the lower edge.
/// </para>
/// </remarks>
[EditionFeature(Feature.PdfExport)]
public sealed class PdfReportWriter : IReportWriter
{
    // A4 in points.
    private static readonly decimal PageWidth = 595.28m;
    private static readonly decimal PageHeight = 841.89m;
    private static readonly decimal Margin = 36m;
    private static readonly decimal BodySize = 8m;
    private static readonly decimal HeadingSize = 9m;
    private static readonly decimal LineHeight = 11.5m;
    private static readonly decimal CourierAdvanceRatio = 0.6m;

    /// <inheritdoc />
    public ReportFormat Format => ReportFormat.Pdf;
    /// <inheritdoc />
    public string Extension => ".pdf";

    /// <inheritdoc />
    public void Write(ReportSheet sheet, Stream destination, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(destination);

        // Courier advances by 60% of the size, so the printable width at this size fits a fixed number of
        // characters regardless of what the content contains: 523.28 / 4.8 ≈ 109.
        var usable = PageWidth - (Margin * 2);
        var characters = Widths(sheet, (int)(usable / (BodySize * CourierAdvanceRatio)));
        var pages = Paginate(sheet, characters, progress, cancellationToken);
        var file = Assemble(pages);
        destination.Write(file, 0, file.Length);
        destination.Flush();
    }

    /// <summary>
    /// Each column is as wide as its longest text and a space, so names stay whole. When the columns are wider
    /// than the page together, those above an equal share split what the narrower ones leave, and are cut.
    /// </summary>
    private static int[] Widths(ReportSheet sheet, int capacity)
    {
        var widths = new int[Math.Max(sheet.Headings.Count, 1)];
        var rows = sheet.Body.Select(static row => row.Values.Select(static cell => cell.Text))
            .Append(sheet.Headings.Select(static column => column.Heading))
            .Append(sheet.Totals?.Values.Select(static cell => cell.Text) ?? []);
        foreach (var row in rows)
        {
            var index = 0;
            foreach (var text in row)
            {
                var column = Math.Min(index++, widths.Length - 1);
                widths[column] = Math.Max(widths[column], (text?.Length ?? 0) + 1);
            }
        }

        var fair = capacity / widths.Length;
        if (widths.Sum() <= capacity || widths.All(width => width > fair))
        {
            return widths.Sum() <= capacity ? widths : [.. widths.Select(_ => fair)];
        }

        var share = Math.Max((capacity - widths.Where(width => width <= fair).Sum()) / widths.Count(width => width > fair), 2);
        return [.. widths.Select(width => width <= fair ? width : Math.Min(width, share))];
    }

    private static List<string> Paginate(
        ReportSheet sheet, int[] characters,
        IProgress<int>? progress, CancellationToken cancellationToken)
    {
        var pages = new List<string>();
        var page = new StringBuilder();
        var y = PageHeight - Margin;

        void Line(string text, decimal size)
        {
            page.Append("BT /F1 ").Append(Number(size)).Append(" Tf 1 0 0 1 ")
                .Append(Number(Margin)).Append(' ').Append(Number(y)).Append(" Tm (")
                .Append(Escape(text)).Append(") Tj ET\n");
            y -= LineHeight;
        }

        void Break()
        {
            pages.Add(page.ToString());
            page.Clear();
            y = PageHeight - Margin;
            // The headings are repeated so each page is readable on its own once a report is printed and separated.
            Line(Row(sheet.Headings.Select(static column => column.Heading), characters), BodySize);
        }

        Line(sheet.Title, HeadingSize);
        foreach (var coverage in sheet.Coverage)
        {
            Line(coverage, BodySize);
        }

        Line(sheet.GeneratedAtText, BodySize);
        // This skips one blank line between the generation time and the heading row.
        y -= LineHeight;
        // The heading row takes the body's size, so its columns stand over the rows' columns.
        Line(Row(sheet.Headings.Select(static column => column.Heading), characters), BodySize);

        var written = 0;
        foreach (var row in sheet.Body)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A line is written only while at least one line height remains above the bottom
            // margin; otherwise the page is closed and the headings start the next one.
            if (y < (Margin + LineHeight))
            {
                Break();
            }

            Line(Row(row.Values.Select(static cell => cell.Text), characters), BodySize);
            progress?.Report(++written);
        }

        if (sheet.Totals is { } totals)
        {
            if (y < (Margin + LineHeight))
            {
                Break();
            }

            Line(Row(totals.Values.Select(static cell => cell.Text), characters), BodySize);
        }

        foreach (var warning in sheet.Warnings)
        {
            if (y < (Margin + LineHeight))
            {
                Break();
            }

            Line(warning, BodySize);
        }

        // The last page is always added, even when it holds only the heading row, so the document
        // never has zero pages.
        pages.Add(page.ToString());
        return pages;
    }

    private static string Row(IEnumerable<string?> cells, int[] widths)
    {
        var row = new StringBuilder();
        var index = 0;
        foreach (var cell in cells)
        {
            var characters = widths[Math.Min(index++, widths.Length - 1)];
            var text = cell ?? string.Empty;
            // Truncate rather than overflowing, so a long value cannot shear the column of every row below it.
            if (text.Length > characters - 1)
            {
                // With room for an ellipsis the value keeps characters - 2 characters plus '…',
                // leaving at least one padding space before the next column. Escape writes the
                // ellipsis as WinAnsi's own.
                text = characters > 2 ? text[..(characters - 2)] + '…' : text[..Math.Max(characters - 1, 0)];
            }

            row.Append(text.PadRight(characters));
        }

        // Trailing padding on the last column is trimmed; it adds nothing visible.
        return row.ToString().TrimEnd();
    }

    /// <summary>
    /// Escapes text for a PDF literal string and maps each character outside ASCII to a substitute rather than
    /// rejecting the sheet.
    /// </summary>
    private static string Escape(string text)
    {
        var result = new StringBuilder(text.Length + 8);
        foreach (var character in text)
        {
            if (character is '(' or ')' or '\\')
            {
                result.Append('\\').Append(character);
                continue;
            }

            // WinAnsi's upper half is written as an octal escape, so the content stream stays pure ASCII
            // for Encoding.ASCII; a character WinAnsi lacks becomes '?'.
            var code = character < 128 ? character : WinAnsi.IndexOf(character) is var at and >= 0 ? 128 + at : '?';
            result.Append(code < 128 ? ((char)code).ToString() : "\\" + Convert.ToString(code, 8));
        }

        return result.ToString();
    }

    /// <summary>WinAnsi's characters from code 128 to 255, in order; U+FFFD marks codes it leaves unused.</summary>
    private static readonly string WinAnsi =
        "€\uFFFD‚ƒ„…†‡ˆ‰Š‹Œ\uFFFDŽ\uFFFD\uFFFD‘’“”•–—˜™š›œ\uFFFDžŸ"
        + new string([.. Enumerable.Range(160, 96).Select(static code => (char)code)]);

    /// <summary>
    /// Assembles the file with an absolute cross-reference table.
    /// </summary>
    private static byte[] Assemble(List<string> pages)
    {
        var count = pages.Count;
        // Object 1 is the catalog, 2 the page tree, then a page and a content stream per page, then the one font.
        var firstPage = 3;
        // Pages are numbered from 3, contents follow all pages, and the font comes last, so each
        // page dictionary can refer to objects not yet written.
        var firstContent = firstPage + count;
        var font = firstContent + count;
        var objects = new List<(string Dictionary, byte[]? Stream)>
        {
            ("<< /Type /Catalog /Pages 2 0 R >>", null),
            (FormattableString.Invariant($"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, count).Select(index => FormattableString.Invariant($"{firstPage + index} 0 R")))}] /Count {count} >>"), null)
        };

        for (var index = 0; index < count; index++)
        {
            objects.Add((
                FormattableString.Invariant(
                    $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Number(PageWidth)} {Number(PageHeight)}] ")
                + FormattableString.Invariant($"/Resources << /Font << /F1 {font} 0 R >> >> /Contents {firstContent + index} 0 R >>"),
                null));
        }

        foreach (var page in pages)
        {
            // The credit line is appended here, so the length written in the dictionary counts it;
            // building the length from the page text alone would misstate the stream.
            var content = Encoding.ASCII.GetBytes(page + PoweredBy());
            objects.Add((FormattableString.Invariant($"<< /Length {content.Length} >>"), content));
        }

        objects.Add(("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>", null));

        var file = new List<byte>(4096);
        var offsets = new int[objects.Count + 1];
        Append(file, "%PDF-1.4\n");
        // A binary marker tells transfer tools the file is binary and must not be altered in transit.
        file.AddRange(new byte[] { 0x25, 0xe2, 0xe3, 0xcf, 0xd3, 0x0a });
        for (var index = 0; index < objects.Count; index++)
        {
            // Offsets are byte positions from the start of the file, so the marker bytes above
            // must be written before any object; index 0 stays unused for the free entry.
            offsets[index + 1] = file.Count;
            var (dictionary, stream) = objects[index];
            Append(file, FormattableString.Invariant($"{index + 1} 0 obj\n"));
            Append(file, dictionary);
            Append(file, "\n");
            if (stream is not null)
            {
                Append(file, "stream\n");
                file.AddRange(stream);
                Append(file, "\nendstream\n");
            }

            Append(file, "endobj\n");
        }

        var start = file.Count;
        Append(file, FormattableString.Invariant($"xref\n0 {objects.Count + 1}\n"));
        Append(file, "0000000000 65535 f \n");
        for (var index = 1; index <= objects.Count; index++)
        {
            // Each cross-reference entry must be exactly 20 bytes, so the offset is zero-padded to
            // ten digits and the line ends with a space before the newline.
            Append(file, FormattableString.Invariant($"{offsets[index]:D10} 00000 n \n"));
        }

        Append(file, FormattableString.Invariant($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{start}\n%%EOF\n"));
        return file.ToArray();
    }

    /// <summary>
    /// The Telmezo signature, written as a trailing content line at the lower edge of every page.
    /// </summary>
    private static string PoweredBy()
    {
        var text = TelmeZoSupport.PoweredByLine;
        // Centred on the page rather than left at the margin, grey so it reads as credit and never as record content.
        var x = Number((PageWidth - (text.Length * 7m * 0.6m)) / 2m);
        return FormattableString.Invariant(
            $"0.5 g BT /F1 {Number(7m)} Tf 1 0 0 1 {x} {Number(22m)} Tm ({text}) Tj ET 0 g\n");
    }

    /// <summary>
    /// Invariant culture keeps a decimal point rather than a comma, which would break the operands;
    /// at most two decimals are written.
    /// </summary>
    private static string Number(decimal value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    private static void Append(List<byte> file, string text) =>
        file.AddRange(Encoding.ASCII.GetBytes(text));
}
