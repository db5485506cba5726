using TalroVia.Application.Inventory;
using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// A write's movement requests paired with the stocked facts of their products, read
/// once before the write; a request whose product is not stocked carries none.
/// </summary>
public sealed record PreparedStockMovements(
    IReadOnlyList<(StockMovementRequest Request, StockedProduct? Product)> Movements);
