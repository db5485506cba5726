using Avalonia.Media;

namespace TalroVia.Presentation.Fonts;

public static class AppFonts
{
    /// <summary>
    /// Each family name after the # must match the name inside the bundled font file, or the
    /// fallback does not resolve.
    /// </summary>
    private const string Root = "avares://TalroVia.Presentation/Assets/Fonts";

    /// <summary>
    /// Avalonia 12 throws when a family named for a control cannot be found, so each family ends
    /// in the default font: with no bundled file the text still draws, in the system's font.
    /// </summary>
    private const string OrDefault = ", $Default";

    public static FontFamily NastaliqUrdu { get; } =
        new($"{Root}#Noto Nastaliq Urdu{OrDefault}");

    public static FontFamily NaskhArabic { get; } =
        new($"{Root}#Noto Naskh Arabic{OrDefault}");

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
