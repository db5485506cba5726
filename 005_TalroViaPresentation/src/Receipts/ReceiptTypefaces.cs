using Avalonia.Media;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// The faces a receipt is drawn in when it is printed as a picture: the shop-name and line faces
/// the receipt design offers, by family name (the machine's own copy, else the nearest face it
/// has), and the program's own face for its footer line. The printer's own font has no face here:
/// that text is sent as text.
/// </summary>
[EditionFeature(Feature.ReceiptPrinting)]
public static class ReceiptTypefaces
{
    /// <summary>The program's own face, shipped with it (Avalonia.Fonts.Inter).</summary>
    public static FontFamily TalroViaLine { get; } = new("fonts:Inter#Inter");

    /// <summary>The face the footer's number is drawn in.</summary>
    public static FontFamily TalroViaNumber { get; } = TalroViaLine;

    private static readonly FontFamily Poppins = new("Poppins");
    private static readonly FontFamily Merriweather = new("Merriweather");
    private static readonly FontFamily Lora = new("Lora");
    private static readonly FontFamily SourceSerif = new("Source Serif 4");
    private static readonly FontFamily Montserrat = new("Montserrat");
    private static readonly FontFamily JetBrainsMono = new("JetBrains Mono");
    private static readonly FontFamily ChivoMono = new("Chivo Mono");
    private static readonly FontFamily MartianMono = new("Martian Mono");
    private static readonly FontFamily GeistMono = new("Geist Mono");
    private static readonly FontFamily FragmentMono = new("Fragment Mono");

    /// <summary>The shop-name face; <c>null</c> for the printer's own font.</summary>
    public static FontFamily? Of(ReceiptNameFont font) => font switch
    {
        ReceiptNameFont.Poppins => Poppins,
        ReceiptNameFont.Merriweather => Merriweather,
        ReceiptNameFont.Lora => Lora,
        ReceiptNameFont.SourceSerif => SourceSerif,
        ReceiptNameFont.Montserrat => Montserrat,
        _ => null,
    };

    /// <summary>The receipt lines' face; <c>null</c> for the printer's own font.</summary>
    public static FontFamily? Of(ReceiptTextFont font) => font switch
    {
        ReceiptTextFont.JetBrainsMono => JetBrainsMono,
        ReceiptTextFont.ChivoMono => ChivoMono,
        ReceiptTextFont.MartianMono => MartianMono,
        ReceiptTextFont.GeistMono => GeistMono,
        ReceiptTextFont.FragmentMono => FragmentMono,
        _ => null,
    };
}
