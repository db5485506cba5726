namespace TalroVia.Application.Procurement;

/// <summary>Which of a purchase order's own acts a refusal is about — for the page's one message.</summary>
public enum PurchaseOrderActKind
{
    /// <summary>
    /// Send the order to its supplier.
    /// </summary>
    Send = 1,
    Approve,

    /// <summary>Acknowledge a pending edit for a shareable order.</summary>
    MarkShared,
    /// <summary>
    /// Cancel, close short and reopen are each refused by their own kind, so the message can name
    /// which act failed.
    /// </summary>
    Cancel,
    CloseShort,
    Reopen,
}
