namespace TalroVia.Application.Catalog.Search;

/// <summary>The searchable side of a catalog product, including the words of its variants.</summary>
/// <param name="Name">The product name.</param>
/// <param name="OptionWords">Attribute words of the product's variants, such as `blue` or `m`.</param>
/// <param name="Category">The product's category name.</param>
/// <param name="Brand">The brand name, or none when no brand is set.</param>
/// <param name="GenericName">The generic name of the product.</param>
/// <param name="SaltComposition">What the product is made of chemically.</param>
/// <param name="Tags">The operator's own words for the product.</param>
/// <param name="Sku">The seller's own code for the product.</param>
/// <param name="Barcodes">The barcodes of the product's variants.</param>
/// <param name="DeviceCodes">Further codes a scanner may read for the product.</param>
public sealed record ProductFields(
    string Name,
    IReadOnlyList<string>? OptionWords = null,
    string? Category = null,
    string? Brand = null,
    string? GenericName = null,
    string? SaltComposition = null,
    IReadOnlyList<string>? Tags = null,
    string? Sku = null,
    IReadOnlyList<string>? Barcodes = null,
    IReadOnlyList<string>? DeviceCodes = null);
