using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One line of the سند المرتجع drawer. <see cref="Pack"/> and
/// <see cref="DeviceCodes"/> are optional and default to an empty pack and
/// null.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed record PurchaseReturnLineView(
    Guid LineUid,
    int LineNo,
    Guid ProductUid,
    string ProductName,
    Quantity Quantity,
    Money UnitCost,
    Money LineTotal,
    WrittenPack Pack = default,
    IReadOnlyList<string>? DeviceCodes = null);

/// <summary>The مرتجع drawer, keyed by the saved return's id, with its
/// supplier, source bill and lines.</summary>
[EditionFeature(Feature.Purchasing)]
public sealed record PurchaseReturnDetail(
    Guid ReturnUid,
    string DocumentNumber,
    Guid SupplierUid,
    string SupplierName,
    string? SupplierPhone,
    Guid BillUid,
    string BillNumber,
    DateOnly BillDay,
    string Reason,
    string Note,
    Money Total,
    DateTimeOffset PostedAtUtc,
    DateOnly BusinessDay,
    string ByName,
    IReadOnlyList<PurchaseReturnLineView> Lines);
