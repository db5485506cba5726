/*
 * One numbered page with its rows grouped per column (outer list), plus footer text.
 */
namespace TalroVia.Application.PriceLists;

using TalroVia.Core.Editions;

[EditionFeature(Feature.PriceListPdf)]
public sealed record PriceListPage(int Number, IReadOnlyList<IReadOnlyList<PriceListRow>> Columns, string Footer);
