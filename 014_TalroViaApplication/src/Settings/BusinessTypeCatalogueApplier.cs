using TalroVia.Application.Catalog;
using TalroVia.Application.Security;

namespace TalroVia.Application.Settings;

/// <summary>
/// Carries the catalogue a chosen business type ships with into the live store — the Category and Brand rows
/// its shelf lists.
/// </summary>
/// <remarks>
/// <para>
/// Creation goes through the catalogue's own saves, and the name itself is the key: a category or brand whose
/// name already exists (ignoring case and surrounding spaces) is counted as already present and left untouched.
/// </para>
/// <para>
/// New categories are placed after the store's existing ones, in the order the catalogue lists them.
/// </para>
/// </remarks>
public sealed class BusinessTypeCatalogueApplier(
    ICategoryStore categories,
    IBrandStore brands,
    SaveCategoryOperation saveCategory,
    SaveBrandOperation saveBrand)
{
    private readonly ICategoryStore categories = categories ?? throw new ArgumentNullException(nameof(categories));
    private readonly IBrandStore brands = brands ?? throw new ArgumentNullException(nameof(brands));
    private readonly SaveCategoryOperation saveCategory = saveCategory ?? throw new ArgumentNullException(nameof(saveCategory));
    private readonly SaveBrandOperation saveBrand = saveBrand ?? throw new ArgumentNullException(nameof(saveBrand));

    /// <summary>
    /// Applies the catalogue <paramref name="type"/> ships with AS <paramref name="actor"/>. An empty catalogue
    /// is a no-op rather than a refusal.
    /// </summary>
    public async Task<CatalogueOutcome> ApplyAsync(UserActor actor, BusinessType type, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Both lists come from the static catalogue, so a type that lists nothing never reads
        // either store.
        var wantedCategories = BusinessTypeCatalogue.CategoriesFor(type);
        var wantedBrands = BusinessTypeCatalogue.BrandsFor(type);
        // An empty catalogue returns Nothing before any store read or save, so it is a no-op
        // rather than a refusal.
        if (wantedCategories.Count == 0 && wantedBrands.Count == 0)
        {
            return CatalogueOutcome.Nothing;
        }

        var categoriesAdded = new List<string>(wantedCategories.Count);
        var brandsAdded = new List<string>(wantedBrands.Count);
        var already = 0;

        // Read the store ONCE and work off names, so a re-run writes nothing it can avoid: a store whose categories
        // and brands already match the pick re-applies as pure already-N rows and records nothing.
        if (wantedCategories.Count > 0)
        {
            var existing = categories.List();
            // Existing names are trimmed and compared ignoring case, so " Dairy" in the store
            // matches "dairy" in the catalogue.
            var names = new HashSet<string>(existing.Select(static each => each.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            // New categories go after the current highest order. For example, existing orders 0, 3
            // and 7 give the first new row order 8. Gaps in the existing orders are never filled.
            var order = existing.Count == 0 ? 0 : existing.Max(static each => each.DisplayOrder) + 1;
            foreach (var wanted in wantedCategories)
            {
                // The name is saved exactly as listed. Only the duplicate key is trimmed.
                var name = wanted;
                // A name already in the store, or repeated in the list, is counted rather than saved again.
                if (!names.Add(name.Trim()))
                {
                    already++;
                    continue;
                }

                // Guid.Empty and empty text fields make this a new row. Only the name and the
                // display order carry meaning.
                var saved = await this.saveCategory.InvokeAsync(
                    actor,
                    new CategoryEdit(Guid.Empty, name, string.Empty, null, string.Empty, order),
                    cancellationToken).ConfigureAwait(false);
                if (saved.Verdict != GuardVerdict.Executed)
                {
                    // A refusal stops the whole run and returns what was already saved. Rows
                    // written before the refusal stay written, and brands are never reached.
                    return Refused(saved.Verdict, categoriesAdded, brandsAdded, already);
                }

                switch (saved.Result.Verdict)
                {
                    // The order only advances on a real save, so a name the save rejects as a
                    // duplicate leaves no gap in the order.
                    case CatalogGroupVerdict.Applied:
                        categoriesAdded.Add(name);
                        order++;
                        break;

                    // A duplicate the save detects, for example one written since the list was
                    // read, counts as already present. Any other verdict is neither added nor
                    // counted.
                    case CatalogGroupVerdict.DuplicateName:
                        already++;
                        break;
                }
            }
        }

        if (wantedBrands.Count > 0)
        {
            // Brands have no display order, so only the name set is needed. The key rules match
            // those for categories.
            var names = new HashSet<string>(brands.List().Select(static each => each.Name.Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (var wanted in wantedBrands)
            {
                var name = wanted;
                // Repeats within the catalogue list also land here, because the set grows as names
                // are added.
                if (!names.Add(name.Trim()))
                {
                    already++;
                    continue;
                }

                var saved = await this.saveBrand.InvokeAsync(actor, new BrandEdit(Guid.Empty, name, string.Empty), cancellationToken).ConfigureAwait(false);
                if (saved.Verdict != GuardVerdict.Executed)
                {
                    // Categories saved earlier in this run stay saved and are reported in the
                    // refused outcome.
                    return Refused(saved.Verdict, categoriesAdded, brandsAdded, already);
                }

                switch (saved.Result.Verdict)
                {
                    case CatalogGroupVerdict.Applied:
                        brandsAdded.Add(name);
                        break;

                    case CatalogGroupVerdict.DuplicateName:
                        already++;
                        break;
                }
            }
        }

        // Permitted is true even when every row was already present.
        return new CatalogueOutcome(categoriesAdded, brandsAdded, already, Permitted: true, NotCoordinator: false);
    }

    private static CatalogueOutcome Refused(GuardVerdict verdict, IReadOnlyList<string> categoriesAdded, IReadOnlyList<string> brandsAdded, int already)
        => new(categoriesAdded, brandsAdded, already, Permitted: false, NotCoordinator: verdict == GuardVerdict.NotCoordinator);
}
