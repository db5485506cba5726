using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>What kind of transaction the sales counter is building.</summary>
public enum SaleMode
{
    /// <summary>
    /// Numbered from 0, so the default mode is an ordinary sale.
    /// </summary>
    Sale = 0,
    Return = 1,
    Exchange = 2,
    ResumedHeldOrder = 3,
    Quotation = 4,
    Training = 5,
}

/// <summary>
/// The SELL counter's modal overlays, entered and left through ONE
/// explicit mode transition.
/// </summary>
public enum SalesOverlayKind
{
    /// <summary>
    /// Overlay numbers are explicit; 11 is left unused.
    /// </summary>
    Payment = 1,
    ProductSearch = 2,
    CustomerSearch = 3,
    HeldOrders = 4,
    LineEditor = 5,
    NoteEditor = 6,
    ShortcutGuide = 7,
    Confirmation = 8,
    DrawerReason = 9,
    Approval = 10,
    Returns = 12,
    BatchChoice = 13,
    QuantityPrompt = 14,
    DiscountEditor = 15,
    CounterProduct = 16,
    VariantChoice = 17,
    Completion = 18,
    SerialCapture = 19,
    LineQuantity = 20,
    MoreActions = 21,
    ReturnReason = 22,
    UnpaidBill = 23,

    /// <summary>The free-line box: one description, quantity and price.</summary>
    OtherItem = 24,

    /// <summary>The sale counter's product search box.</summary>
    FindProduct = 25,

    /// <summary>The invoice-discount choice: percentage or flat amount.</summary>
    DiscountChoice = 26,
}

/// <summary>
/// One sales-counter edit the undo ledger can reverse.
/// </summary>
public enum SalesUndoAction
{
    /// <summary>
    /// The edit kinds one undo step can reverse on the sale being built.
    /// </summary>
    AddLine = 1,
    RemoveLine = 2,
    ChangeQuantity = 3,
    ChangePrice = 4,
    ApplyDiscount = 5,
    ChangeCustomer = 6,
    AddNote = 7,
    ChangeSaleType = 8,
    ClearCart = 9,
    ApplyInvoiceDiscount = 10,
}
