namespace TalroVia.Application.Printing;

/// <summary>
/// The typeface for the detail lines. Only the detail style uses it - the name keeps its own
/// <see cref="ReceiptNameFont"/> in its own setting, with nothing shared between the two.
/// <para>
/// The values match the fonts' own declaration order, down to the stroke widths and glyph sizes
/// held in <c>receipt_text_painter.dart</c> - they were specimen-proofed at ruler width and are
/// what the text painter indexes the bytes with.
/// </para>
/// </summary>
public enum ReceiptTextFont
{
    /// <summary>The printer's own Font A - text lines, exactly what every receipt has always printed. The default.</summary>
    Printer = 0,

    /// <summary>
    /// Monospaced detail typeface; like the others, its value indexes the painter's font tables.
    /// </summary>
    JetBrainsMono = 1,

    /// <summary>
    /// Monospaced detail typeface.
    /// </summary>
    ChivoMono = 2,

    /// <summary>
    /// Monospaced detail typeface.
    /// </summary>
    MartianMono = 3,

    /// <summary>
    /// Monospaced detail typeface.
    /// </summary>
    GeistMono = 4,

    /// <summary>
    /// Monospaced detail typeface.
    /// </summary>
    FragmentMono = 5,
}
