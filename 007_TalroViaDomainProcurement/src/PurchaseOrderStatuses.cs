namespace TalroVia.Domain.Procurement;

/// <summary>
/// The arithmetic of a purchase order's life: which statuses are still
/// open, and what the order reads as once goods have arrived against it.
/// None of it reads records.  The caller passes ordered and received
/// amounts in base units.
/// </summary>
public static class PurchaseOrderStatuses
{
    /// <summary>
    /// Whether an order in this status is still open —
    /// <see cref="PurchaseOrderStatus.Draft"/>, <see cref="PurchaseOrderStatus.Sent"/> or
    /// <see cref="PurchaseOrderStatus.PartReceived"/>.
    /// </summary>
    public static bool IsOpen(this PurchaseOrderStatus status)
        => status is PurchaseOrderStatus.Draft or PurchaseOrderStatus.Sent or PurchaseOrderStatus.PartReceived;

    /// <summary>
    /// What an order reads as once its goods have arrived.  If every ordered
    /// line is received in full, the order reads
    /// <see cref="PurchaseOrderStatus.Received"/>.  If some goods have
    /// arrived but some quantity is still outstanding, it reads
    /// <see cref="PurchaseOrderStatus.PartReceived"/>.  If nothing has
    /// arrived, it reads <see cref="PurchaseOrderStatus.Sent"/>.  An order
    /// without lines never reads received.
    /// </summary>
    public static PurchaseOrderStatus AfterReceipts(
        IReadOnlyList<(long OrderedScaledUnits, long ReceivedScaledUnits)> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // An empty list starts uncovered, so an order without lines reads Sent and never Received.
        var covered = lines.Count > 0;
        var any = false;
        foreach (var (ordered, received) in lines)
        {
            if (received > 0) any = true;
            // Over-receipt on one line does not make up for a shortage on another; each line must
            // cover its own order.
            if (received < ordered) covered = false;
        }
        // For example, lines (10, 4) and (5, 5) read PartReceived, (10, 0) reads Sent, and (10,
        // 12) reads Received.
        return !covered ? (any ? PurchaseOrderStatus.PartReceived : PurchaseOrderStatus.Sent) : PurchaseOrderStatus.Received;
    }
}
