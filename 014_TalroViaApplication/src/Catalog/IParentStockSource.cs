namespace TalroVia.Application.Catalog;

/// <summary>Where a product's own stock stands, location by location.</summary>
public interface IParentStockSource
{
    /// <summary>The locations holding the product's own stock, with the quantity at each.</summary>
    IReadOnlyList<ParentStockPosition> PositionsOf(Guid productUid);
}
