namespace TalroVia.Domain.Catalog;

/// <summary>
/// Ties a barcode value to the product it stands for and, for a pack barcode, to the pack.
/// <see cref="QuantityMultiplier"/> is the quantity one scan of the barcode counts for.
/// </summary>
public sealed record BarcodeAssignment(
    string Value,
    Guid ProductUid,
    BarcodeSymbology Symbology,
    int QuantityMultiplier = 1,
    Guid? PackUid = null);
