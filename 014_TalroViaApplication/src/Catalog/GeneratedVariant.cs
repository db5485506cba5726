using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One child Product of a VariantGroup — with the pack levels the template
/// generated for its coordinate and its assigned (or newly minted) barcode.
/// </summary>
[EditionFeature(Feature.VariantTree)]
public sealed record GeneratedVariant(
    Product Product,
    IReadOnlyList<VariantCoordinate> Coordinates,
    IReadOnlyList<PackLevel> Levels,
    BarcodeAssignment? Barcode = null);
