using Avalonia.Media;

namespace TalroVia.Presentation.Fonts;

public static class AppFonts
{
    /// <summary>
    /// Each family name after the # must match the name inside the bundled font file, or the
    /// fallback does not resolve.
    /// </summary>
    private const string Root = "avares://TalroVia.Presentation/Assets/Fonts";
    public static FontFamily NastaliqUrdu { get; } =
        new($"{Root}#Noto Nastaliq Urdu");

    public static FontFamily NaskhArabic { get; } =
        new($"{Root}#Noto Naskh Arabic");

    /// <summary>
    /// Order matters: Nastaliq Urdu is tried before Naskh Arabic when the default font lacks a
    /// glyph.
    /// </summary>
    public static IReadOnlyList<FontFallback> Fallbacks { get; } =
        [
            new() { FontFamily = NastaliqUrdu },
            new() { FontFamily = NaskhArabic },
        ];
}
