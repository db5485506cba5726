using System;
using System.Collections.Generic;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Sales;
using TalroVia.Core.Quantities;

namespace TalroVia.Composition;

/// <summary>
/// Answers the cart's stock questions from stock on hand.
///
/// It asks once per product and base unit and reuses the answer until it is told to
/// forget.
/// </summary>
public sealed class StockOnHandCartAdvisor : ICartStockAdvisor
{
    private readonly IStockOnHandQuery stock;
    private readonly IBatchPositionQuery? lots;
    private readonly Func<Guid?>? sellFrom;
    private readonly Dictionary<(Guid ProductUid, Unit Unit), Quantity?> known = new();

    public StockOnHandCartAdvisor(IStockOnHandQuery stock, IBatchPositionQuery? lots = null, Func<Guid?>? sellFrom = null)
    {
        this.stock = stock ?? throw new ArgumentNullException(nameof(stock));
        this.lots = lots;
        this.sellFrom = sellFrom;
    }

    /// <summary>What the batch holds at the place the till sells from, read afresh each time.</summary>
    public Quantity? AvailableInLot(Guid batchUid, Unit unit)
        => lots is not null && sellFrom?.Invoke() is { } place ? lots.At(batchUid, place, unit.BaseUnit) : null;

    public Quantity? Available(Guid productUid, Unit unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        // Keyed by base unit, so asking in a pack and in its base unit shares one read and one
        // answer.
        var key = (productUid, unit.BaseUnit);
        if (known.TryGetValue(key, out var recorded))
        {
            return recorded;
        }

        var onHand = stock.Read(productUid, unit);
        // An unspecified quantity is cached as null too, so a product with no known stock is not
        // queried again until Forget.
        Quantity? answer = onHand.Quantity.IsSpecified ? onHand.Quantity : null;
        // The dictionary is not locked, so every caller must use it from one thread.
        known[key] = answer;
        return answer;
    }

    /// <summary>Forgets every answer, for the next sale's cart.</summary>
    public void Forget()
    {
        known.Clear();
    }
}
