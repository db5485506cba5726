using System;
using System.Collections.Generic;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// The rows the product index is built from: no searching, no ranking, no caching, just which catalogue rows a build reads.
/// </summary>
public interface ISearchCatalogueSource
{
    /// <summary>The term rows of the products' names, for the terms the index searches.</summary>
    IReadOnlyList<SearchTermRow> ReadNameTerms();

    /// <summary>The product states the index serves results from.</summary>
    IReadOnlyList<ProductSearchState> ReadProductStates();

    /// <summary>How often each item was sold in the last <paramref name="days"/> days.</summary>
    IReadOnlyDictionary<Guid, int> ReadPopularity(int days);

    /// <summary>
    /// The packing-unit term rows of the products' variants. None by default.
    /// </summary>
    IReadOnlyList<SearchTermRow> ReadPackTerms() => [];
}
