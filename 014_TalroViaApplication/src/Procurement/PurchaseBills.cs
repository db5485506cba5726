using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One row of the supplier-bill ledger — flat, never an entity: the bill's own terms, payment state and
/// goods path. <see cref="BillUid"/> is the durable public key of the bill. <see cref="StockMovedBy"/> tells
/// what moved the stock for this bill.
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed record PurchaseBillRow(
    Guid BillUid, string DocumentNumber, string SupplierBillNumber,
    Guid SupplierUid, string SupplierName,
    DateOnly BillDate, DateOnly BusinessDay, DateTimeOffset? DueAtUtc,
    Money Total, Money Paid, Money Outstanding, BillStatus Status, int DaysOverdue,
    BillStockSource StockMovedBy, int ReceiptCount,
    // Goods sent back to the supplier against this bill; `null` where there is nothing to show.
    Money? Returned = null,
    // The trade-in's sale number when the bill was created by a trade-in; empty otherwise.
    string TradeInSaleNumber = "");

/// <summary>The page fused into one round-trip: the matching rows, the total count of matches, the open-book
/// tiles and the count of bills waiting for a ruling.</summary>
[EditionFeature(Feature.Procurement)]
public sealed record PurchaseBillListPage(
    IReadOnlyList<PurchaseBillRow> Rows, int TotalCount, PayablesDue Tiles, int WaitingForBill)
{
    /// <summary>
    /// Reads as an empty list when Rows is null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<PurchaseBillRow> Items => Rows ?? Array.Empty<PurchaseBillRow>();
}
