using Editions = TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// The shared variant-pair canonical form. Each attribute and value is folded, the pairs are sorted ordinally by attribute, and they are joined
/// with <c>=</c> inside a pair and <c>;</c> between pairs.
/// </summary>
[Editions.EditionFeature(Editions.Feature.ProductImport)]
public static class ImportVariantKeys
{
    /// <summary>The canonical <c>variant_key</c> for the option set.</summary>
    public static string Canonical(IEnumerable<ImportVariantPair> pairs)
    {
        ArgumentNullException.ThrowIfNull(pairs);
        // Sorting after folding makes the key independent of the order the pairs were stated in;
        // e.g. (Size, M),(Colour, Red) and (colour, red),(size, m) both give "colour=red;size=m".
        return string.Join(
            ';',
            pairs.Select(pair => (Attribute: ImportText.Fold(pair.Attribute), Value: ImportText.Fold(pair.Value)))
                .OrderBy(pair => pair.Attribute, StringComparer.Ordinal)
                .Select(pair => pair.Attribute + "=" + pair.Value)
        );
    }
}
