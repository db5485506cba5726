using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Reads the variant library — the attributes and their values that
/// combine into a parent's variants — and its current picture, so the
/// editor and the posting path never re-derive either on their own.
/// </summary>
[EditionFeature(Feature.Variants)]
public interface IVariantStore
{
    /// <summary>
    /// Archived attributes are left out unless asked for, so the editor can still show one that
    /// existing variants already carry.
    /// </summary>
    IReadOnlyList<ProductAttribute> Attributes(bool includeArchived = false);

    ProductAttribute? FindAttribute(Guid uid);

    ProductAttribute? FindAttributeByCode(string code);

    /// <summary>
    /// Only the values of the one attribute named; archived values are left out unless asked for.
    /// </summary>
    IReadOnlyList<ProductAttributeValue> Values(Guid attributeUid, bool includeArchived = false);

    ProductAttributeValue? FindValue(Guid uid);

    /// <summary>
    /// Saves the attribute on its own; its values are saved one by one through SaveValue.
    /// </summary>
    void SaveAttribute(ProductAttribute attribute);

    void SaveValue(ProductAttributeValue value);

    /// <summary>Every value, attribute by attribute, each carrying how often it is used.</summary>
    IReadOnlyList<AttributeValueUsage> ValuesWithUsage();

    /// <summary>Whether a value is held by any product.</summary>
    bool IsValueInUse(Guid valueUid);

    /// <summary>The number of products holding the value.</summary>
    int ProductsCarrying(Guid valueUid);

    /// <summary>
    /// How a product is described as a variant, one coordinate per
    /// attribute. Empty for anything that is not a variant.
    /// </summary>
    IReadOnlyList<VariantCoordinate> CoordinatesOf(Guid productUid);

    /// <summary>
    /// The coordinates of every one of a parent's variants, gathered in one
    /// read so the matrix is not one query per cell. Keyed by the variant's
    /// uid; empty for a product that is not a parent, or has no variants.
    /// </summary>
    IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> CoordinatesUnder(Guid parentUid);

    /// <summary>
    /// The variant coordinates under a set of parents, in one read, keyed
    /// by the variant's uid.
    /// </summary>
    IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> CoordinatesUnderMany(
        IReadOnlyList<Guid> parentUids);
}
