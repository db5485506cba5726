using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One line of a posted receipt for reading.
/// </summary>
public sealed record GoodsReceiptLineView(
    Guid LineUid, int LineNo, Guid ProductUid, string ProductName,
    Guid? OrderLineUid,
    Quantity Quantity, Money UnitCost, Money LineTotal,
    DateOnly? ExpiresOn, string? BatchNo, Guid? BatchUid,
    WrittenPack Pack = default);

/// <summary>
/// A received delivery as read back at the detail path — the header, its lines, who received
/// it and when, and who voided it with the stated reason intact.
/// </summary>
public sealed record GoodsReceiptDetail(
    Guid ReceiptUid, string DocumentNumber,
    Guid SupplierUid, string SupplierName,
    Guid? OrderUid, string? OrderNumber,
    Guid LocationUid,
    DateTimeOffset ReceivedAtUtc,
    string? DeliveryReference, string? Note,
    Money Total, bool NoBillExpected, string? BillNumber,
    IReadOnlyList<GoodsReceiptLineView> Lines,
    DocumentAct Received,
    DocumentAct? Voided, string? VoidReason,
    Guid? BillUid = null,
    int DeviceCount = 0);
