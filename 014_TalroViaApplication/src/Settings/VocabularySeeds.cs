using TalroVia.Core.Editions;

namespace TalroVia.Application.Settings;

/// <summary>
/// The one place the built-in vocabulary set is exposed, so every caller reads the same list.
/// </summary>
public static class VocabularySeeds
{
    /// <summary>
    /// The built-in vocabulary of a business type, for a seat that may vary a product.
    /// </summary>
    /// <param name="type">The shop's business type.</param>
    /// <param name="has">
    /// The SEAT's right to vary a product: <c>session.Has(Feature.ProductVariants)</c>. For a seat WITHOUT the
    /// right this returns EMPTY. Must not be null.
    /// </param>
    /// <returns>
    /// The type's built-in vocabulary (<b>empty</b> for an axis-less type OR when
    /// <paramref name="has"/> denies the seat).
    /// </returns>
    public static IReadOnlyList<VocabularySeed> For(
        BusinessType type,
        Func<Feature, bool> has) {
        // This checks the delegate here so the error points at this method's caller, although the
        // inner For performs the same check.
        ArgumentNullException.ThrowIfNull( has );
        // The list starts as an empty collection; ReadSeeds always replaces it, so null is never
        // returned.
        IReadOnlyList<VocabularySeed> seeds = [];
        ReadSeeds(type, has, ref seeds );
        return seeds;
    }

    private static void ReadSeeds(BusinessType type, Func<Feature, bool> has, ref IReadOnlyList<VocabularySeed> seeds) {
        // This delegates to BusinessTypeVocabulary.For, which keeps this class returning exactly
        // the same list as the applier uses.
        seeds = BusinessTypeVocabulary.For( type, has );
    }
}
