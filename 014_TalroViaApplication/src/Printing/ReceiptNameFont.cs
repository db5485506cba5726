namespace TalroVia.Application.Printing;

/// <summary>
/// The typeface for the receipt name. Only the name style uses it - the detail line is plain text
/// and never can, because a raster there is a photograph rather than a letter and at 6x4 a detail
/// line must stay an ordinary, searchable, layout-preserving line.
/// <para>
/// The values match the fonts' own declaration order, down to the stroke widths and heights held in
/// <c>receipt_text_painter.dart</c> - they were specimen-proofed at ruler width and are what the
/// text painter indexes the bytes with.
/// </para>
/// </summary>
public enum ReceiptNameFont
{
    /// <summary>The printer's own Font A - looks exactly like every other line. The default, and the byte-for-byte path.</summary>
    Printer = 0,

    /// <summary>Rounded geometric sans-serif - the "Focus" look.</summary>
    Poppins = 1,

    /// <summary>Transitional serif with sturdy strokes - reads strongest on thermal paper.</summary>
    Merriweather = 2,

    /// <summary>Contemporary serif, the softer of the two serifs.</summary>
    Lora = 3,

    /// <summary>Adobe's screen serif; the widest of the three on the receipt.</summary>
    SourceSerif = 4,

    /// <summary>Urban humanist sans-serif, heavier than Poppins under the same line.</summary>
    Montserrat = 5,
}
