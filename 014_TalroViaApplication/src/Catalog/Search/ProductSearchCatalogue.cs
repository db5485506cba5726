using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// The product search reader's view of the catalogue: build it once, match and suggest against
/// it on every keystroke. Built from the working set by <see cref="CatalogueBuilder"/>.
/// Empty when the business has no products.
/// </summary>
public sealed class ProductSearchCatalogue
{
    // The fields the product name lives in. Product search only ever matches against these bits.
    private const uint NameFieldBits = 103u;

    /// <summary>
    /// Null only for the empty catalogue; every method checks it before touching the arrays.
    /// </summary>
    private readonly CatalogueArrays? data;

    // The spelling pass: up to this many words replace one typed word, up to this many are tried
    // in place of the whole query.
    private const int AlternativesPerWord = 2;
    private const int CombinationsTried = 8;

    private ProductSearchCatalogue()
    {
        ProductCount = 0;
        WordCount = 0;
    }

    private ProductSearchCatalogue(CatalogueArrays data)
    {
        this.data = data;
        ProductCount = data.Uids.Length;
        WordCount = data.Words.Count;
    }

    /// <summary>Products indexed, in any state.</summary>
    public int ProductCount { get; }

    /// <summary>Distinct words in the index, across every field.</summary>
    public int WordCount { get; }

    /// <summary>The empty catalogue, for a business with no products.</summary>
    public static ProductSearchCatalogue Empty { get; } = new();

    /// <summary>Builds the catalogue from one read of the working set.</summary>
    public static ProductSearchCatalogue Build(SearchCatalogueInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.Terms);
        ArgumentNullException.ThrowIfNull(input.Products);
        ArgumentNullException.ThrowIfNull(input.Popularity);

