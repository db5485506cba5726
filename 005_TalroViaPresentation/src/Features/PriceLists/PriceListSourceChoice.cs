/*
 * Pairs a group price filter with the label shown for it.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.PriceLists;

[EditionFeature(Feature.PriceLists)]
public sealed record PriceListSourceChoice(GroupPriceFilter Filter, string Label)
{
    /// <summary>
    /// Text rendering of a choice shows only its label.
    /// </summary>
    public override string ToString() => Label;
}
