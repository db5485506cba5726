using TalroVia.Core.Quantities;

namespace TalroVia.Application.Catalog;

/// <summary>A product's current on-hand quantity and value across every location.</summary>
public interface IStockOnHandQuery
{
    /// <summary>The product's on-hand position, in the base unit of <paramref name="unit"/>.</summary>
    StockOnHand Read(Guid productUid, Unit unit);
}
