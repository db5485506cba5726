using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// What is on hand of a product, for the one question the cart asks of stock at this stage:
/// whether a buyer may take any at all.
///
/// The cart owns none of it. The branch may oversell through its policy, and a negative figure
/// is real business data that outranks any safety check - a cached or coerced zero would
/// silently refuse a sale the branch allows.
/// </summary>
public interface ICartStockAdvisor
{
    /// <summary>
    /// What the branch holds of a product, in stock units. Never coerced to zero: a negative
    /// figure is real business data, and a read that cannot complete in time is none at all,
    /// which reads exactly like not knowing.
    /// </summary>
    Quantity? Available(Guid productUid, Unit unit);

    /// <summary>What one batch holds where the till sells from, in the unit's base unit; null when not known.</summary>
    Quantity? AvailableInLot(Guid batchUid, Unit unit) => null;
}
