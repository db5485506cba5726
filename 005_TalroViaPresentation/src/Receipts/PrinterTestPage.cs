using System.Globalization;
using TalroVia.Application.Printing;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// The built-in “prove this printer can talk to us” page: the exact characters, widths and codes to read back on the
/// slip against a reference sheet, composed as <b>plain data</b> so the same page comes out of a USB printer and a network one.
/// </summary>
public static class PrinterTestPage
{
    // Every character the fonts should carry, so a missing glyph shows on the slip.
    private const string CharacterSample = "ABCDEFGHIJKLMNOPQRSTUVWXYZ abcdefghijklmnopqrstuvwxyz 0123456789 .,:;-+/()%#";
    /// <summary>
    /// The same value is the document number, the barcode, the printed line under it and the QR
    /// payload, so all three codes on the slip should read back one string.
    /// </summary>
    private const string CodeValue = "TALROVIA-TEST";

    /// <summary>The page for a printer of the given width. The ruler is exactly the width, so a slip the cutter clipped shows it too.</summary>
    public static ReceiptDocument Compose(ILocaliser localiser, string printerName, int charactersPerLine)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(printerName);

        // The test page belongs to no document, hence the empty document id; it is built from the
        // same receipt elements as a sale so it travels the same print path.
        return new ReceiptDocument(
            documentUid: Guid.Empty,
            businessNumber: CodeValue,
            elements:
            [
                new ReceiptText(localiser.Text(HardwareStringKeys.TestTitle), ReceiptAlignment.Centre, ReceiptEmphasis.BoldDoubleHeight),
                new ReceiptText(localiser.Text(HardwareStringKeys.TestPrinter, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["name"] = printerName,
                }), ReceiptAlignment.Centre, ReceiptEmphasis.Normal),
                new ReceiptRule('-', ReceiptRuleKind.Line),

                new ReceiptText(localiser.Text(HardwareStringKeys.TestRuler), ReceiptAlignment.Left, ReceiptEmphasis.Normal),
                new ReceiptText(Ruler(charactersPerLine), ReceiptAlignment.Left, ReceiptEmphasis.Normal),
                new ReceiptRule('-', ReceiptRuleKind.Line),

                new ReceiptText(localiser.Text(HardwareStringKeys.TestBold), ReceiptAlignment.Left, ReceiptEmphasis.Bold),
                new ReceiptText(localiser.Text(HardwareStringKeys.TestTall), ReceiptAlignment.Left, ReceiptEmphasis.DoubleHeight),
                new ReceiptText(localiser.Text(HardwareStringKeys.TestCharacters), ReceiptAlignment.Left, ReceiptEmphasis.Normal),
                new ReceiptText(CharacterSample, ReceiptAlignment.Left, ReceiptEmphasis.Normal),
                new ReceiptRule('-', ReceiptRuleKind.Line),

                new ReceiptText(localiser.Text(HardwareStringKeys.TestCodes), ReceiptAlignment.Left, ReceiptEmphasis.Normal),
                new ReceiptBarcode(CodeValue, Domain.Catalog.BarcodeSymbology.Code128),
                new ReceiptText(CodeValue, ReceiptAlignment.Centre, ReceiptEmphasis.Normal),
                new ReceiptQr(CodeValue, ReceiptQrKind.SelfVerifiable),

                new ReceiptRule('-', ReceiptRuleKind.Line),
                new ReceiptText(localiser.Text(HardwareStringKeys.TestDone), ReceiptAlignment.Centre, ReceiptEmphasis.Normal),
            ]);
    }

    /// <summary>
    /// The column ruler: the unit digits by position, so a missing column is visible as a gap. The ruler is exactly one character per
    /// column, so a clipped slip cuts its tail off.
    /// </summary>
    public static string Ruler(int charactersPerLine) =>
        string.Create(charactersPerLine, 0, static (span, _) =>
        {
            // A width of zero gives an empty ruler; a negative width makes string.Create throw
            // before this loop runs.
            for (var column = 0; column < span.Length; column++)
            {
                // Column numbers count from one, so a 32-column ruler reads 1234567890 three times
                // and then 12; a tenth column prints 0.
                span[column] = ((column + 1) % 10).ToString(CultureInfo.InvariantCulture)[0];
            }
        });
}
