using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// What the sheet's other rows already hold: their names and codes. A suggestion that would
/// repeat one of them is not offered again, so picking suggestions cannot fill two rows with the
/// same product.
/// </summary>
/// <param name="Names">The names typed in the other rows.</param>
/// <param name="Barcodes">The barcodes typed in the other rows.</param>
/// <param name="Skus">The SKUs typed in the other rows.</param>
[EditionFeature(Feature.BulkCreateFromSheet)]
public sealed record BulkCreateTakenItems(
    IReadOnlyCollection<string> Names,
    IReadOnlyCollection<string> Barcodes,
    IReadOnlyCollection<string> Skus)
{
    /// <summary>
    /// Whether another row already holds this name, barcode or SKU. Names are compared folded, as
    /// the importer compares them; codes are compared as written, ignoring case. Empty text never
    /// counts as held.
    /// </summary>
    public bool Holds(string? name, string? barcode, string? sku)
    {
        var folded = ImportText.Fold(name ?? string.Empty);
        if (folded.Length > 0 && Names.Any(each => ImportText.Fold(each ?? string.Empty) == folded))
        {
            return true;
        }

        return HoldsCode(barcode) || HoldsCode(sku);
    }

    private bool HoldsCode(string? code)
    {
        var trimmed = (code ?? string.Empty).Trim();
        return trimmed.Length > 0 && Barcodes.Concat(Skus)
            .Any(each => string.Equals((each ?? string.Empty).Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
