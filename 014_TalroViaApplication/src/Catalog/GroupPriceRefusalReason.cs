using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>Which bound a group price broke.</summary>
[EditionFeature(Feature.GroupPricing)]
public enum GroupPriceRefusalReason
{
    /// <summary>The price is below zero.</summary>
    Negative,

    /// <summary>The product heads a variant family, which is priced through its variants.</summary>
    VariantParent,

    /// <summary>The price is below the product's minimum.</summary>
    BelowMinimum,

    /// <summary>The price is above the product's MRP.</summary>
    AboveMrp,

    /// <summary>The product is named more than once in one write.</summary>
    Repeated,
}
