namespace TalroVia.Domain.Catalog;

/// <summary>The kind of barcode.</summary>
public enum BarcodeSymbology
{
    /// <summary>
    /// Starts at 1, so zero is not a valid symbology.
    /// </summary>
    Ean13 = 1,
    Code128,
    Other,
}
