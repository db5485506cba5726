using TalroVia.Application.Security;

namespace TalroVia.Application.Help;

/// <summary>One article the help search found, and where the match lay.</summary>
public sealed record HelpSearchResult(HelpArticle Article, HelpMatchKind Kind);

/// <summary>
/// Where articles are found by the words they hold: a match of every word the shopkeeper typed, the strongest place
/// any one of those words was found setting how a result is ranked over the others.
/// </summary>
public sealed class HelpSearch
{
    private readonly IReadOnlyList<Indexed> index;

    /// <summary>Searches the <paramref name="catalog"/> as the shopkeeper holding <paramref name="permissions"/> may read it, omitting the article a permission stops it showing.</summary>
    public HelpSearch(HelpCatalog catalog, IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(permissions);

        // The index is a snapshot of what this shopkeeper may read at construction; a later change
        // to the permission set is not seen.
        index = [.. catalog.PermittedFor(permissions).Select(Index)];
    }

    /// <summary>
    /// The articles that hold every word of <paramref name="text"/>, ranked by the strongest place any one of those
    /// words was found, then by topic and reading order; at most <paramref name="limit"/> of them.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="limit"/> is not positive.</exception>
    public IReadOnlyList<HelpSearchResult> Query(string text, int limit = 20)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        // Splitting on null separators splits on any whitespace, and upper-casing here matches the
        // upper-cased index, so "till" and "TILL" find the same articles.
        var terms = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries)
            .Select(term => term.ToUpperInvariant())
            .ToArray();
        // Text of only whitespace yields no terms and returns nothing rather than every article.
        if (terms.Length == 0)
            return [];

        var hits = new List<HelpSearchResult>();
        foreach (var entry in index)
        {
            // Starts at the weakest kind and moves toward the lower, stronger values, so an
            // article whose terms match as Title and Body ranks as Title.
            var strongest = HelpMatchKind.Body;
            var everyTermFound = true;
            foreach (var term in terms)
            {
                var kind = Locate(entry, term);
                if (kind is null)
                {
                    everyTermFound = false;
                    // One missing term rules the article out, so later terms need not be located.
                    break;
                }

                if (kind.Value < strongest)
                    strongest = kind.Value;
            }

            if (everyTermFound)
                hits.Add(new HelpSearchResult(entry.Article, strongest));
        }

        return
        [
            .. hits
                .OrderBy(hit => hit.Kind)
                .ThenBy(hit => hit.Article.Topic)
                .ThenBy(hit => hit.Article.Order)
                .ThenBy(hit => hit.Article.Id.Value, StringComparer.Ordinal)
                .Take(limit)
        ];
    }

    private static HelpMatchKind? Locate(Indexed entry, string term)
    {
        // Checks run from strongest to weakest place, so each term reports only the best place it
        // occurs.
        if (entry.Title.Contains(term, StringComparison.Ordinal))
            return HelpMatchKind.Title;

        if (entry.Keywords.Contains(term, StringComparison.Ordinal))
            return HelpMatchKind.Keyword;

        if (entry.Headings.Contains(term, StringComparison.Ordinal))
            return HelpMatchKind.Heading;

        return entry.Body.Contains(term, StringComparison.Ordinal) ? HelpMatchKind.Body : null;
    }

    /// <summary>
    /// Lists are joined with a newline so a term cannot match across the boundary of two keywords
    /// or headings; the summary counts as body text.
    /// </summary>
    private static Indexed Index(HelpArticle article) => new(
        article,
        article.Title.ToUpperInvariant(),
        string.Join('\n', article.Keywords).ToUpperInvariant(),
        string.Join('\n', article.Sections.Select(section => section.Heading)).ToUpperInvariant(),
        string.Join('\n', new[] { article.Summary }.Concat(article.Sections.SelectMany(section => section.Paragraphs)))
            .ToUpperInvariant());

    private sealed record Indexed(
        HelpArticle Article,
        string Title,
        string Keywords,
        string Headings,
        string Body);
}
