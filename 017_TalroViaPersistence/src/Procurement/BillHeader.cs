using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// The <c>purchase_bill</c> row as a writer composes it: its number in the series, the supplier's own bill
/// number, where its goods went, its totals and what was paid at the door, its times (the due time in Unix
/// seconds, 0 when due on receipt), the operation it belongs to and how its stock came in.
/// </summary>
internal sealed record BillHeader(
    Guid Uid,
    string DocumentNumber,
    long BusinessNumber,
    Guid SeriesUid,
    string SupplierBillNumber,
    Guid SupplierUid,
    Guid LocationUid,
    string DeliveryReference,
    PurchaseTotals Totals,
    Money PaidE4,
    string Note,
    Guid UserUid,
    DateTimeOffset ReceivedAtUtc,
    long DueAtUtc,
    Guid OperationUid,
    BillStockSource StockMovedBy,
    DateOnly BillDate,
    Guid? ClientKey);
