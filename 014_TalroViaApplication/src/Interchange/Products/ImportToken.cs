using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// One meaning the importer says in a language's own word.
/// A token whose text equals its meaning is canonical.
/// </summary>
[EditionFeature(Feature.ProductImport)]
public readonly record struct ImportToken(string Text, string Meaning)
{
    /// <summary>
    /// Ordinal comparison, so a token differing from its meaning only by case or culture is not
    /// canonical.
    /// </summary>
    public bool IsCanonical => string.Equals(Text, Meaning, StringComparison.Ordinal);
}
