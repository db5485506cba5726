using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Ways a product has been used, combined as bits, so a single value can record several at once;
/// None means no use at all.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
[Flags]
public enum ProductUse
{
    None = 0,

    /// <summary>Sold, bought, returned or counted — any past movement at all.</summary>
    History = 1,

    /// <summary>Changed at all after being made — price, cost, a name, a category, what it tracks.</summary>
    Edited = 2,

    /// <summary>
    /// The product appears on a price list.
    /// </summary>
    OnPriceList = 4,
    /// <summary>
    /// The product is part of a promotion.
    /// </summary>
    InPromotion = 8
}
