using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// Answers a name typed into an empty sheet row: the shop's own products the name may already
/// stand for, and the library products not yet in the shop that the row could be filled from.
/// </summary>
[EditionFeature(Feature.BulkProductCreateFromLibrary)]
public sealed class BulkCreateLibrarySuggester
{
    /// <summary>
    /// How many library rows are drawn for each suggestion asked for, so enough remain once the
    /// rows other sheet rows already hold are dropped.
    /// </summary>
    private const int DrawPerSuggestion = 4;

    private readonly LibrarySearch library;
    private readonly ILibraryStore store;
    private readonly BulkCreateExistingMatcher existing;

    /// <summary>Binds the suggester to the library search, the library's rows and the shop's own products.</summary>
    public BulkCreateLibrarySuggester(LibrarySearch library, ILibraryStore store, BulkCreateExistingMatcher existing)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(existing);
        this.library = library;
        this.store = store;
        this.existing = existing;
    }

    /// <summary>
    /// The suggestions for <paramref name="request"/>. Text shorter than
    /// <see cref="BulkCreateSuggestRequest.MinimumLength"/> draws nothing. Each library suggestion
    /// carries the cells it fills for the request's columns; a family carries its options only
    /// when the request carries options. <paramref name="withStock"/> says whether the shop's
    /// products are shown with their stock.
    /// </summary>
    public BulkCreateSuggestResult Suggest(BulkCreateSuggestRequest request, ImportEditionView view, bool withStock)
    {
        ArgumentNullException.ThrowIfNull(request);
        var typed = (request.Text ?? string.Empty).Trim();
        var take = Math.Min(request.Take, BulkCreateSuggestRequest.MaximumSuggestions);
        if (typed.Length < BulkCreateSuggestRequest.MinimumLength || take <= 0)
        {
            return BulkCreateSuggestResult.None;
        }

        var taken = request.Taken;
        var matches = existing.Suggest(typed, BulkCreateSuggestRequest.MaximumExisting, withStock)
            .Where(product => taken is null || !taken.Holds(product.Name, null, product.Sku))
            .ToList();

        // Only library products the shop does not carry yet are worth creating.
        var found = library.Search(new LibrarySearchRequest(
            Query: typed,
            InShop: LibraryInShopFilter.NotInShop,
            Take: take * DrawPerSuggestion));
        var chosen = found.Rows
            .Where(row => row.IsLibraryItem && !row.InShop)
            .Select(row => row.Item)
            .Where(item => taken is null || !taken.Holds(item.Name, item.Barcode, item.Sku))
            .Take(take)
            .ToList();
        if (chosen.Count == 0)
        {
            return new BulkCreateSuggestResult([], matches);
        }

        // The options of the chosen families are read with them, in one read of the rows.
        var options = new Dictionary<Guid, IReadOnlyList<LibraryItem>>();
        if (request.CarryOptions)
        {
            foreach (var family in chosen.Where(item => item.IsFamily))
            {
                options[family.Uid] = library.OptionsOf(family.Uid);
            }
        }

        IReadOnlyList<Guid> wanted = [.. chosen.Select(item => item.Uid), .. options.Values.SelectMany(each => each).Select(item => item.Uid)];
        var rows = store.Rows(wanted);
        var shown = new HashSet<string>(request.ColumnIds, StringComparer.Ordinal);

        var suggestions = new List<BulkCreateSuggestion>(chosen.Count);
        foreach (var item in chosen)
        {
            rows.TryGetValue(item.Uid, out var itemRows);
            var fill = BulkCreateLibraryFill.Build(item, itemRows, shown, view);
            IReadOnlyList<BulkCreateSuggestedOption>? offered = null;
            var leftOut = 0;
            if (options.TryGetValue(item.Uid, out var familyOptions))
            {
                var loaded = BulkCreateLibraryOptions.Build(familyOptions, rows, view);
                offered = loaded.Options;
                leftOut = loaded.Excluded;
            }

            suggestions.Add(new BulkCreateSuggestion(
                item.Uid,
                item.Name ?? string.Empty,
                item.Brand ?? string.Empty,
                item.PriceHint,
                fill,
                item.Barcode ?? string.Empty,
                item.Sku ?? string.Empty,
                item.IsFamily && request.CarryOptions,
                offered,
                leftOut));
        }

        return new BulkCreateSuggestResult(suggestions, matches);
    }
}
