namespace TalroVia.Domain.Procurement;

/// <summary>
/// Which moves a purchase order's status may make. None of it reads records: the caller passes the
/// status the order stands in now.
/// </summary>
/// <remarks>
/// A draft is sent to the supplier; a sent order with nothing received can be cancelled or reopened
/// for edits (back to <see cref="PurchaseOrderStatus.Draft"/>); an order waiting on the rest of its
/// goods can be closed short. Received, closed and cancelled orders make no further move.
/// </remarks>
public static class PurchaseOrderTransitions
{
    /// <summary>
    /// Whether <paramref name="target"/> is a status a draft leaves for: only
    /// <see cref="PurchaseOrderStatus.Sent"/>.
    /// </summary>
    public static bool FromDraft(PurchaseOrderStatus target) => target is PurchaseOrderStatus.Sent;

    /// <summary>
    /// Whether an order in <paramref name="status"/> can go back to a draft for edits: only a
    /// <see cref="PurchaseOrderStatus.Sent"/> order, before any goods arrive.
    /// </summary>
    public static bool CanReopen(PurchaseOrderStatus status) => status is PurchaseOrderStatus.Sent;

    /// <summary>
    /// Whether an order in <paramref name="status"/> can be closed short: only a
    /// <see cref="PurchaseOrderStatus.PartReceived"/> order, whose remainder will not come.
    /// </summary>
    public static bool CanClose(PurchaseOrderStatus status) => status is PurchaseOrderStatus.PartReceived;

    /// <summary>
    /// Whether an order in <paramref name="status"/> can be cancelled: only a
    /// <see cref="PurchaseOrderStatus.Sent"/> order, before any goods arrive.
    /// </summary>
    public static bool CanCancel(PurchaseOrderStatus status) => status is PurchaseOrderStatus.Sent;
}
