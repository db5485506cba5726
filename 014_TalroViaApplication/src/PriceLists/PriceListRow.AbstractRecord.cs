using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>One productised price list row, by its number of units.</summary>
[EditionFeature(Feature.MarginAnalysis)]
public abstract record PriceListRow(int Units);
