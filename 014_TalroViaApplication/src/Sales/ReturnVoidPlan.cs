using TalroVia.Application.Inventory;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Everything an undo of a return is checked and written from, gathered once so the check and the write
/// see the same thing: the record to write, the return as committed, the stock movements that take its
/// restock off again, the products those movements touch, and the shop's negative-stock rule.
/// </summary>
/// <param name="Record">The void-return record to write.</param>
/// <param name="Original">The return being undone, as it was committed.</param>
/// <param name="Reversal">One exact compensation for every restock entry the return posted.</param>
/// <param name="Products">The stocked products the reversal touches, by product uid; a product not found is absent.</param>
/// <param name="NegativeStock">Whether the reversal may take stock below zero.</param>
public sealed record ReturnVoidPlan(
    ReturnVoidRecord Record,
    ReturnDocument Original,
    IReadOnlyList<StockMovementRequest> Reversal,
    IReadOnlyDictionary<Guid, StockedProduct> Products,
    NegativeStockPolicy NegativeStock);
