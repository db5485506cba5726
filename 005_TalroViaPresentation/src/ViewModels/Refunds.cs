using Avalonia.Media;
using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The return-void dialog's answer: its kind, the verdict, and any detail to show.</summary>
public readonly record struct ReturnVoidResult(
    ReturnVoidKind Kind,
    ReturnVoidVerdict Verdict = default,
    string Detail = "",
    TalroVia.Core.Quantities.Quantity? Available = null);

/// <summary>A past return as the ledger lists it — the return, the sale it came from, and how it was
/// settled.</summary>
public sealed record ReturnRowViewModel(
    Guid Uid,
    string Number,
    string Date,
    string Day,
    string Time,
    string OriginalSale,
    string Customer,
    string Reason,
    string Settlement,
    string Outcome,
    StatusTone Tone,
    string Value,
    string Status = "",
    StatusTone StateTone = StatusTone.Neutral);

/// <summary>A receipt-less return awaiting settlement — the request, the refund mode, an optional
/// store-credit expiry and approving supervisor, and whether it is an exchange.</summary>
public sealed record NoReceiptConfirmRequest(
    NoReceiptRequest Request,
    RefundMode Mode,
    StoreCreditExpiry? Expiry,
    Guid? ApprovedBy,
    bool IsExchange);

/// <summary>One saved return line as the modal renders it — the item, its amounts and reason,
/// and where its stock went.</summary>
public sealed record ReturnHistoryLineViewModel(
    string Item,
    string Quantity,
    string UnitPrice,
    string Amount,
    string Reason,
    string Serial,
    string Stock,
    string StockLocation,
    StatusTone StockTone)
{
    /// <summary>
    /// Empty string means no serial. A null Serial would throw here rather than read as false, so
    /// builders must pass "" when the item has none.
    /// </summary>
    public bool HasSerial => Serial.Length > 0;

    /// <summary>
    /// Empty string means no stock location to show. As with HasSerial, a null value would throw
    /// here, so "" stands for none.
    /// </summary>
    public bool HasStockLocation => StockLocation.Length > 0;
}
