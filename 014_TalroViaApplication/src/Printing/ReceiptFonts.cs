using System.Collections.ObjectModel;

namespace TalroVia.Application.Printing;

/// <summary>
/// The fonts a receipt can be set in, as the tokens they are stored under, in the order Settings offers them.
/// </summary>
/// <remarks>
/// <see cref="TextFonts"/> and <see cref="TextTokens"/> run in step by index, as do <see cref="NameFonts"/> and <see cref="NameTokens"/>.
/// </remarks>
public static class ReceiptFonts
{
    /// <summary>The token for the printer's own face.</summary>
    public const string PrinterToken = "printer";

    /// <summary>The token <paramref name="font"/> is stored under, for a text setting.</summary>
    public static string Token(ReceiptTextFont font) => TextTokens[TextFonts.Contains(font) ? (int)font : 0];

    /// <summary>The token <paramref name="font"/> is stored under, for a name setting.</summary>
    public static string Token(ReceiptNameFont font) => NameTokens[NameFonts.Contains(font) ? (int)font : 0];

    /// <summary>Which text font <paramref name="token"/> names, or <see cref="ReceiptTextFont.Printer"/> for one this build does not know.</summary>
    public static ReceiptTextFont ParseText(string? token)
    {
        // A null token is read as an empty one, which no list holds, so it falls back to the
        // printer's own face like any unknown token.
        int index = IndexOf(TextTokens, token ?? string.Empty);
        if (index < 0)
        {
            // An unknown token, perhaps saved by a build that knows more fonts, falls back to the
            // printer's face instead of failing, so an old setting still prints.
            return ReceiptTextFont.Printer;
        }

        // The index found in TextTokens picks the font from TextFonts, so the two lists must keep
        // the same order and length; adding a font means adding it at the same place in both.
        return TextFonts[index];
    }

    /// <summary>Which name font <paramref name="token"/> names, or <see cref="ReceiptNameFont.Printer"/> for one this build does not know.</summary>
    public static ReceiptNameFont ParseName(string? token)
    {
        // Same fallback as for text fonts: null and unknown tokens both end at the printer's face.
        int index = IndexOf(NameTokens, token ?? string.Empty);
        if (index < 0)
        {
            return ReceiptNameFont.Printer;
        }

        // NameTokens and NameFonts run in step by index, as the text lists do.
        return NameFonts[index];
    }

    /// <summary>Whether a receipt of <paramref name="style"/> lets the text font be chosen. All but Boxed do.</summary>
    public static bool OffersTextFont(ReceiptStyle style) => style != ReceiptStyle.Boxed;

    /// <summary>Whether a receipt of <paramref name="style"/> lets the name font be chosen.</summary>
    public static bool OffersNameFont(ReceiptStyle style) => style is ReceiptStyle.Minimal or ReceiptStyle.Standard or ReceiptStyle.TaxColumn;

    /// <summary>The index of <paramref name="token"/> in <paramref name="tokens"/>, or -1 for one it does not hold.</summary>
    private static int IndexOf(this IReadOnlyList<string> tokens, string token)
    {
        for (int index = 0; index < tokens.Count; index++)
        {
            // The match is ordinal and case-sensitive, so "Lora" is not "lora" and falls back to
            // the printer's face.
            if (string.Equals(tokens[index], token, StringComparison.Ordinal))
            {
                return index;
            }
        }

        // -1 is the not-found signal both parse methods test for.
        return -1;
    }

    /// <summary>The text-font tokens in the order <see cref="TextFonts"/> lists the fonts, first the printer itself.</summary>
    public static IReadOnlyList<string> TextTokens { get; } = new ReadOnlyCollection<string>(
    [
        PrinterToken,
        "jetbrains-mono",
        "chivo-mono",
        "martian-mono",
        "geist-mono",
        "fragment-mono",
    ]);

    /// <summary>The name-font tokens in the order <see cref="NameFonts"/> lists the fonts, first the printer itself.</summary>
    public static IReadOnlyList<string> NameTokens { get; } = new ReadOnlyCollection<string>(
    [
        PrinterToken,
        "poppins",
        "merriweather",
        "lora",
        "source-serif",
        "montserrat",
    ]);

    /// <summary>The text fonts in the order Settings lists them, first the printer itself.</summary>
    public static IReadOnlyList<ReceiptTextFont> TextFonts { get; } = new ReadOnlyCollection<ReceiptTextFont>(
    [
        ReceiptTextFont.Printer,
        ReceiptTextFont.JetBrainsMono,
        ReceiptTextFont.ChivoMono,
        ReceiptTextFont.MartianMono,
        ReceiptTextFont.GeistMono,
        ReceiptTextFont.FragmentMono,
    ]);

    /// <summary>The name fonts in the order Settings lists them, first the printer itself.</summary>
    public static IReadOnlyList<ReceiptNameFont> NameFonts { get; } = new ReadOnlyCollection<ReceiptNameFont>(
    [
        ReceiptNameFont.Printer,
        ReceiptNameFont.Poppins,
        ReceiptNameFont.Merriweather,
        ReceiptNameFont.Lora,
        ReceiptNameFont.SourceSerif,
        ReceiptNameFont.Montserrat,
    ]);
}
