using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>How a bulk price change rounds the prices it works out.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkPriceRounding
{
    /// <summary>
    /// None is 0, so a default request rounds only to the currency's own minor unit.
    /// </summary>
    None = 0,

    /// <summary>To a whole unit of the currency: 123.40 becomes 123.</summary>
    NearestOneRupee,

    /// <summary>To a multiple of five: 123.40 becomes 125.</summary>
    NearestFive,

    /// <summary>To a multiple of ten: 123.40 becomes 120.</summary>
    NearestTen,

    /// <summary>To a whole figure ending in nine, the usual retail ending: 243 becomes 239 or 249.</summary>
    IndianRetailNine,
}
