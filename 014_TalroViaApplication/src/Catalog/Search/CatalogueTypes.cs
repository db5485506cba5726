using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Everything <see cref="SearchHandler"/> reads before it can run the query — supplied by
/// the caller, not by the handler, so the handler stays a pure function.
/// </summary>
public sealed record SearchCatalogueInput(
    IReadOnlyList<SearchTermRow> Terms,
    IReadOnlyList<ProductSearchState> Products,
    /// <summary>
    /// Sale frequency per product, last 90 days. A product with no sales in that window may be
    /// absent — the handler treats an absent entry exactly like an explicit 0.
    /// </summary>
    IReadOnlyDictionary<Guid, int> Popularity);

/// <summary>One product's best match within a query — its strongest tier across all its terms.</summary>
public readonly record struct CatalogueMatch(
    Guid ProductUid,
    SearchMatchTier Tier,
    SearchTermWeight Weight,
    string MatchedTerm,
    int Edits,
    IReadOnlyList<string>? PackWords = null,
    bool InOwnWords = true);

/// <summary>
/// Matches holds at most 20 rows; when Truncated is set, TotalMatched counts the products beyond
/// that cap too. Because TotalMatched is an init property outside the positional parameters, a
/// result built without setting it reads 0.
/// </summary>
public sealed record CatalogueResult(IReadOnlyList<CatalogueMatch> Matches, bool Truncated)
{
    /// <summary>How many products matched before the 20-row cap — equal to <see cref="Matches"/>'s count unless <see cref="Truncated"/>.</summary>
    public int TotalMatched { get; init; }
}

/// <summary>
/// One contiguous run of matched characters inside a <see cref="FieldHighlight"/>'s text —
/// positioned data rather than a mrkup string, so the shell decides how to mark it up.
/// </summary>
public readonly record struct HighlightSpan(int Start, int Length)
{
    /// <summary>Exclusive end index — <c>Start + Length</c>.</summary>
    public int End => Start + Length;
}

/// <summary>
/// Each span indexes into Text, so Start + Length must not pass Text's length. For example, a span
/// (2, 3) covers indices 2 to 4, and End is 5.
/// </summary>
public sealed record FieldHighlight(HighlightField Field, string Text, IReadOnlyList<HighlightSpan> Spans);
