namespace TalroVia.Application.Interchange.Library;

using TalroVia.Core.Editions;

/// <summary>A library search page with the sidebar facet values over the whole match set, and the shop's own
/// total (all selectable) over the whole library.</summary>
[EditionFeature(Feature.LibraryCatalog)]
public sealed record LibrarySearchResult(IReadOnlyList<LibrarySearchRow> Rows, int Total,
    IReadOnlyList<string> Categories, IReadOnlyList<string> Brands, int InShopTotal,
    int Selectable = 0);
