namespace TalroVia.Application.Catalog;

/// <summary>
/// How a product was reached by a search, strongest first: a lower value ranks ahead. The
/// catalogue's own word kinds (exact, prefix, inside, typo) sit at 4 to 7, so a ranking key's kind
/// plus four is its tier.
/// </summary>
public enum SearchMatchTier
{
    /// <summary>Named by the caller or by a filter, ahead of anything the words found.</summary>
    Pinned = 0,

    /// <summary>The whole typed text is a product's word, SKU or barcode.</summary>
    Exact = 4,

    /// <summary>The typed text begins one of the product's words.</summary>
    Prefix = 5,

    /// <summary>The typed text stands inside one of the product's words.</summary>
    Contains = 6,

    /// <summary>Reached only by tolerating a typing slip.</summary>
    Fuzzy = 7,

    /// <summary>The typed text begins the product's SKU or barcode.</summary>
    TitlePrefix = 8,

    /// <summary>The typed text is one of the product's other indexed terms.</summary>
    ExactAttribute = 9,

    /// <summary>The typed text begins one of the product's other indexed terms.</summary>
    AttributePrefix = 10,

    /// <summary>The typed text ends one of the product's codes, read backwards from the suffix index.</summary>
    BackwardSuffix = 11,

    /// <summary>Reached only through the catalogue's prefix table, never a leading title match.</summary>
    CatalogPrefix = 12,
}
