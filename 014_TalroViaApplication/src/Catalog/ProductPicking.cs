/*
 * Runs the product search operation as whichever user the actor delegate returns at call time, and
 * turns its hits into picker rows. A call the guard does not execute becomes the Denied result.
 * Otherwise each hit becomes one pick, with variant options attached only when the scope lists
 * variants and a returned family shares the hit's uid.
 */
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The pickers' product search: the product search operation, run as the signed-in user.</summary>
public sealed class ProductPicking : IProductPicking
{
    private readonly ProductSearchOperation search;
    /// <summary>
    /// Invoked on every search, so the acting user is read per call, not fixed at construction.
    /// </summary>
    private readonly Func<UserActor> actor;

    public ProductPicking(ProductSearchOperation search, Func<UserActor> actor)
    {
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(actor);
        this.search = search;
        this.actor = actor;
    }

    public async Task<ProductPickResult> SearchAsync(string text, ProductPickScope scope, CancellationToken cancellationToken = default)
    {
        // A null text is searched as empty.
        var request = new ProductSearchRequest(text ?? string.Empty, scope.IncludeArchived, scope.EffectiveLimit,
            ExpandPacks: scope.ExpandPacks, Scope: scope.Search, Only: scope.Only);
        var outcome = await search.InvokeAsync(actor(), request, cancellationToken).ConfigureAwait(false);
        // outcome.Result is read only after this check.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return ProductPickResult.Denied;
        }

        // A null Families list counts as empty; two families with the same uid make ToDictionary
        // throw.
        var families = scope.ListVariants
            ? (outcome.Result.Families ?? []).ToDictionary(family => family.Uid)
            : [];
        var picks = outcome.Result.Hits.Select(hit => new ProductPick(
                hit.Uid, hit.Name, hit.ParentName, hit.OptionWords, hit.Sku, hit.UnitCode, hit.AvailableStock, hit.Condition,
                families.TryGetValue(hit.Uid, out var family)
                    ? [.. family.Options.Select(option => new ParentVariant(option.Uid, option.Name, option.Sku, option.OptionWords))]
                    : null,
                hit.State == ProductState.Archived,
                hit.MatchTier)
            {
                GtinFormsAmbiguous = hit.GtinFormsAmbiguous,
                IsExactCode = hit.MatchTier == SearchMatchTier.Exact,
                HasVariants = hit.HasVariants,
                Pack = hit.Pack,
            })
            .ToArray();
        return new ProductPickResult(picks, false);
    }
}
