using System.Globalization;
using System.IO.Compression;
using System.Text;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Pdf;

/// <summary>
/// The small PDF engine the receipt, purchase-sheet and label writers share: numbered objects with
/// an optional stream each, a cross-reference table, literal strings in WinAnsi or ASCII, Flate
/// compression and one-bit images. No fonts are embedded; text uses the standard Type 1 faces.
/// </summary>
public static class PdfDocumentWriter
{
    /// <summary>
    /// Writes a whole file. Object n is <paramref name="objects"/>[n - 1]; object 1 must be the
    /// catalog. A stream, when present, follows its dictionary, which must already state its length.
    /// </summary>
    public static byte[] Assemble(IReadOnlyList<(string Dictionary, byte[]? Stream)> objects, int capacity = 4096, string version = "1.4")
    {
        ArgumentNullException.ThrowIfNull(objects);
        var file = new List<byte>(Math.Max(capacity, 256));
        var offsets = new int[objects.Count + 1];
        Append(file, "%PDF-" + version + "\n");
        // A binary marker tells transfer tools the file is binary.
        file.AddRange(new byte[] { 0x25, 0xe2, 0xe3, 0xcf, 0xd3, 0x0a });
        for (var index = 0; index < objects.Count; index++)
        {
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
            // Each entry is exactly 20 bytes.
            Append(file, FormattableString.Invariant($"{offsets[index]:D10} 00000 n \n"));
        }

        Append(file, FormattableString.Invariant($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{start}\n%%EOF\n"));
        return file.ToArray();
    }

    /// <summary>Compresses a stream body for <c>/Filter /FlateDecode</c> (zlib framing).</summary>
    public static byte[] Deflate(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(data);
        }

        return output.ToArray();
    }

    /// <summary>A number as a PDF operand: invariant digits, no exponent, at most four decimals.</summary>
    public static string Number(double value) =>
        Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>True for the invisible bidirectional controls, which carry no glyph and are left out of drawn text.</summary>
    public static bool IsDirectionalMark(char character) => character is
        '\u061C' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');

    /// <summary>
    /// The body of a literal string in WinAnsi for the standard Helvetica faces. A character
    /// without a WinAnsi code becomes '?' and is counted in <paramref name="unrepresentable"/>;
    /// directional marks are dropped. Every byte outside printable ASCII is written as an octal
    /// escape, so the result is plain ASCII.
    /// </summary>
    public static string EscapeWinAnsi(string text, ref int unrepresentable)
    {
        ArgumentNullException.ThrowIfNull(text);
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (IsDirectionalMark(character))
            {
                continue;
            }

            var code = HelveticaMetrics.WinAnsi(character);
            if (code is null)
            {
                unrepresentable++;
                code = (byte)'?';
            }

            AppendByte(builder, code.Value);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The body of a literal string in printable ASCII: anything else becomes '?' and is counted
    /// in <paramref name="unrepresentable"/>.
    /// </summary>
    public static string EscapeAscii(string text, ref int unrepresentable)
    {
        ArgumentNullException.ThrowIfNull(text);
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            if (character is < ' ' or > '~')
            {
                unrepresentable++;
                AppendByte(builder, (byte)'?');
                continue;
            }

            AppendByte(builder, (byte)character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// An image XObject for a monochrome bitmap: one bit a pixel, ink drawn black. With
    /// <paramref name="deflate"/> the rows are Flate-compressed.
    /// </summary>
    public static (string Dictionary, byte[]? Stream) OneBitImage(MonochromeBitmap image, bool deflate)
    {
        ArgumentNullException.ThrowIfNull(image);
        // A set bit is ink; the decode array maps it to black (DeviceGray 0).
        var rows = image.PackedRows.ToArray();
        var body = deflate ? Deflate(rows) : rows;
        var filter = deflate ? " /Filter /FlateDecode" : string.Empty;
        return (FormattableString.Invariant(
            $"<< /Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} /ColorSpace /DeviceGray /BitsPerComponent 1 /Decode [1 0]{filter} /Length {body.Length} >>"),
            body);
    }

    private static void AppendByte(StringBuilder builder, byte code)
    {
        switch (code)
        {
            case (byte)'(' or (byte)')' or (byte)'\\':
                builder.Append('\\').Append((char)code);
                break;
            case < 32 or > 126:
                builder.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
                break;
            default:
                builder.Append((char)code);
                break;
        }
    }

    private static void Append(List<byte> file, string text) => file.AddRange(Encoding.ASCII.GetBytes(text));
}
