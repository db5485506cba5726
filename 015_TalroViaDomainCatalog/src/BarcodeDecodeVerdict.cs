namespace TalroVia.Domain.Catalog;

/// <summary>What reading a barcode against a template came to.</summary>
public enum BarcodeDecodeVerdict
{
    /// <summary>
    /// Numbering starts at 1, so a zero default means no verdict was set.
    /// </summary>
    Decoded = 1,
    NotThisTemplate,
    MalformedField,
    CheckDigitMismatch,
}
