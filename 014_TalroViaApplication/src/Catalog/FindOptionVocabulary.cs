using TalroVia.Application.Catalog.Search;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The Find AND-panel drop-downs ask <see cref="IVariantStore"/> for the options and
/// value rows; this composes the two into the panel's row shapes.
///
/// Edition.Pro: the AND-panel is Pro.
/// </summary>
[EditionFeature(Feature.Pro)]
public sealed class FindOptionVocabulary : IFindOptionVocabulary
{
    /// <summary>
    /// Composes store rows only; it holds no state beyond the store, so each call reads afresh.
    /// </summary>
    private readonly IVariantStore variants;
    public FindOptionVocabulary(IVariantStore variants)
    {
        ArgumentNullException.ThrowIfNull(variants);
        this.variants = variants;
    }

    public IReadOnlyList<FindAttributeRow> Attributes()
    {
        return [.. variants.Attributes()
            .Select(attribute => new FindAttributeRow(attribute.Uid, attribute.Name))];
    }

    // Only values some variant names: a row that selects nothing earns no place.
    public IReadOnlyList<FindValueRow> ValuesInUse()
    {
        // Values with zero variants are dropped; an empty list means no value is used by any
        // variant yet.
        return [.. variants.ValuesWithUsage()
            .Where(usage => usage.Variants > 0)
            .Select(usage => new FindValueRow(usage.Value.Uid, usage.Value.AttributeUid, usage.Value.Name))];
    }
}
