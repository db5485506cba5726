namespace TalroVia.Application.Catalog;

/// <summary>Reads the variants of each variant-family head in a batch.</summary>
public interface IParentVariantSource
{
    /// <summary>The variant set of each product among <paramref name="productUids"/> that heads a family.</summary>
    IReadOnlyDictionary<Guid, ParentVariantSet> Read(IReadOnlyCollection<Guid> productUids);
}
