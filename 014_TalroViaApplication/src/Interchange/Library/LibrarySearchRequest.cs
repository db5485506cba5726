namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>
/// One page of the brochure catalogue shown to the shopkeeper while they build a sheet: filtered, sorted by name, and carrying the counts the filters
/// draw. The catalogue holds on the order of 150,000 products, so nothing here may load the whole set into memory: the client pages through
/// and refines server-side for every filter and sort.
/// </summary>
/// <param name="Query">Free text, folded and split on whitespace as an item search is, and matched against the name, manufacturer, brand, model and
/// both references — die/ean searches the ITEM's accepted references as well, because a shopkeeper who searches the barcode the brochure printed must
/// find the item already worked, not be offered it again.</param>
/// <param name="SourceUid">Limits the page to one published brochure; null reads the whole catalogue.</param>
/// <param name="Category">Exact category label, or empty. Category is free text in the sheet and arrives with its original casing, so it is matched
/// by name like brand rather than code like manufacturer; the exact label comes from the returned category list, so it is the label that sorts among
/// its siblings.</param>
/// <param name="Brand">Exact brand label, or empty.</param>
/// <param name="InShop">Whether to narrow to, or away from, products already on this shop's catalogue.</param>
/// <param name="IncludeDiscontinued">A superseded brochure's products are reference only, so they stay out unless this is set.</param>
/// <param name="Skip">Rows to skip, counted from the first row of the filtered set.</param>
/// <param name="Take">Rows to return; clamped to [1, MaximumPage].</param>
/// <param name="Categories">Accepted multi-select categories, or null/empty for the single-select <paramref name="Category"/> filter. When set, it takes
/// precedence over <paramref name="Category"/>: an item is kept when its category matches any of these labels, each one resolved exactly as
/// <paramref name="Category"/> is — never substring, so a category drawn from the catalogue itself cannot overreach.</param>
/// <param name="Brands">Accepted multi-select brands, or null/empty for the single-select <paramref name="Brand"/> filter. When set, it takes
/// precedence over <paramref name="Brand"/>, and each label resolves exactly as that one does.</param>
[EditionFeature(Feature.ImportExport)]
public sealed record LibrarySearchRequest(
    string Query = "",
    Guid? SourceUid = null,
    string Category = "",
    string Brand = "",
    LibraryInShopFilter InShop = LibraryInShopFilter.All,
    bool IncludeDiscontinued = false,
    int Skip = 0,
    int Take = 50,
    IReadOnlyList<string>? Categories = null,
    IReadOnlyList<string>? Brands = null)
{
    /// <summary>The ceiling on one page, as on every other listing endpoint, so a careless client cannot ask for the whole catalogue in one request.</summary>
    public const int MaximumPage = 200;
}
