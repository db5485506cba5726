using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.PriceLists;

/// <summary>
/// The two print actions — the retail list and the customer group list — with one runner behind them.
/// </summary>
[EditionFeature(Feature.PriceListsAndPortals)]
public sealed class PriceListPrinting
{
    private readonly PrintRetailPriceListOperation retail;
    private readonly PrintGroupPriceListOperation group;
    private readonly PriceListRunner runner;

    public PriceListPrinting(
        IPrintableProductSource products,
        ICategoryStore categories,
        IGroupPricing pricing,
        ICustomerGroupStore groups,
        IPriceListRenderer renderer,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        ISearchCatalogueHost? catalogue = null)
    {
        // Both operations share one runner, so the retail and group lists apply the same
        // selection, ordering and name index.
        runner = new PriceListRunner(products, categories, pricing, groups, renderer, catalogue);
        retail = new PrintRetailPriceListOperation(runner, audit, branchUid, registerUid);
        group = new PrintGroupPriceListOperation(runner, audit, branchUid, registerUid);
    }

    /// <summary>
    /// The indexed product names matching a search, so a preview can count without printing.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> NameMatches(string search) => runner.NameMatches(search);

    public PrintRetailPriceListOperation Retail => retail;
    public PrintGroupPriceListOperation Group => group;

    /// <summary>
    /// Route to whichever kind the request names: a request with a group goes to the group list,
    /// one without to the retail list.
    /// </summary>
    public Task<GuardedOutcome<PriceListOutcome>> RunAsync(UserActor actor, PriceListRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The same empty-group test decides the route here and the refusal in the group operation,
        // so any request routed to the group list always passes that check.
        return request.GroupUid == Guid.Empty
            ? retail.InvokeAsync(actor, request, cancellationToken)
            : group.InvokeAsync(actor, request, cancellationToken);
    }
}
