namespace TalroVia.Application.Reporting;

/// <summary>Which side of the allowed range a line was priced against.</summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum PriceDeviationKind
{
    /// <summary>The price is above the product's own Maximum Retail Price (maximum_retail_price).</summary>
    AboveMaximumRetailPrice = 1,

    /// <summary>
    /// The price is below its effective floor: the promotion's own limit when an active promotion
    /// priced the line, otherwise the product's minimum selling price, which an unpromoted line
    /// must hold.
    /// </summary>
    BelowMinimumSellingPrice = 2,

    /// <summary>The store's name for <see cref="AboveMaximumRetailPrice"/>: priced over the ceiling.</summary>
    Overcharged = AboveMaximumRetailPrice,

    /// <summary>The store's name for <see cref="BelowMinimumSellingPrice"/>: priced under the floor.</summary>
    Undercharged = BelowMinimumSellingPrice,
}
#pragma warning restore CA1040
