using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// A buildable purchase-order draft: the client key, the optional
/// <see cref="OrderUid"/>, supplier, location, dates, note and lines.
/// </summary>
public sealed record PurchaseOrderDraft(
    Guid ClientKey,
    Guid? OrderUid,
    Guid SupplierUid,
    Guid LocationUid,
    DateOnly OrderDate,
    DateOnly? ExpectedDate,
    string Note,
    IReadOnlyList<PurchaseOrderLine> Lines);

/// <summary>The stable reference a send command targets — encodes nothing.</summary>
public readonly record struct PurchaseOrderReference(Guid OrderUid);

/// <summary>Send a <c>Draft</c> order; <see cref="ApprovedBy"/> optionally names who approved it.</summary>
public sealed record SendPurchaseOrder(Guid OrderUid, Guid? ApprovedBy = null);

/// <summary>End an operational order with a reason.</summary>
public sealed record EndPurchaseOrder(Guid OrderUid, string Reason);

/// <summary>
/// One operational choice applied to an order, dispatched by <see cref="Kind"/>.
/// <see cref="Reason"/> is the action note; <see cref="ApprovedBy"/> names an approver
/// and <see cref="ApprovalThreshold"/> carries the approval threshold.
/// </summary>
public sealed record PurchaseOrderAct(
    Guid OrderUid,
    PurchaseOrderActKind Kind,
    string? Reason,
    Guid? ApprovedBy,
    Money ApprovalThreshold);
