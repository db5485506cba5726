using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>Which of a group's product rows a price-book page shows.</summary>
[EditionFeature(Feature.StockKeeping)]
public enum GroupPriceFilter
{
    /// <summary>Every product.</summary>
    All,

    /// <summary>Only the products whose group price is held at their minimum.</summary>
    HeldAtMinimum,

    /// <summary>Only the products the group has a set price on.</summary>
    SetPrice,
}
