using System.Collections.Generic;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// <see cref="SaleSummary"/> with the status dimensions the list's badges
/// actually draw — reconciliation and settlement. Kept to these two
/// because the row does not show delivery or the fiscal lifecycle, and the
/// detail view carries the full per-sale state.
/// </summary>
public sealed record SaleListRow(SaleSummary Summary, SaleSettlement Settlement);

/// <summary>
/// One page of the past-sales list.
/// </summary>
/// <remarks>
/// <see cref="TotalMatches"/> is the <b>unpaged</b> number of sales the query
/// matched — it is what sizes the pager and the heading, and it is carried on
/// the same call as the rows for the same reason
/// <c>stock.Page.TotalMatches</c> is: a count taken
/// separately would race the page's own snapshot.
/// </remarks>
public sealed record SalePage(IReadOnlyList<SaleListRow> Rows, int TotalMatches);
