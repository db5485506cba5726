using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Decides whether a sales report returns cost and gross-profit at all.</summary>
/// <remarks>
/// Grouped by product the report reads cost on the profit right (report:view_profit); every other grouping reads cost only in
/// aggregate, and here it is withheld for anyone who cannot see a product's purchase price - the grouping does not establish it for them.
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
internal static class SalesCostGate
{
    /// <summary>
    /// Product grouping checks only the profit right and every other grouping only the product-cost
    /// right. Holding profit alone therefore gives cost for Product grouping but none for Cashier.
    /// </summary>
    internal static bool Allows(UserActor actor, SalesGrouping grouping)
        => grouping == SalesGrouping.Product
            ? actor.Permissions.Has(Permissions.ReportViewProfit)
            : actor.Permissions.Has(Permissions.ProductViewCost);
}
