using TalroVia.Application.Security;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Re-prices stock already received, across many products at once. Separate from
/// <see cref="IProductWriter"/>, which saves one product wholesale from a form: this is the back-office
/// job — fixing a run of purchases keyed at the wrong price.
/// </summary>
public interface IPurchasePrices
{
    /// <summary>
    /// Whether this computer is the one that re-prices — its sign-in says so. Answered
    /// advisorily, so an operator is not offered a run it will turn away; <see cref="ApplyAsync"/> asks
    /// again. The central store is not consulted: a licence absent locally simply has no entry.
    /// </summary>
    Task<bool> ThisComputerMayChangePricesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Every product's lots in stock with a remainder, within the caller's branches, grouped by product.
    /// A product with no lots in stock is simply absent — "history" for such a product is empty by
    /// definition.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<LotInStock>>> LotsInStockAsync(
        IReadOnlyCollection<Guid> productUids, CancellationToken cancellationToken);

    /// <summary>
    /// Re-prices each change. Per-row independent: one row's refusal — a maximum below the
    /// cost, a product left mid-way — never undoes another's success. Permission is the whole run's, so
    /// a user without Edit Stock Rate is refused before the first row is priced; the per-product checks
    /// (maximum against cost, shared-quantity product against supplier-sync control) run inside each
    /// product's own changeset and answer per row.
    /// </summary>
    Task<IReadOnlyList<PurchasePriceResult>> ApplyAsync(
        UserActor actor, IReadOnlyList<PurchasePriceChange> changes, CancellationToken cancellationToken);
}
