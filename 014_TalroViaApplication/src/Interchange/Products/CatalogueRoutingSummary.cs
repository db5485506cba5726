using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>How a catalogue workbook's rows divide between the shop's products and the library.</summary>
/// <param name="Catalogue">The catalogue the workbook was exported from.</param>
/// <param name="ToProducts">Rows that become the shop's products.</param>
/// <param name="WithStock">Of those, rows that carry stock.</param>
/// <param name="ToLibrary">Library items the rest become.</param>
/// <param name="Upsert">What the library write did, once it has run; null before.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record CatalogueRoutingSummary(
    CatalogueMarker Catalogue,
    int ToProducts,
    int WithStock,
    int ToLibrary,
    CatalogueUpsertResult? Upsert)
{
    /// <summary>How many of the library items are options of a family.</summary>
    public int LibraryVariants { get; init; }
}
