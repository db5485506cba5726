namespace TalroVia.Presentation.Receipts;

/// <summary>
/// The screen's version of a receipt's trailing code block: the order’s label and number, its QR payload and its fallback barcode value.
/// </summary>
public sealed record ReceiptCodeStripRequest(string Label, string Number, string QrPayload, string BarcodeValue)
{
    /// <summary>The text rows that render in the strip.</summary>
    public IReadOnlyList<string> Lines { get; init; }

    /// <summary>The floor the text rows honour.</summary>
    public double MinTextScale { get; init; }
}
