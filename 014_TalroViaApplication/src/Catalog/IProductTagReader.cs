namespace TalroVia.Application.Catalog;

/// <summary>Reads the tags of several products in one call; a product store may offer it beside its own reads.</summary>
public interface IProductTagReader
{
    /// <summary>The tags of each product among <paramref name="productUids"/> that has any.</summary>
    IReadOnlyDictionary<Guid, IReadOnlyList<string>> TagsFor(IReadOnlyCollection<Guid> productUids);
}
