namespace TalroVia.Application.Catalog;

/// <summary>Reads the lots a product holds, for its details page.</summary>
public interface IProductLotSource
{
    /// <summary>At most <paramref name="max"/> of the product's lots as of <paramref name="today"/>, with their count and totals.</summary>
    ProductLots Read(Guid productUid, DateOnly today, int max);
}
