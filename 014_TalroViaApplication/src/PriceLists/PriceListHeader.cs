/*
 * Header text of a price list: the document's text fields without pages or product count.
 */
namespace TalroVia.Application.PriceLists;

using TalroVia.Core.Editions;

[EditionFeature(Feature.PriceListPdf)]
public sealed record PriceListHeader(string ShopName, string Title, string Note, string DateLine);
