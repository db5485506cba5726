using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The request to take a sold serial back into stock: one row naming the
/// device. `ClientKey` is the caller's idempotency key. `ReceivedCost` is the
/// received unit cost; it is stripped for a reader without cost permission
/// before the intake runs.
/// </summary>
[EditionFeature(Feature.SerialNumbers)]
public sealed record SerialReadmission(
    Guid ClientKey,
    Guid LocationUid,
    DeviceIntakeRow Row,
    Money? ReceivedCost = null,
    Guid? SupplierUid = null,
    MovementReason Reason = MovementReason.PurchaseReceipt,
    string Note = "");
