/*
 * Names the two price-list actions. Numbering starts at one, so a zero default names neither.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

[EditionFeature(Feature.PriceLists)]
public enum PriceListAction
{
    Preview = 1,
    Create = 2,
}
