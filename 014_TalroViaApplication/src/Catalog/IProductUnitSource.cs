namespace TalroVia.Application.Catalog;

/// <summary>Reads the serial units a product holds, for its details page.</summary>
public interface IProductUnitSource
{
    /// <summary>At most <paramref name="max"/> of the product's units, <paramref name="preferred"/> first when held, with their count.</summary>
    ProductUnits Read(Guid productUid, int max, Guid? preferred, string country);
}
