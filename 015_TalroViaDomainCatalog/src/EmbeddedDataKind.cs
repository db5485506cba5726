namespace TalroVia.Domain.Catalog;

/// <summary>What a barcode carries inside it.</summary>
public enum EmbeddedDataKind
{
    /// <summary>
    /// Starts at 1, so a zero value matches no kind.
    /// </summary>
    Weight = 1,
    Price,
    Quantity,
}
