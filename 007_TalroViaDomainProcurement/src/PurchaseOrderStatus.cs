namespace TalroVia.Domain.Procurement;

/// <summary>
/// Only Draft is editable; Received and Closed both end receiving, told apart by whether the full
/// quantity arrived.
/// </summary>
public enum PurchaseOrderStatus
{
    /// <summary>In preparation. The only state the order can be edited in, and not yet an obligation on anyone.</summary>
    Draft = 1,
    /// <summary>Sent to the supplier. Open for receiving.</summary>
    Sent,
    /// <summary>At least one receipt is against it, but not all of the ordered quantity has arrived.</summary>
    PartReceived,
    /// <summary>Fully received. Nothing more is outstanding.</summary>
    Received,
    /// <summary>Closed on purpose with quantity still outstanding. Kept apart from <c>Received</c> so a report can tell a
    /// delivery that arrived whole from one that was accepted incomplete.</summary>
    Closed,
    /// <summary>Cancelled before it was received.</summary>
    Cancelled,
}
