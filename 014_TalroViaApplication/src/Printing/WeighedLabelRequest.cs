using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>What a weighed label is planned from: what was typed, the product's price per kilogram, its unit, the
/// barcodes it owns and the shop's scale layouts (weight before price).</summary>
[EditionFeature(Feature.LabelDesigner)]
public sealed record WeighedLabelRequest(
    LabelWeighedInput Typed,
    Money? PricePerKg,
    UnitDefinition? Unit,
    IReadOnlyList<string> OwnBarcodes,
    IReadOnlyList<BarcodeTemplate> Templates,
    RoundingMode Rounding = RoundingMode.Standard);
