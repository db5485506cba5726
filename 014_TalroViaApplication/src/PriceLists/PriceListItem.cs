/*
 * One product entry, with its price and unit already formatted as text, plus the heading it falls
 * under.
 */
namespace TalroVia.Application.PriceLists;

using TalroVia.Core.Editions;

[EditionFeature(Feature.PriceListPdf)]
public readonly record struct PriceListItem(
    Guid ProductUid,
    string Name,
    string Price,
    string Unit,
    string Heading);
