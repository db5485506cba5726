/*
 * Plain row records that the search catalogue host reads from its source before each build.
 */
using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Name terms and pack terms share this shape, so they can be joined into one list.
/// </summary>
public readonly record struct SearchTermRow(Guid ProductUid, string Term, SearchTermWeight Weight);

public readonly record struct ProductSearchState(Guid ProductUid, bool IsArchived);