        // A business with neither products nor terms skips the builder; the builder may still
        // return null, which also yields the empty catalogue.
        return input.Products.Count == 0 && input.Terms.Count == 0
            ? Empty
            : CatalogueBuilder.Build(input) is { } data
                ? new ProductSearchCatalogue(data)
                : Empty;
    }

    private static readonly CatalogueResult NoMatches = new([], false);

    /// <summary>Products whose names match <paramref name="query"/>, one sweep per word.</summary>
    public CatalogueResult Match(string query, SearchWeightMask fields, bool includeArchived, int limit)
    {
        ArgumentNullException.ThrowIfNull(query);
        if (limit <= 0 || data is null)
        {
            return NoMatches;
        }

        // Any bits outside the name fields are dropped, so a mask naming only other fields matches
        // nothing.
        var fieldBits = fields.Bits & NameFieldBits;
        if (fieldBits == 0)
        {
            return NoMatches;
        }

        var typed = QueryWords.Parse(query);
        return typed.Length == 0
            ? NoMatches
            : CatalogueQuery.Run(data, typed, fieldBits, includeArchived, limit);
    }

    /// <summary>
    /// Alternative query strings the reader would accept when <paramref name="query"/> matches
    /// nothing, ordered by how many products each finds. A misspelt word is
    /// corrected in place; every other word is kept as typed, so prefix matching still applies.
    /// </summary>
    public IReadOnlyList<SearchSuggestion> Suggest(string query, SearchWeightMask fields, bool includeArchived, int maximum)
    {
        ArgumentNullException.ThrowIfNull(query);
        var fieldBits = fields.Bits & NameFieldBits;
        if (data is null || maximum <= 0 || fieldBits == 0)
        {
            return [];
        }

        var typed = QueryWords.Parse(query);
        if (typed.Length == 0)
        {
            return [];
        }

        // Every typed word's options: the word as typed, or its corrections, closest first.
        var perWord = new List<string[]>();
        var anyCorrected = false;
        foreach (var word in typed)
        {
            var options = Alternatives(data, word);
            // A word counts as corrected when it has a second option or its only option differs
            // from the typed text; with no correction anywhere there is nothing to suggest.
            anyCorrected |= options.Length > 1 || !string.Equals(options[0], word.Text, StringComparison.Ordinal);
            perWord.Add(options);
        }

        if (!anyCorrected)
        {
            return [];
        }

        // The cross product of the alternatives, correction cost summed. Capped: enough work, not
        // an exhaustive spell checker.
        var combinations = new List<(string Query, int Cost)> { ("", 0) };
        foreach (var options in perWord)
        {
            var grown = new List<(string, int)>();
            foreach (var (prefix, cost) in combinations)
            {
                for (var position = 0; position < options.Length; position++)
                {
                    // Cost is the option's rank in its list, so taking the closest correction adds
                    // nothing and the second adds one; a query's cost is the sum.
                    grown.Add((prefix.Length == 0 ? options[position] : $"{prefix} {options[position]}", cost + position));
                }
            }

            combinations = grown;

            // Without this cap the list grows as the product of the option counts, up to 2^8 = 256
            // for eight words; trimming to the 32 cheapest keeps each step bounded.
            if (combinations.Count > 32)
            {
                combinations = combinations.OrderBy(pair => pair.Cost).Take(32).ToList();
            }
        }

        var asTyped = string.Join(' ', typed.Select(word => word.Text));
        var suggestions = new List<SearchSuggestion>();
        foreach (var (text, _) in combinations.OrderBy(pair => pair.Cost).Take(CombinationsTried))
        {
            // The unchanged query is already known to match nothing, so it is not probed again.
            if (string.Equals(text, asTyped, StringComparison.Ordinal))
            {
                continue;
            }

            // A limit of one keeps the probe cheap; only the total count is used.
            var probe = CatalogueQuery.Run(data, QueryWords.Parse(text), fieldBits, includeArchived, 1);
            if (probe.TotalMatched > 0)
            {
                suggestions.Add(new(text, probe.TotalMatched));
            }
        }

        // Products found decide the order; combinations with equal counts keep their cost order.
        return [.. suggestions.OrderByDescending(each => each.Count).Take(maximum)];
    }

    /// <summary>
    /// The word as typed when it needs no correction; otherwise up to two corrections from the
    /// dictionary, closest first. A word the dictionary already holds the start of is kept as
    /// typed; so is a short one or one that is not Latin only.
    /// </summary>
    private static string[] Alternatives(CatalogueArrays data, TypedWord word)
    {
        var text = word.Text;
        // Words under five letters are kept, as two edits could turn them into too many unrelated
        // words.
        if (!word.IsLatinOnly || text.Length < 5 || HoldsStart(data.Words, text))
        {
            return [text];
        }

        var corrections = new List<(string Word, int Distance)>();
        for (var position = 0; position < data.Words.Count; position++)
        {
            // Only the words the query match scans, and only those close enough in length.
            if (!data.Words.IsScanned(position) || Math.Abs(data.Words.LengthOf(position) - text.Length) > 2)
            {
                continue;
            }

            var distance = SpellingDistance.Between(text, data.Words[position], budget: 2);
            if (distance <= 2)
            {
                corrections.Add((data.Words.Materialise(position), distance));
            }
        }

        if (corrections.Count == 0)
        {
            return [text];
        }

        return corrections
            .OrderBy(each => each.Distance)
            .ThenBy(each => Math.Abs(each.Word.Length - text.Length))
            .ThenBy(each => each.Word, StringComparer.Ordinal)
            .Select(each => each.Word)
            .Take(AlternativesPerWord)
            .ToArray();
    }

    /// <summary>
    /// True when the index holds a word the query could be prefix-matching. The query is a prefix,
    /// so the suggester must not second-guess a word that has one: it would hand back a search
    /// that finds something else.
    /// </summary>
    private static bool HoldsStart(WordTable words, string text)
    {
        // The lower bound is the first indexed word not below the text in the table's order; if
        // any word starts with the text, it is this one.
        var first = words.LowerBound(text.AsSpan());
        return first < words.Count && words[first].StartsWith(text.AsSpan(), StringComparison.Ordinal);
    }
}

/// <summary>An alternative query the reader would accept, and how many products it would find.</summary>
public sealed record SearchSuggestion(string Query, int Count);
