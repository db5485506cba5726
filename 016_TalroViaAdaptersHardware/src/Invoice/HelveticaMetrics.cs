using System.Text;

namespace TalroVia.Adapters.Hardware.Invoice;

/// <summary>
/// Advance widths of the standard Helvetica and Helvetica-Bold faces, in thousandths of an em,
/// and the WinAnsi code each character is drawn with. Widths follow the faces' published metrics
/// for printable ASCII; an accented Latin letter takes its base letter's width, and anything
/// else the faces carry takes a typical figure width.
/// </summary>
public static class HelveticaMetrics
{
    // Printable ASCII, space (32) to tilde (126).
    private static readonly short[] Regular =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];

    private static readonly short[] Bold =
    [
        278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611,
        975, 722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 333, 278, 333, 584, 556,
        333, 556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611,
        611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500, 389, 280, 389, 584,
    ];

    // The WinAnsi codes 128 to 159, which differ from Latin-1; zero marks an unused code.
    private static readonly char[] High =
    [
        '\u20AC', '\0', '\u201A', '\u0192', '\u201E', '\u2026', '\u2020', '\u2021',
        '\u02C6', '\u2030', '\u0160', '\u2039', '\u0152', '\0', '\u017D', '\0',
        '\0', '\u2018', '\u2019', '\u201C', '\u201D', '\u2022', '\u2013', '\u2014',
        '\u02DC', '\u2122', '\u0161', '\u203A', '\u0153', '\0', '\u017E', '\u0178',
    ];

    /// <summary>The WinAnsi code for <paramref name="character"/>, or null when the faces cannot draw it.</summary>
    public static byte? WinAnsi(char character)
    {
        if (character is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF')
        {
            return (byte)character;
        }

        var index = Array.IndexOf(High, character);
        return character != '\0' && index >= 0 ? (byte)(128 + index) : null;
    }

    /// <summary>The advance width of <paramref name="text"/> in thousandths of an em.</summary>
    public static int Width(string text, InvoiceFont font)
    {
        ArgumentNullException.ThrowIfNull(text);
        var table = font == InvoiceFont.Bold ? Bold : Regular;
        var total = 0;
        foreach (var character in text)
        {
            total += Width(character, table, font == InvoiceFont.Bold);
        }

        return total;
    }

    private static int Width(char character, short[] table, bool bold)
    {
        if (character is >= ' ' and <= '~')
        {
            return table[character - ' '];
        }

        switch (character)
        {
            case '\u00A0': return 278;
            case '\u2014' or '\u2026' or '\u2030' or '\u00C6' or '\u0152': return 1000;
            case '\u2022': return 350;
            case '\u2018' or '\u2019' or '\u201A': return bold ? 278 : 222;
            case '\u201C' or '\u201D' or '\u201E': return bold ? 500 : 333;
            case '\u00A9' or '\u00AE': return 737;
            case '\u00B0': return 400;
            case '\u00E6' or '\u0153': return 889;
        }

        // An accented Latin letter measures as its base letter.
        var decomposed = character.ToString().Normalize(NormalizationForm.FormD);
        if (decomposed.Length > 1 && decomposed[0] is >= ' ' and <= '~')
        {
            return table[decomposed[0] - ' '];
        }

        return IsMark(character) ? 0 : 556;
    }

    private static bool IsMark(char character) =>
        char.GetUnicodeCategory(character) is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.Format;
}
