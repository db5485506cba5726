namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Stable keys for the payment screen's unpaid bill.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.UnpaidBill)]
public static class UnpaidBillStringKeys
{
    /// <summary>"This sale has nothing on it".</summary>
    public static readonly ResourceKey CartEmpty = ResourceKey.For("sales.unpaid-bill.cart-empty");

    /// <summary>"<c>{0}</c>" - the bill could not be opened, with the reason.</summary>
    public static readonly ResourceKey Failed = ResourceKey.For("sales.unpaid-bill.failed");

    /// <summary>"This bill is not paid yet".</summary>
    public static readonly ResourceKey ModalTitle = ResourceKey.For("sales.unpaid-bill.modal.title");

    /// <summary>"Go back to this sale".</summary>
    public static readonly ResourceKey ModalBackToSale = ResourceKey.For("sales.unpaid-bill.modal.back-to-sale");

    /// <summary>"<c>{0}</c> is still to pay - what the customer owes today".</summary>
    public static readonly ResourceKey ModalStillToPay = ResourceKey.For("sales.unpaid-bill.modal.still-to-pay");

    /// <summary>"<c>{0}</c> on WhatsApp".</summary>
    public static readonly ResourceKey ModalWhatsApp = ResourceKey.For("sales.unpaid-bill.modal.whatsapp");

    /// <summary>"Their number - include the country code".</summary>
    public static readonly ResourceKey ModalNumberPlaceholder = ResourceKey.For("sales.unpaid-bill.modal.number-placeholder");

    /// <summary>"<c>{0}</c> is on their account".</summary>
    public static readonly ResourceKey ModalNumberOnFile = ResourceKey.For("sales.unpaid-bill.modal.number-on-file");

    /// <summary>"Print the bill".</summary>
    public static readonly ResourceKey ModalPrint = ResourceKey.For("sales.unpaid-bill.modal.print");

    /// <summary>"Print again".</summary>
    public static readonly ResourceKey ModalPrintAgain = ResourceKey.For("sales.unpaid-bill.modal.print-again");

    /// <summary>"Printing is not set up on this computer, so the bill has not gone".</summary>
    public static readonly ResourceKey ModalNoPrinter = ResourceKey.For("sales.unpaid-bill.modal.no-printer");

    /// <summary>"Send the receipt".</summary>
    public static readonly ResourceKey ModalSendReceipt = ResourceKey.For("sales.unpaid-bill.modal.send-receipt");

    /// <summary>"Send the invoice".</summary>
    public static readonly ResourceKey ModalSendInvoice = ResourceKey.For("sales.unpaid-bill.modal.send-invoice");

    /// <summary>"Done".</summary>
    public static readonly ResourceKey ModalDone = ResourceKey.For("sales.unpaid-bill.modal.done");

    /// <summary>"{0} items   {1}" - the item count and the amount.</summary>
    public static readonly ResourceKey ModalItems = ResourceKey.For("sales.unpaid-bill.modal.items");

    /// <summary>"<c>{0}</c>, printed just now".</summary>
    public static readonly ResourceKey ModalPrinted = ResourceKey.For("sales.unpaid-bill.modal.printed");

    /// <summary>"The sale is still on screen, so you can go back to it".</summary>
    public static readonly ResourceKey ModalCartKept = ResourceKey.For("sales.unpaid-bill.modal.cart-kept");

    /// <summary>"It has not been taken - it is on hold, waiting without the stock".</summary>
    public static readonly ResourceKey ModalStaysHeld = ResourceKey.For("sales.unpaid-bill.modal.stays-held");

    /// <summary>"The bill has not been printed."</summary>
    public static readonly ResourceKey ModalNotPrinted = ResourceKey.For("sales.unpaid-bill.modal.not-printed");

    /// <summary>"but you can still send it".</summary>
    public static readonly ResourceKey ModalNotPrintedCanSend = ResourceKey.For("sales.unpaid-bill.modal.not-printed-can-send");

    /// <summary>". Printing is not set up on this computer".</summary>
    public static readonly ResourceKey ModalNotPrintedSetUp = ResourceKey.For("sales.unpaid-bill.modal.not-printed-set-up");

    /// <summary>"Message".</summary>
    public static readonly ResourceKey WhatsAppMessage = ResourceKey.For("sales.unpaid-bill.modal.message");
}
