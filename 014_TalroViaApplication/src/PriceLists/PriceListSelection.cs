using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.PriceLists;

/// <summary>
/// The product as a price list sees it.
/// </summary>
/// <param name="CategoryUid">Null is uncategorised, which the list keeps as its own heading.</param>
[EditionFeature(Feature.PriceListsAndPortals)]
public sealed record PrintableProduct(
    Guid Uid,
    string Name,
    string UnitShort,
    Guid? CategoryUid,
    Guid? BrandUid,
    bool IsArchived,
    bool InStock,
    bool PriceIncludesTax);

/// <summary>
/// What the operator chose to put on a price list.
/// </summary>
[EditionFeature(Feature.PriceListsAndPortals)]
public sealed record PriceListScope
{
    public IReadOnlySet<Guid> Categories { get; init; } = new HashSet<Guid>();

    public bool IncludeUncategorised { get; init; }

    public string Search { get; init; } = string.Empty;

    /// <summary>
    /// The search's answer. Null when no index is open.
    /// </summary>
    public IReadOnlySet<Guid>? SearchMatches { get; init; }

    public Guid? Brand { get; init; }
    public bool OnlyInStock { get; init; }
    public bool IncludeArchived { get; init; }

    /// <summary>
    /// Matching never reads this set, so leaving a product out has to happen elsewhere.
    /// </summary>
    public IReadOnlySet<Guid> LeftOut { get; init; } = new HashSet<Guid>();
}

/// <summary>
/// The printed place of one category: its position in the printed order, and its path heading.
/// </summary>
[EditionFeature(Feature.PriceListsAndPortals)]
public readonly record struct PriceListCategoryPlace(int Order, string Heading);

/// <summary>
/// Where each category is printed: its place in the printed order, and the heading that order refers
/// to — the category path joined with <see cref="PathSeparator"/>.
/// <para/>
/// Roots come first, each followed depth-first by its subtree; siblings are ordered by display order,
/// then name, then id.
/// </summary>
[EditionFeature(Feature.PriceListsAndPortals)]
public static class PriceListCategories
{
    public const string PathSeparator = " › ";

    /// <remarks>
    /// Every known category is placed, including ones the scope leaves out; the caller only reads the
    /// places of categories it holds.
    /// </remarks>
    public static IReadOnlyDictionary<Guid, PriceListCategoryPlace> Place(IReadOnlyList<Category> categories)
    {
        ArgumentNullException.ThrowIfNull(categories);

        var known = new HashSet<Guid>(categories.Select(static category => category.Uid));

        // A category whose parent is outside the set, or is itself, is a root.
        var childrenOf = categories
            .Where(category => category.ParentUid is Guid parent && known.Contains(parent) && parent != category.Uid)
            .ToLookup(category => category.ParentUid!.Value);

        var places = new Dictionary<Guid, PriceListCategoryPlace>(categories.Count);

        // Depth-first from each root, so a child's path is ready when its place is allocated.
        void Place(Category category, string parentPath)
        {
            var path = parentPath.Length == 0
                ? category.Name
                : parentPath + PathSeparator + category.Name;

            // The order is the count of places so far, so it runs from zero in depth-first
            // visiting order: with root A holding children B and C, A gets 0, B 1 and C 2, and C's
            // heading is "A › C".
            places[category.Uid] = new PriceListCategoryPlace(places.Count, path);

            foreach (var child in Ordered(childrenOf[category.Uid]))
            {
                // Skipping already placed children means no category is placed twice, even when
                // cycles and ordinary edges overlap.
                if (!places.ContainsKey(child.Uid))
                {
                    Place(child, path);
                }
            }
        }

        foreach (var root in Ordered(categories.Where(category =>
                     category.ParentUid is not Guid parent || !known.Contains(parent) || parent == category.Uid)))
        {
            Place(root, string.Empty);
        }

        // A cycle leaves its members unreachable from any root; each still unplaced one starts a
        // subtree of its own.
        foreach (var stranded in Ordered(categories.Where(category =>
                     !places.ContainsKey(category.Uid))))
        {
            // Placing one stranded category can place others through their children, so each one
            // is checked again before it starts a subtree.
            if (!places.ContainsKey(stranded.Uid))
            {
                Place(stranded, string.Empty);
            }
        }

        return places;
    }

    internal static IEnumerable<Category> Ordered(IEnumerable<Category> set) =>
        set.OrderBy(category => category.DisplayOrder)
            .ThenBy(category => category.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(category => category.Uid, Uuid7Comparer.Instance);
}

/// <summary>
/// Which products go on a price list, as a pure function — so both the printing service and a
/// preview read the same answer.
/// <para/>
/// Whether a category exists is passed in: a product whose category is unknown is filed under the
/// same uncategorised heading as one that has none.
/// </summary>
[EditionFeature(Feature.PriceListsAndPortals)]
public static class PriceListSelection
{
    public static IEnumerable<PrintableProduct> Matching(
        IReadOnlyList<PrintableProduct> products,
        PriceListScope scope,
        Func<Guid, bool> categoryExists,
        IReadOnlyDictionary<Guid, int>? nameMatches = null)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(categoryExists);

        // Whitespace alone counts as no search, so every product passes the search filter.
        var search = scope.Search.Trim();

        foreach (var product in products)
        {
            if (product.IsArchived && !scope.IncludeArchived)
            {
                continue;
            }

            if (scope.OnlyInStock && !product.InStock)
            {
                continue;
            }

            if (scope.Brand is Guid brand && product.BrandUid != brand)
            {
                continue;
            }

            // A product passes the search if any source accepts it: the index name matches, the
            // scope's search answer, or a case-insensitive substring of its name. A null source
            // simply contributes nothing.
            if (search.Length > 0
                && (nameMatches is null || !nameMatches.ContainsKey(product.Uid))
                && (scope.SearchMatches is null || !scope.SearchMatches.Contains(product.Uid))
                && !product.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A category id that no longer exists counts as uncategorised, so that product shows
            // up only when IncludeUncategorised is set.
            var isCategorised = product.CategoryUid is Guid uid && categoryExists(uid);
            var keepFor = isCategorised
                ? scope.Categories.Contains(product.CategoryUid!.Value)
                : scope.IncludeUncategorised;

            if (keepFor)
            {
                yield return product;
            }
        }
    }
}
