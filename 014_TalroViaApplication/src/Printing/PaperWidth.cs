namespace TalroVia.Application.Printing;

/// <summary>
/// The paper a printer uses, named in standard terms rather than columns - so the configuration says what the shopkeeper
/// bought, not how many printer commands a line can hold.
/// </summary>
public enum PaperWidth
{
    /// <summary>58 mm roll. Usable print width 48 mm, which is 32 columns of the usual 1.5 mm character cell - shared exactly with the Xprinter XP-365B this repository already drives.</summary>
    Mm58 = 1,

    /// <summary>80 mm roll. Usable print width 72 mm, which is 48 columns.</summary>
    Mm80 = 2,

    /// <summary>A4 - driven through the Windows printer queue rather than raw bytes, because A4 devices are normally laser printers.</summary>
    A4 = 3,

    /// <summary>
    /// A continuous roll of barcode labels - a Xprinter XP-420B class gap-sensor label printer, wide
    /// as the roll (the model is described in <see cref="LabelTapeGeometry"/>).
    /// <para>
    /// This is a <b>tape</b>, not a page, and label software printing it in a receipt printer's
    /// language is the mistake the block models exist to keep out - every roll divider is a page
    /// boundary, and a tape has no cut to align to and no raster mode at all. A receipt printed into
    /// the stream seals the label it follows, which is why the tape configuration carries two marks
    /// instead of one.
    /// </para>
    /// </summary>
    LabelRoll = 4,
}
