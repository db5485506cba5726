/*
 * What a price-list request came to. Numbering runs from one to eight, so a zero value matches no
 * outcome, and Previewed and Created line up with PriceListAction's Preview and Create.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

# pragma warning disable HAI002
[EditionFeature(Feature.PriceLists)]
public enum PriceListVerdict
{
    Previewed = 1,
    Created = 2,
    Cancelled = 3,
    RefusedFile = 4,
    GroupUnavailable = 5,
    WrongList = 6,
    NothingToPrint = 7,
    Unsupported = 8,
}
