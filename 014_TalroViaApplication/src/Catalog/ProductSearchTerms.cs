/*
 * Builds the weighted search terms for one product. Every source text is tokenised, and each
 * distinct token keeps only the strongest weight any source gives it. Code and barcode tokens then
 * get an extra suffix key. The map is sorted ordinally, so the same inputs give the same list.
 * FeedsDiffer tells whether a product edit changed any product field that feeds these terms.
 * Barcodes and option values are not part of that check, since they are passed to For separately.
 */
using TalroVia.Core.Search;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

public static class ProductSearchTerms
{
    public static IReadOnlyList<SearchTermEntry> For(
        Product product,
        IReadOnlyList<string>? barcodes = null,
        string categoryName = "",
        string brandName = "",
        IReadOnlyList<string>? optionValues = null)
    {
        ArgumentNullException.ThrowIfNull(product);

        // Maps each token to the best weight seen so far, with ordinal keys. Because a weaker
        // weight never replaces a held one, the order of the Add calls below does not change the
        // final weights.
        var strongest = new Dictionary<string, SearchTermWeight>(StringComparer.Ordinal);

        Add(strongest, product.Name, SearchTermWeight.Name);
        Add(strongest, product.NameUrdu, SearchTermWeight.Name);
        Add(strongest, product.ReceiptName, SearchTermWeight.Name);

        foreach (var value in optionValues ?? [])
        {
            // A colour or a size is far likelier a second beside the differing main word than the
            // main reference (a `red` or an `xl` is a common word), and a weaker second does not
            // beat the fuller main anyway; filed alone it ranks the colour above every same-word
            // sibling. A single word only: a phrase bonuses only whole-word continuous matches, and
            // `Extra Large` under a plain colon is too fine a line.
            AddWords(strongest, value, SearchTermWeight.Facet);
        }

        Add(strongest, product.Sku, SearchTermWeight.Code);
        Add(strongest, product.ProductCode, SearchTermWeight.Code);
        Add(strongest, categoryName, SearchTermWeight.Reference);
        Add(strongest, brandName, SearchTermWeight.Reference);
        Add(strongest, product.GenericName, SearchTermWeight.Reference);
        Add(strongest, product.SaltComposition, SearchTermWeight.Reference);

        foreach (var tag in product.Tags)
        {
            Add(strongest, tag, SearchTermWeight.Tag);
        }

        foreach (var barcode in barcodes ?? [])
        {
            Add(strongest, barcode, SearchTermWeight.Barcode);
        }

        // Must run after every Add, because it reads the finished map. A code token that a
        // stronger non-code source has since claimed no longer counts as Code or Barcode, so it
        // gets no suffix key.
        AddSuffixKeys(strongest);

        var terms = new List<SearchTermEntry>();
        // Ordinal sorting makes the result independent of the dictionary's insertion order.
        terms.AddRange(strongest.OrderBy(static entry => entry.Key, StringComparer.Ordinal)
            .Select(static entry => new SearchTermEntry(entry.Key, entry.Value)));
        return terms.AsReadOnly();
    }

    public static bool FeedsDiffer(Product before, Product after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        // Category and brand are compared by uid rather than by name. Tags are compared in
        // sequence, so reordering the same tags counts as a change.
        return !string.Equals(before.Name, after.Name, StringComparison.Ordinal)
            || !string.Equals(before.NameUrdu, after.NameUrdu, StringComparison.Ordinal)
            || !string.Equals(before.ReceiptName, after.ReceiptName, StringComparison.Ordinal)
            || !string.Equals(before.Sku, after.Sku, StringComparison.Ordinal)
            || !string.Equals(before.ProductCode, after.ProductCode, StringComparison.Ordinal)
            || !string.Equals(before.GenericName, after.GenericName, StringComparison.Ordinal)
            || !string.Equals(before.SaltComposition, after.SaltComposition, StringComparison.Ordinal)
            || before.CategoryUid != after.CategoryUid
            || before.BrandUid != after.BrandUid
            || !before.Tags.SequenceEqual(after.Tags, StringComparer.Ordinal);
    }

    private static void AddSuffixKeys(Dictionary<string, SearchTermWeight> strongest)
    {
        // ToArray takes a snapshot first, because the loop writes new keys into the same
        // dictionary.
        foreach (var (term, weight) in strongest.ToArray())
        {
            // Only Code and Barcode terms get a suffix key. Empty terms and terms of 64 characters
            // or more are skipped.
            if (weight is not (SearchTermWeight.Code or SearchTermWeight.Barcode) || term.Length >= 64 || term.Length == 0)
            {
                continue;
            }

            var key = SearchNormaliser.SuffixKey(term);
            // A suffix key that matches an existing token replaces it only when the code's weight
            // ranks higher. This keeps, for example, a name token from being downgraded.
            if (!strongest.TryGetValue(key, out var held) || Stronger(weight, held))
            {
                strongest[key] = weight;
            }
        }
    }

    private static bool Stronger(SearchTermWeight candidate, SearchTermWeight held) => Rank(candidate) > Rank(held);

    /// <summary>
    /// Rank doubles each weight's value and places Facet at twice Code plus one. Facet's own enum
    /// value is ignored. For example, if Code were 3, Code would rank 6, Facet 7, and a weight of
    /// value 4 would rank 8. Since every other rank is even and Facet's is odd, Facet never ties
    /// with another weight.
    /// </summary>
    private static int Rank(SearchTermWeight weight) => weight == SearchTermWeight.Facet ? 2 * (int)SearchTermWeight.Code + 1 : 2 * (int)weight;

    private static void AddWords(Dictionary<string, SearchTermWeight> strongest, string? value, SearchTermWeight weight)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        foreach (var term in SearchNormaliser.Tokenise(value))
        {
            // Tokenise can yield tokens that contain a space. Add keeps such tokens, but facets
            // skip them.
            if (term.Contains(' ', StringComparison.Ordinal))
            {
                continue;
            }

            if (!strongest.TryGetValue(term, out var held) || Stronger(weight, held))
            {
                strongest[term] = weight;
            }
        }
    }

    private static void Add(Dictionary<string, SearchTermWeight> strongest, string? value, SearchTermWeight weight)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        foreach (var term in SearchNormaliser.Tokenise(value))
        {
            // The comparison is strict, so on a tie the weight already held stays.
            if (!strongest.TryGetValue(term, out var held) || Stronger(weight, held))
            {
                strongest[term] = weight;
            }
        }
    }
}
