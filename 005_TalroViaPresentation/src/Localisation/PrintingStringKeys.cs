/*
 * Declares read-only ResourceKey fields for printing: print and kitchen-print failures, block
 * reasons, queue failures, the cash drawer, receipt markers, reprint results and sale-receipt
 * labels. Each is created once by ResourceKey.For when the class initializes. There is no method
 * here that maps a reason or outcome value onto a field, so callers pick the field directly. Key
 * strings span several prefixes (hardware, kitchen, receipt and printing), so a field's section
 * heading does not give its string's prefix.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every visible word of the Printing section.
/// </summary>
public static class PrintingStringKeys
{
    // --- Print outcomes --------------------------------------------------
    public static readonly ResourceKey PrintFailed = ResourceKey.For("hardware.print.failed");
    /// <summary>
    /// KitchenPrintFailed uses a kitchen prefix rather than hardware, so it is a separate entry
    /// from PrintFailed and the two can be worded apart.
    /// </summary>
    public static readonly ResourceKey KitchenPrintFailed = ResourceKey.For("kitchen.print.failed");

    // --- Block reasons -----------------------------------------------------
    public static readonly ResourceKey ReasonNoPrinter = ResourceKey.For("hardware.print.reason.no_printer");
    /// <summary>
    /// There is one reason key per block cause, and nothing here maps a failure value to them. A
    /// new cause needs a new field here and a caller that chooses it.
    /// </summary>
    public static readonly ResourceKey ReasonOutOfPaper = ResourceKey.For("hardware.print.reason.out_of_paper");
    public static readonly ResourceKey ReasonOffline = ResourceKey.For("hardware.print.reason.offline");
    public static readonly ResourceKey ReasonUnreachable = ResourceKey.For("hardware.print.reason.unreachable");
    public static readonly ResourceKey ReasonTimedOut = ResourceKey.For("hardware.print.reason.timed_out");
    public static readonly ResourceKey ReasonDeviceFault = ResourceKey.For("hardware.print.reason.device_fault");
    public static readonly ResourceKey ReasonFallbackWriteFailed = ResourceKey.For("hardware.print.reason.fallback_write_failed");
    public static readonly ResourceKey ReasonUnknown = ResourceKey.For("hardware.print.reason.unknown");
    /// <summary>
    /// ReasonQueueUnavailable is a block reason and differs from QueueFailed below, which is the
    /// caption for a failed queue write.
    /// </summary>
    public static readonly ResourceKey ReasonQueueUnavailable = ResourceKey.For("hardware.print.reason.queue_unavailable");
    public static readonly ResourceKey ReasonInUse = ResourceKey.For("hardware.print.reason.in_use");
    public static readonly ResourceKey ReasonHeldByWindows = ResourceKey.For("hardware.print.reason.held_by_windows");
    public static readonly ResourceKey ReasonAmbiguousPrinter = ResourceKey.For("hardware.print.reason.ambiguous_printer");
    public static readonly ResourceKey ReasonDriverRejectsRaw = ResourceKey.For("hardware.print.reason.driver_rejects_raw");
    /// <summary>
    /// The three Bluetooth reasons are separate keys, so being off, being unpaired and not being
    /// reached each get their own wording.
    /// </summary>
    public static readonly ResourceKey ReasonBluetoothOff = ResourceKey.For("hardware.print.reason.bluetooth_off");
    public static readonly ResourceKey ReasonBluetoothNotPaired = ResourceKey.For("hardware.print.reason.bluetooth_not_paired");
    public static readonly ResourceKey ReasonBluetoothNotReached = ResourceKey.For("hardware.print.reason.bluetooth_not_reached");

    // --- The surfaced failures -------------------------------------------

    /// <summary>
    /// The outcome caption when the queue write itself failed. Distinct from
    /// <see cref="ReasonUnknown"/>.
    /// </summary>
    public static readonly ResourceKey QueueFailed = ResourceKey.For("hardware.print.queue_failed");
    /// <summary>
    /// Retry and ChooseOtherPrinter are separate from the payment completion screen's
    /// CompletionOutcomeTryAnotherPrinter, so the two surfaces are worded independently.
    /// </summary>
    public static readonly ResourceKey Retry = ResourceKey.For("hardware.print.retry");
    public static readonly ResourceKey ChooseOtherPrinter = ResourceKey.For("hardware.print.choose_other_printer");
    public static readonly ResourceKey Details = ResourceKey.For("hardware.print.details");
    public static readonly ResourceKey Queued = ResourceKey.For("hardware.print.queued");
    public static readonly ResourceKey UnsupportedCharacters = ResourceKey.For("hardware.print.unsupported_characters");

    // --- The cash drawer ---------------------------------------------------
    public static readonly ResourceKey DrawerFailed = ResourceKey.For("hardware.drawer.failed");
    /// <summary>
    /// NoDrawer and DrawerFailed are distinct keys, so a missing drawer and a failed drawer open
    /// read differently.
    /// </summary>
    public static readonly ResourceKey NoDrawer = ResourceKey.For("hardware.drawer.no_drawer");

    // --- Receipt markers --------------------------------------------------
    // The reprint marker, the void marker, and the labels of an unpaid bill.
    public static readonly ResourceKey MarkerDuplicate = ResourceKey.For("receipt.marker.duplicate");
    /// <summary>
    /// MarkerVoidDuplicate is its own key rather than being built here from MarkerVoid and
    /// MarkerDuplicate, so a voided reprint's marker is worded as a whole.
    /// </summary>
    public static readonly ResourceKey MarkerVoid = ResourceKey.For("receipt.marker.void");
    public static readonly ResourceKey MarkerVoidDuplicate = ResourceKey.For("receipt.marker.void_duplicate");
    public static readonly ResourceKey MarkerAttribution = ResourceKey.For("receipt.marker.attribution");
    public static readonly ResourceKey MarkerUnpaid = ResourceKey.For("receipt.marker.unpaid");
    public static readonly ResourceKey MarkerUnpaidNote = ResourceKey.For("receipt.marker.unpaid_note");
    public static readonly ResourceKey LabelBillNumber = ResourceKey.For("receipt.label.bill_number");
    /// <summary>
    /// The unpaid bill uses LabelUnpaidReceiptNumber rather than LabelBillNumber or
    /// LabelDocumentNumber; each is a separate key, and the caller picks among them.
    /// </summary>
    public static readonly ResourceKey LabelUnpaidReceiptNumber = ResourceKey.For("receipt.label.unpaid_receipt_number");
    public static readonly ResourceKey TitleUnpaidBill = ResourceKey.For("receipt.title.unpaid_bill");

    // --- Reprint actions --------------------------------------------------
    public static readonly ResourceKey ReprintEnqueued = ResourceKey.For("receipt.reprint.enqueued");
    /// <summary>
    /// Each reprint result is its own key, and ReprintNoPrinter at the end belongs with these
    /// although it is declared last.
    /// </summary>
    public static readonly ResourceKey ReprintNothingToReprint = ResourceKey.For("receipt.reprint.nothing_to_reprint");
    public static readonly ResourceKey ReprintNotPrinted = ResourceKey.For("receipt.reprint.not_printed");
    public static readonly ResourceKey ReprintApprovalNeeded = ResourceKey.For("receipt.reprint.approval_needed");

    // --- The sale receipt ----------------------------------------------------
    public static readonly ResourceKey LabelDocumentNumber = ResourceKey.For("receipt.label.document_number");
    public static readonly ResourceKey LabelDate = ResourceKey.For("receipt.label.date");
    public static readonly ResourceKey LabelTime = ResourceKey.For("receipt.label.time");
    public static readonly ResourceKey LabelCashier = ResourceKey.For("receipt.label.cashier");
    /// <summary>
    /// PaymentStringKeys declares fields with the same names (LabelCustomer, LabelSubtotal,
    /// LabelDiscount) but different strings, so references must be qualified by class when both are
    /// in scope.
    /// </summary>
    public static readonly ResourceKey LabelCustomer = ResourceKey.For("receipt.label.customer");
    public static readonly ResourceKey LabelItems = ResourceKey.For("receipt.label.items");
    public static readonly ResourceKey LabelSubtotal = ResourceKey.For("receipt.label.subtotal");
    /// <summary>
    /// LotNumber does not follow its neighbours' receipt.label pattern: its string uses a printing
    /// prefix and a hyphen.
    /// </summary>
    public static readonly ResourceKey LotNumber = ResourceKey.For("printing.lot-number");
    public static readonly ResourceKey LabelDiscount = ResourceKey.For("receipt.label.discount");

    /// <summary>
    /// The per-line discount.
    /// </summary>
    public static readonly ResourceKey LabelItemDiscount = ResourceKey.For("receipt.label.item_discount");
    /// <summary>
    /// With LabelDiscount above and LabelGroupDiscount below, there are four discount keys, so
    /// line, invoice, group and plain discounts are each worded on their own.
    /// </summary>
    public static readonly ResourceKey LabelInvoiceDiscount = ResourceKey.For("receipt.label.invoice_discount");

    /// <summary>
    /// A group's own discount, shown as its own line.
    /// </summary>
    public static readonly ResourceKey LabelGroupDiscount = ResourceKey.For("receipt.label.group_discount");
    public static readonly ResourceKey LabelTax = ResourceKey.For("receipt.label.tax");
    public static readonly ResourceKey LabelCharges = ResourceKey.For("receipt.label.charges");
    /// <summary>
    /// LabelRoundOff and LabelCashRounding are separate keys, and both are separate from
    /// PaymentStringKeys.LabelChangeRounding.
    /// </summary>
    public static readonly ResourceKey LabelRoundOff = ResourceKey.For("receipt.label.round_off");
    public static readonly ResourceKey LabelTotal = ResourceKey.For("receipt.label.total");
    public static readonly ResourceKey LabelPaid = ResourceKey.For("receipt.label.paid");
    public static readonly ResourceKey LabelChange = ResourceKey.For("receipt.label.change");
    public static readonly ResourceKey LabelCashRounding = ResourceKey.For("receipt.label.cash_rounding");
    public static readonly ResourceKey LabelOutstanding = ResourceKey.For("receipt.label.outstanding");
    public static readonly ResourceKey LabelWalkIn = ResourceKey.For("receipt.label.walk_in");
    public static readonly ResourceKey FooterThankYou = ResourceKey.For("receipt.footer.thank_you");
    /// <summary>
    /// QrPending and QrLookupHint are independent keys; nothing here chooses which one a receipt
    /// shows.
    /// </summary>
    public static readonly ResourceKey QrPending = ResourceKey.For("receipt.qr.pending");
    public static readonly ResourceKey QrLookupHint = ResourceKey.For("receipt.qr.lookup_hint");
    public static readonly ResourceKey TitleSale = ResourceKey.For("receipt.title.sale");
    public static readonly ResourceKey TitleReturn = ResourceKey.For("receipt.title.return");
    public static readonly ResourceKey TitleTaxInvoice = ResourceKey.For("receipt.title.tax_invoice");
    public static readonly ResourceKey ReturnedItems = ResourceKey.For("receipt.returned.heading");
    public static readonly ResourceKey ReturnedAgainst = ResourceKey.For("receipt.returned.against");
    public static readonly ResourceKey ReturnedValue = ResourceKey.For("receipt.returned.value");
    public static readonly ResourceKey Settled = ResourceKey.For("receipt.returned.settled");
    /// <summary>
    /// SettledToKhata is a separate key from Settled, so the two settlement lines can differ; the
    /// caller chooses which one applies.
    /// </summary>
    public static readonly ResourceKey SettledToKhata = ResourceKey.For("receipt.returned.to_khata");
    /// <summary>
    /// The VoucherUsed* keys parallel the dialog's VoucherCard* keys in PaymentStringKeys but are
    /// separate fields with receipt strings.
    /// </summary>
    public static readonly ResourceKey VoucherUsedHeading = ResourceKey.For("receipt.voucher_used.heading");
    public static readonly ResourceKey VoucherUsedRedeemed = ResourceKey.For("receipt.voucher_used.redeemed");
    public static readonly ResourceKey VoucherUsedLeft = ResourceKey.For("receipt.voucher_used.left");
    public static readonly ResourceKey VoucherUsedValidUntil = ResourceKey.For("receipt.voucher_used.valid_until");
    public static readonly ResourceKey VoucherUsedNoExpiry = ResourceKey.For("receipt.voucher_used.no_expiry");
    public static readonly ResourceKey Phone = ResourceKey.For("receipt.line.phone");
    public static readonly ResourceKey ColumnItem = ResourceKey.For("receipt.column.item");
    public static readonly ResourceKey ColumnAmount = ResourceKey.For("receipt.column.amount");
    /// <summary>
    /// YouSaved and YouSavedLabel differ in prefix (receipt.line versus receipt.label) and are
    /// separate keys.
    /// </summary>
    public static readonly ResourceKey YouSaved = ResourceKey.For("receipt.line.you_saved");
    public static readonly ResourceKey YouSavedLabel = ResourceKey.For("receipt.label.you_saved");
    /// <summary>
    /// ReprintNoPrinter is distinct from ReasonNoPrinter and from
    /// PaymentStringKeys.CompletionNoPrinter, so a missing printer can be worded differently on
    /// each surface.
    /// </summary>
    public static readonly ResourceKey ReprintNoPrinter = ResourceKey.For("receipt.reprint.no_printer");
}
