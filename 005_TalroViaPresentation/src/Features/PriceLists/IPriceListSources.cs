using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PriceLists;

/// <summary>
/// The catalogue as the price list screens show it: the categories with their parents, the brands,
/// and a product's name for a review line.
/// </summary>
[EditionFeature(Feature.PriceLists)]
public interface IPriceListSources
{
    /// <summary>Every category, each with its parent.</summary>
    IReadOnlyList<PriceListCategory> Categories();

    /// <summary>Every brand.</summary>
    IReadOnlyList<PriceListBrand> Brands();

    /// <summary>The product's name and code; null when the product is gone.</summary>
    PriceListProductLabel? FindProduct(Guid productUid);
}
