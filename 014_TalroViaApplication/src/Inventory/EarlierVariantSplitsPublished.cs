using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>The variant document-time splits already published.</summary>
[EditionFeature(Feature.ProductVariants)]
public readonly record struct EarlierVariantSplitsPublished(
    int Documents,
    IReadOnlyList<string> DocumentNumbers,
    bool NoNumberingSeries = false);
