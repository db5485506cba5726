using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The option value names a page of variants spells, read in one set-based call.</summary>
public interface IVariantOptionWords
{
    /// <summary>
    /// The value names of each variant on the page, in attribute order, with the names of their
    /// attributes in <paramref name="attributeNames"/>.
    /// </summary>
    Dictionary<Guid, IReadOnlyList<string>> WordsOf(IReadOnlyList<Product> page, out Dictionary<Guid, IReadOnlyList<string>> attributeNames);
}
