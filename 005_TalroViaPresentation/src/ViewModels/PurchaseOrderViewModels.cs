/*
 * Immutable records carry purchase-order data to the views as preformatted strings: one row per
 * order in a list, one line per product in the detail, and one entry per delivery.
 */
namespace TalroVia.Presentation.ViewModels;

using TalroVia.Presentation.Views;

public sealed record PurchaseOrderListRowViewModel(
    Guid Uid,
    string Number,
    string Date,
    string Supplier,
    string Lines,
    string Total,
    string Expected,
    bool IsLate,
    string Late,
    string Status,
    StatusTone Tone,
    bool IsShared,
    string TotalNote = "",
    bool IsDemandList = false)
{
    /// <summary>
    /// True for any non-empty note; the default empty note gives false.
    /// </summary>
    public bool HasTotalNote => TotalNote.Length > 0;
}

public sealed record PurchaseOrderDetailLineViewModel(
    string ProductName,
    string Detail,
    string Ordered,
    string Arrived,
    string StillToCome,
    string CostEach);

public sealed record PurchaseOrderDeliveryViewModel(
    Guid ReceiptUid,
    string Text);
