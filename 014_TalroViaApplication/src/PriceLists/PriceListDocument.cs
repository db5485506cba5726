/*
 * Record of a finished price list: header text, the laid-out pages and how many products it lists.
 */
namespace TalroVia.Application.PriceLists;

using TalroVia.Core.Editions;

[EditionFeature(Feature.PriceListPdf)]
public sealed record PriceListDocument(
    string ShopName,
    string Title,
    string Note,
    string DateLine,
    IReadOnlyList<PriceListPage> Pages,
    int ProductCount);
