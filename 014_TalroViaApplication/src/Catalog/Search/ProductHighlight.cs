namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Where a product's fields matched the words of a query — the spans the checkout product
/// search highlights on a line it already holds.
/// </summary>
public sealed class ProductHighlight
{
    /// <summary>The span of the line's name, when the name carries part of the query.</summary>
    public FieldHighlight? Name { get; }

    /// <summary>The spans of the other fields that carry part of the query.</summary>
    public IReadOnlyList<FieldHighlight> Fields { get; }

    /// <summary>The single field an operator is told about when the name says nothing.</summary>
    public FieldHighlight? Lead { get; }

    /// <summary>True when the name carries part of the query.</summary>
    public bool NameMatched => Name is not null;

    /// <summary>True when an attribute — size, colour, scent, form — is among the matched fields:
    /// the line matched a variant.</summary>
    public bool OptionsMatched => Fields.Any(each => each.Field == HighlightField.Options);

    /// <summary>True when the line is being shown because of a word it holds somewhere other than
    /// its name or its attributes, so the row says which field matched.</summary>
    public bool FoundElsewhere => !NameMatched && !OptionsMatched && Lead is not null;

    /// <summary>One field's span, when it carries part of the query.</summary>
    public FieldHighlight? Of(HighlightField field) =>
        field is HighlightField.Name ? Name : Fields.FirstOrDefault(each => each.Field == field);

    /// <summary>Absence of a match — no field carries any part of the query.</summary>
    public static ProductHighlight None { get; } = new(null, [], null);

    /// <summary>
    /// Internal so outside code goes through None or the matcher; the fields list is stored as
    /// given, not copied.
    /// </summary>
    internal ProductHighlight(FieldHighlight? name, IReadOnlyList<FieldHighlight> fields, FieldHighlight? lead)
    {
        Name = name;
        Fields = fields;
        Lead = lead;
    }
}

/// <summary>
/// A query captured once and asked of many products, so the same query is not parsed again
/// for every product the checkout dropdown holds.
/// </summary>
public sealed class HighlightQuery
{
    /// <summary>True for a query with no matchable word — there is nothing to highlight.</summary>
    public bool IsEmpty => Words.Length == 0;

    /// <summary>
    /// Set once in the constructor and never replaced; callers reuse one parsed query across many
    /// products rather than parsing per product.
    /// </summary>
    internal TypedWord[] Words { get; }

    /// <summary>Captures the words a query is asked with (QueryWords.Parse). Empty for a query
    /// with nothing to match.</summary>
    public static HighlightQuery Parse(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            // Blank or whitespace input returns the shared Empty instance without calling the
            // parser, so callers can test IsEmpty rather than compare references.
            return Empty;
        }

        var words = QueryWords.Parse(query);
        // A query that parses to no words also returns the shared Empty, so every empty query is
        // the same instance with IsEmpty true.
        return words.Length is 0 ? Empty : new HighlightQuery(words);
    }

    /// <summary>A query with no matchable word — a screen asking it has nothing to highlight
    /// (ProductHighlight.None) and can skip its work outright.</summary>
    public static HighlightQuery Empty { get; } = new([]);

    /// <summary>
    /// Private so instances come only from Parse or Empty; the array is held as given, not copied.
    /// </summary>
    private HighlightQuery(TypedWord[] words) => Words = words;
}
