/*
 * Holds the payment flow's resource keys as static readonly fields and maps domain values onto
 * some of them. Two private ordinal dictionaries are built from the method-row and reference-label
 * fields during static initialization. Method and ReferenceLabel use them to turn a
 * PaymentMethod's NameKey or a PaymentReferenceField's LabelKey into the matching declared key, or
 * null when nothing matches. Class, Refusal and Block are switch expressions over
 * PaymentBehaviourClass, PaymentOpenOutcome and TenderVerdict, and each throws
 * ArgumentOutOfRangeException for a value it has no arm for. Static initializers run in textual
 * order, so every field a dictionary reads must be declared above that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Payments;
using TalroVia.Domain.Payments;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every string key the payment flow shows: the method rows, the summary bar,
/// tender rows, refund payouts, the shortfall page, the completion screen and
/// the block reasons.
/// </summary>
public static class PaymentStringKeys
{
    // The payment method rows.
    public static readonly ResourceKey MethodCash
        = ResourceKey.For("payment.method.cash");
    /// <summary>
    /// Each Method* field must stay textually above Declared. Static field initializers run in
    /// declaration order and Declared reads each field's Value, so a field moved below it would be
    /// read before its own initializer had run.
    /// </summary>
    public static readonly ResourceKey MethodCard
        = ResourceKey.For("payment.method.card");
    public static readonly ResourceKey MethodBankTransfer
        = ResourceKey.For("payment.method.bank_transfer");
    public static readonly ResourceKey MethodMobileWallet
        = ResourceKey.For("payment.method.mobile_wallet");
    public static readonly ResourceKey MethodCheque
        = ResourceKey.For("payment.method.cheque");
    /// <summary>
    /// MethodCredit is a method row; the heading for the Credit behaviour class is the separate
    /// ClassCredit, which Class returns.
    /// </summary>
    public static readonly ResourceKey MethodCredit
        = ResourceKey.For("payment.method.credit");
    public static readonly ResourceKey MethodGiftCard
        = ResourceKey.For("payment.method.gift_card");
    /// <summary>
    /// StoreCreditNeedsCustomer and StoreCreditNoBalance further down share this key's
    /// payment.method string prefix, but they are not values in Declared, so Method only ever hands
    /// back this row for store credit.
    /// </summary>
    public static readonly ResourceKey MethodStoreCredit
        = ResourceKey.For("payment.method.store_credit");
    public static readonly ResourceKey MethodVoucher
        = ResourceKey.For("payment.method.voucher");
    public static readonly ResourceKey MethodExchangeCredit
        = ResourceKey.For("payment.method.exchange_credit");
    public static readonly ResourceKey MethodTradeIn
        = ResourceKey.For("payment.method.trade_in");
    /// <summary>
    /// The trade-in keys from here down are not values in Declared, which holds only the eleven
    /// Method* rows ending with MethodTradeIn. Method therefore never returns any of them.
    /// </summary>
    public static readonly ResourceKey TradeInNeedsCustomer
        = ResourceKey.For("payment.trade_in.needs_customer");
    public static readonly ResourceKey TradeInNothingDue
        = ResourceKey.For("payment.trade_in.nothing_due");
    public static readonly ResourceKey TradeInRowDevice
        = ResourceKey.For("payment.trade_in.row_device");
    public static readonly ResourceKey TradeInHoldRefused
        = ResourceKey.For("payment.trade_in.hold_refused");
    public static readonly ResourceKey TradeInEdit
        = ResourceKey.For("payment.trade_in.edit");
    public static readonly ResourceKey TradeInRowSplit
        = ResourceKey.For("payment.trade_in.row_split");

    // Refund payout.
    public static readonly ResourceKey PayoutBreakdown = ResourceKey.For("payment.payout.breakdown");
    /// <summary>
    /// No payout key is a value in Declared or DeclaredReferences, so neither Method nor
    /// ReferenceLabel returns one; callers take these fields directly.
    /// </summary>
    public static readonly ResourceKey PayoutHeading = ResourceKey.For("payment.payout.heading");
    public static readonly ResourceKey PayoutPayWith = ResourceKey.For("payment.payout.pay_with");
    public static readonly ResourceKey PayoutNoteCash = ResourceKey.For("payment.payout.note_cash");
    public static readonly ResourceKey PayoutNoteAccount =ResourceKey.For("payment.payout.note_account");
    public static readonly ResourceKey PayoutNoMethod = ResourceKey.For("payment.payout.no_method");
    public static readonly ResourceKey PayoutChoiceName = ResourceKey.For("payment.payout.choice_name");
    public static readonly ResourceKey PayoutChoose = ResourceKey.For("payment.payout.choose");
    /// <summary>
    /// PayoutReferenceBankName and PayoutReferenceTransactionId are separate fields from
    /// ReferenceBankName and ReferenceTransactionId below. Only the latter two are held by
    /// DeclaredReferences, so ReferenceLabel yields those and never these payout variants.
    /// </summary>
    public static readonly ResourceKey PayoutReferenceBankName = ResourceKey.For("payment.payout.reference.bank_name");
    public static readonly ResourceKey PayoutReferenceTransactionId = ResourceKey.For("payment.payout.reference.transaction_id");

    // The per-method reference labels.
    public static readonly ResourceKey ReferenceCardLast4 = ResourceKey.For("payment.reference.card_last4");
    /// <summary>
    /// Like the method rows, each Reference* field must stay above DeclaredReferences, which reads
    /// their Values during static initialization in declaration order.
    /// </summary>
    public static readonly ResourceKey ReferenceTerminalRef = ResourceKey.For("payment.reference.terminal_ref");
    public static readonly ResourceKey ReferenceBankName = ResourceKey.For("payment.reference.bank_name");
    public static readonly ResourceKey ReferenceTransactionId = ResourceKey.For("payment.reference.transaction_id");
    public static readonly ResourceKey ReferenceChequeNumber = ResourceKey.For("payment.reference.cheque_number");
    public static readonly ResourceKey ReferenceChequeDate = ResourceKey.For("payment.reference.cheque_date");
    /// <summary>
    /// ReferenceCardNumber and ReferenceCardLast4 are distinct entries, so a reference field
    /// resolves to whichever one its LabelKey equals and never to the other.
    /// </summary>
    public static readonly ResourceKey ReferenceCardNumber = ResourceKey.For("payment.reference.card_number");

    /// <summary>Every method key this class declares, keyed by its own value.</summary>
    private static readonly Dictionary<string, ResourceKey> Declared = new(StringComparer.Ordinal)
    {
        [MethodCash.Value] = MethodCash,
        [MethodCard.Value] = MethodCard,
        [MethodBankTransfer.Value] = MethodBankTransfer,
        [MethodMobileWallet.Value] = MethodMobileWallet,
        [MethodCheque.Value] = MethodCheque,
        [MethodCredit.Value] = MethodCredit,
        [MethodGiftCard.Value] = MethodGiftCard,
        [MethodStoreCredit.Value] = MethodStoreCredit,
        [MethodVoucher.Value] = MethodVoucher,
        [MethodExchangeCredit.Value] = MethodExchangeCredit,
        [MethodTradeIn.Value] = MethodTradeIn,
    };

    /// <summary>The resource for a method's own <see cref="PaymentMethod.NameKey"/>,
    /// or <c>null</c> when it is not one this class declares.</summary>
    public static ResourceKey? Method(PaymentMethod method)
    {
        // A null method is rejected here with ArgumentNullException before any lookup; a null
        // NameKey would instead make Dictionary.TryGetValue throw ArgumentNullException. Example:
        // a NameKey equal to MethodVoucher.Value returns MethodVoucher, and an unmatched key
        // returns null, which the nullable result type leaves for the caller to handle.
        ArgumentNullException.ThrowIfNull(method);
        // Lookup is ordinal and case-sensitive on NameKey; only the keys in Declared resolve.
        return Declared.TryGetValue(method.NameKey, out var key) ? key : null;
    }

    /// <summary>The per-method reference labels, keyed by their own value.</summary>
    private static readonly Dictionary<string, ResourceKey> DeclaredReferences = new(StringComparer.Ordinal)
    {
        [ReferenceCardLast4.Value] = ReferenceCardLast4,
        [ReferenceTerminalRef.Value] = ReferenceTerminalRef,
        [ReferenceBankName.Value] = ReferenceBankName,
        [ReferenceTransactionId.Value] = ReferenceTransactionId,
        [ReferenceChequeNumber.Value] = ReferenceChequeNumber,
        [ReferenceChequeDate.Value] = ReferenceChequeDate,
        [ReferenceCardNumber.Value] = ReferenceCardNumber,
    };

    /// <summary>The resource for a reference field's label, or <c>null</c> for a
    /// key this class does not declare — the same rule as
    /// <see cref="Method"/>.</summary>
    public static ResourceKey? ReferenceLabel(PaymentReferenceField field)
    {
        // This is the same two-stage rejection as Method: a null field throws here, and a null
        // LabelKey would throw ArgumentNullException from TryGetValue.
        ArgumentNullException.ThrowIfNull(field);
        // The comparer is ordinal, so a LabelKey must match an entry character for character.
        // Example: a LabelKey equal to ReferenceChequeDate.Value returns ReferenceChequeDate; any
        // LabelKey that matches no entry returns null.
        return DeclaredReferences.TryGetValue(field.LabelKey, out var key) ? key : null;
    }

    /// <summary>A behaviour class's own plain-English heading.</summary>
    public static ResourceKey Class(PaymentBehaviourClass behaviourClass) => behaviourClass switch
    {
        PaymentBehaviourClass.Cash => ClassCash,
        PaymentBehaviourClass.BankCard => ClassBankCard,
        PaymentBehaviourClass.Credit => ClassCredit,
        PaymentBehaviourClass.Prepaid => ClassPrepaid,
        PaymentBehaviourClass.Other => ClassOther,
        _ => throw new ArgumentOutOfRangeException(nameof(behaviourClass), behaviourClass, "Unknown payment behaviour class."),
    };

    /// <summary>
    /// The five class headings sit after Class, which reads them. This order is harmless for a
    /// method, because type initialization assigns the static fields before Class can read any of
    /// them. Each of the five PaymentBehaviourClass arms maps to exactly one of these.
    /// </summary>
    public static readonly ResourceKey ClassCash = ResourceKey.For("payment.class.cash");
    public static readonly ResourceKey ClassBankCard = ResourceKey.For("payment.class.bank_card");
    public static readonly ResourceKey ClassCredit = ResourceKey.For("payment.class.credit");
    public static readonly ResourceKey ClassPrepaid = ResourceKey.For("payment.class.prepaid");
    public static readonly ResourceKey ClassOther = ResourceKey.For("payment.class.other");

    // The dialog title and its steps.
    public static readonly ResourceKey DialogTitle = ResourceKey.For("payment.dialog.title");
    public static readonly ResourceKey StepTender = ResourceKey.For("payment.step.tender");
    public static readonly ResourceKey StepTenderIndicator = ResourceKey.For("payment.step.tender_indicator");
    public static readonly ResourceKey StepCompletion = ResourceKey.For("payment.step.completion");
    public static readonly ResourceKey StepCompletionIndicator =ResourceKey.For("payment.step.completion_indicator");
    /// <summary>
    /// Key strings mix separators, hyphens here and underscores in the step keys above. A string
    /// cannot be derived from its field name and must be copied exactly when reused.
    /// </summary>
    public static readonly ResourceKey ActionBackToCart = ResourceKey.For("payment.action.back-to-cart");

    // Completion
    public static readonly ResourceKey CompletionPaid = ResourceKey.For("payment.completion.paid");
    /// <summary>
    /// CompletionPaid, CompletionOnCredit and CompletionPartPaid are independent keys. Nothing in
    /// this class picks among them, unlike BlockedOverTender, which Block chooses from a verdict.
    /// </summary>
    public static readonly ResourceKey CompletionOnCredit = ResourceKey.For("payment.completion.on_credit");
    public static readonly ResourceKey CompletionPartPaid =ResourceKey.For("payment.completion.part_paid");
    public static readonly ResourceKey CompletionPaymentHeading = ResourceKey.For("payment.completion.payment_heading");
    public static readonly ResourceKey CompletionSaleNumber = ResourceKey.For("payment.completion.sale_number");

    /// <summary>
    /// CompletionReceiptHeading, LabelTotalPayable and ShortfallContinueLabel are grouped here
    /// although their strings carry the completion, label and shortfall prefixes; a field's place
    /// in the class has no bearing on its key.
    /// </summary>
    public static readonly ResourceKey CompletionReceiptHeading = ResourceKey.For("payment.completion.receipt-heading");
    public static readonly ResourceKey LabelTotalPayable = ResourceKey.For("payment.label.total_payable");
    public static readonly ResourceKey ShortfallContinueLabel = ResourceKey.For("payment.shortfall.continue-label");

    // The completion screen's print and share actions.
    public static readonly ResourceKey CompletionPrintReceipt = ResourceKey.For("payment.completion.print-receipt");
    public static readonly ResourceKey CompletionPrintInvoice
        = ResourceKey.For("payment.completion.print-invoice");
    public static readonly ResourceKey CompletionWhatsApp
        = ResourceKey.For("payment.completion.whatsapp");
    public static readonly ResourceKey CompletionNoPrinter
        = ResourceKey.For("payment.completion.no-printer");
    public static readonly ResourceKey CompletionInvoiceA4
        = ResourceKey.For("payment.completion.invoice-a4");

    // The printing outcome shown on the completion screen.
    public static readonly ResourceKey CompletionPrinted = ResourceKey.For("payment.completion.printed");
    /// <summary>
    /// CompletionPrinted and CompletionPrintOnPrinter are separate keys from the print outcome keys
    /// in PrintingStringKeys, so the completion screen's printing words are held apart from the
    /// Printing section's.
    /// </summary>
    public static readonly ResourceKey CompletionPrintOnPrinter
        = ResourceKey.For("payment.completion.print-on-printer");
    /// <summary>The detail for a printer with no more specific kind.</summary>
    public static readonly ResourceKey CompletionPrinterDetailDefault = ResourceKey.For("payment.completion.printer-detail-default");

    // The printer's own kind.
    public static readonly ResourceKey CompletionPrinterDetail=ResourceKey.For("payment.completion.printer-detail");
    /// <summary>
    /// There is one key per printer kind. CompletionPrinterDetailDefault above covers a printer
    /// with none of these kinds and CompletionPrinterDetail is yet another key, so a new kind needs
    /// its own field here.
    /// </summary>
    public static readonly ResourceKey CompletionPrinterUsb = ResourceKey.For("payment.completion.printer-usb");
    public static readonly ResourceKey CompletionPrinterWindows = ResourceKey.For("payment.completion.printer-windows");
    public static readonly ResourceKey CompletionPrinterBluetooth = ResourceKey.For("payment.completion.printer-bluetooth");
    public static readonly ResourceKey CompletionPrinterNetwork = ResourceKey.For("payment.completion.printer-network");

    /// <summary>
    /// This key is separate from PrintingStringKeys.ChooseOtherPrinter, so the completion screen's
    /// try-another-printer wording is independent of the Printing section's.
    /// </summary>
    public static readonly ResourceKey CompletionOutcomeTryAnotherPrinter
        = ResourceKey.For("payment.completion.outcome-try-another-printer");

    public static readonly ResourceKey CompletionReadyToSend = ResourceKey.For("payment.completion.ready-to-send");

    // The file format choice.
    public static readonly ResourceKey CompletionFormatPdf = ResourceKey.For("payment.completion.format-pdf");
    /// <summary>
    /// The two format keys are plain fields; no member here maps a format value onto them, so the
    /// caller picks between PDF and JPG.
    /// </summary>
    public static readonly ResourceKey CompletionFormatJpg = ResourceKey.For("payment.completion.format-jpg");

    // The outcome captions.
    public static readonly ResourceKey CompletionOutcomeReceipt
        = ResourceKey.For("payment.completion.outcome-receipt");
    public static readonly ResourceKey CompletionOutcomeInvoice
        = ResourceKey.For("payment.completion.outcome-invoice");

    /// <summary>
    /// The WhatsApp outcomes are four separate fields: Paste, OpenIt, Attach and Attached. Attach
    /// sits under the key-hints heading although its string is an outcome key.
    /// </summary>
    public static readonly ResourceKey CompletionOutcomeWhatsAppPaste
        = ResourceKey.For("payment.completion.outcome-whatsapp-paste");
    public static readonly ResourceKey CompletionOutcomeWhatsAppOpenIt
        = ResourceKey.For("payment.completion.outcome-whatsapp-open-it");
    public static readonly ResourceKey CompletionOutcomeNoPrinter
        = ResourceKey.For("payment.completion.outcome-no-printer");
    public static readonly ResourceKey CompletionOutcomeFailed = ResourceKey.For("payment.completion.outcome-failed");

    // The completion screen's key hints.
    public static readonly ResourceKey CompletionOutcomeWhatsAppAttach
        = ResourceKey.For("payment.completion.outcome-whatsapp-attach");
    public static readonly ResourceKey CompletionChooseHint = ResourceKey.For("payment.completion.choose-hint");
    /// <summary>
    /// The skip text is held as a prefix key and a suffix key, and CompletionFinishSuffix as a
    /// suffix only. This class supplies the parts and does not join them.
    /// </summary>
    public static readonly ResourceKey CompletionSkipPrefix = ResourceKey.For("payment.completion.skip-prefix");
    public static readonly ResourceKey CompletionSkipSuffix = ResourceKey.For("payment.completion.skip-suffix");
    public static readonly ResourceKey CompletionFinishSuffix = ResourceKey.For("payment.completion.finish-suffix");
    public static readonly ResourceKey CompletionEscNote = ResourceKey.For("payment.completion.esc-note");
    public static readonly ResourceKey CompletionSkipToNewSale = ResourceKey.For("payment.completion.skip-to-new-sale");

    /// <summary>The change handed back on an overpaying sale.</summary>
    public static readonly ResourceKey CompletionChangeGiven
        = ResourceKey.For("payment.completion.change-given");

    public static readonly ResourceKey CompletionOutcomeWhatsAppAttached
        = ResourceKey.For("payment.completion.outcome-whatsapp-attached");

    // The share panel.
    public static readonly ResourceKey CompletionShareTitle = ResourceKey.For("payment.completion.share-title");
    public static readonly ResourceKey CompletionShareCustomerNumbers
        = ResourceKey.For("payment.completion.share-customer-numbers");
    public static readonly ResourceKey CompletionShareNewNumber = ResourceKey.For("payment.completion.share-new-number");
    public static readonly ResourceKey CompletionShareNumberWatermark
        = ResourceKey.For("payment.completion.share-number-watermark");
    public static readonly ResourceKey CompletionShareMessage = ResourceKey.For("payment.completion.share-message");

    // The share panel's default message, with and without a shop name.
    public static readonly ResourceKey CompletionShareDefaultMessage
        = ResourceKey.For("payment.completion.share-default-message");
    /// <summary>
    /// The shop and no-shop default messages are two keys, so the choice between them is made by
    /// whoever fills the share panel, not here.
    /// </summary>
    public static readonly ResourceKey CompletionShareDefaultMessageNoShop
        = ResourceKey.For("payment.completion.share-default-message-no-shop");

    public static readonly ResourceKey CompletionShareInvalidNumber
        = ResourceKey.For("payment.completion.share-invalid-number");
    public static readonly ResourceKey CompletionShareSend = ResourceKey.For("payment.completion.share-send");
    /// <summary>
    /// CompletionShareCancel is its own key, separate from ActionCancel, which ShortfallCloseLabel
    /// reuses; renaming one does not touch the other.
    /// </summary>
    public static readonly ResourceKey CompletionShareCancel = ResourceKey.For("payment.completion.share-cancel");

    // The summary bar.
    public static readonly ResourceKey LabelDuePayment = ResourceKey.For("payment.label.due_payment");
    public static readonly ResourceKey LabelSaleSummary = ResourceKey.For("payment.label.sale_summary");
    /// <summary>
    /// LabelCustomer, LabelSubtotal and LabelDiscount share field names with fields in
    /// PrintingStringKeys but hold different strings. After a using static of both classes an
    /// unqualified reference would be ambiguous, so qualify such references with the class name.
    /// </summary>
    public static readonly ResourceKey LabelSubtotal = ResourceKey.For("payment.label.subtotal");
    public static readonly ResourceKey LabelDiscount = ResourceKey.For("payment.label.discount");
    public static readonly ResourceKey LabelSalesTax = ResourceKey.For("payment.label.sales_tax");
    public static readonly ResourceKey LabelCustomer = ResourceKey.For("payment.label.customer");

    /// <summary>
    /// LabelTendered, LabelRemainingDue and LabelChangeDue are separate from the shortfall page's
    /// EnteredLabel and StillOwedLabel keys; the summary bar and shortfall page are worded
    /// independently.
    /// </summary>
    public static readonly ResourceKey LabelTendered = ResourceKey.For("payment.label.tendered");
    public static readonly ResourceKey LabelRemainingDue = ResourceKey.For("payment.label.remaining_due");
    public static readonly ResourceKey LabelChangeDue = ResourceKey.For("payment.label.change_due");
    /// <summary>
    /// LabelChangeRounding is distinct from the receipt's PrintingStringKeys.LabelCashRounding, so
    /// the dialog and the printed receipt can name the rounding differently.
    /// </summary>
    public static readonly ResourceKey LabelChangeRounding = ResourceKey.For("payment.label.change_rounding");
    public static readonly ResourceKey LabelMethod = ResourceKey.For("payment.label.method");
    public static readonly ResourceKey ActionAddTender = ResourceKey.For("payment.action.add-tender");
    public static readonly ResourceKey ActionRemoveTender = ResourceKey.For("payment.action.remove-tender");

    // Removing the invoice discount, and its refusal.
    public static readonly ResourceKey ActionRemoveDiscount = ResourceKey.For("payment.action.remove-discount");
    /// <summary>
    /// The refusal's string sits under payment.discount while the action above sits under
    /// payment.action; the two are paired only by their place here.
    /// </summary>
    public static readonly ResourceKey RemoveDiscountBlocked = ResourceKey.For("payment.discount.remove-blocked");

    // The refusal to change the customer, and the tender list.
    public static readonly ResourceKey CustomerChangeBlocked = ResourceKey.For("payment.customer.change-blocked");
    public static readonly ResourceKey LabelTenders = ResourceKey.For("payment.label.tenders");
    public static readonly ResourceKey NoTendersYet = ResourceKey.For("payment.tenders.none-yet");
    // The shortfall page.
    public static readonly ResourceKey ShortfallTitle = ResourceKey.For("payment.shortfall.title");
    /// <summary>
    /// The shortfall page's keys are spread across the class: ShortfallContinueLabel sits with the
    /// completion keys and ShortfallCloseLabel is a property further down.
    /// </summary>
    public static readonly ResourceKey ShortfallBalanceDueLabel = ResourceKey.For("payment.shortfall.balance-due-label");
    public static readonly ResourceKey ShortfallEnteredLabel = ResourceKey.For("payment.shortfall.entered-label");
    public static readonly ResourceKey ShortfallStillOwedLabel = ResourceKey.For("payment.shortfall.still-owed-label");
    public static readonly ResourceKey ShortfallRetryLabel = ResourceKey.For("payment.shortfall.retry.label");
    public static readonly ResourceKey ShortfallRetryHint = ResourceKey.For("payment.shortfall.retry.hint");
    public static readonly ResourceKey ShortfallSplitLabel = ResourceKey.For("payment.shortfall.split.label");
    public static readonly ResourceKey ShortfallBackLabel = ResourceKey.For("payment.shortfall.back-label");
    public static readonly ResourceKey ShortfallChooseHint = ResourceKey.For("payment.shortfall.choose-hint");
    public static readonly ResourceKey ShortfallSplitDescription = ResourceKey.For("payment.shortfall.split.description");

    // The block reasons.
    public static readonly ResourceKey BlockedCustomerRequired = ResourceKey.For("payment.blocked.customer-required");
    /// <summary>
    /// The credit blocks are separate fields that nothing in this class chooses among, unlike
    /// BlockedOverTender, which Block returns for an OverTendered verdict.
    /// </summary>
    public static readonly ResourceKey BlockedNoCreditMethod = ResourceKey.For("payment.blocked.no-credit-method");
    public static readonly ResourceKey BlockedCreditNotPermitted = ResourceKey.For("payment.blocked.credit-not-permitted");
    public static readonly ResourceKey BlockedCreditLimit = ResourceKey.For("payment.blocked.credit-limit");

    // A customer blocked from credit.
    public static readonly ResourceKey BlockedCreditCustomerBlocked
        = ResourceKey.For("payment.blocked.credit-customer-blocked");

    /// <summary>The warning shown while an amount is over the credit limit.</summary>
    public static readonly ResourceKey CreditOverLimitWarning
        = ResourceKey.For("payment.credit.over-limit-warning");

    /// <summary>The approval's missing-reason block.</summary>
    public static readonly ResourceKey BlockedApprovalReasonRequired
        = ResourceKey.For("payment.blocked.approval-reason-required");

    /// <summary>The approval was refused.</summary>
    public static readonly ResourceKey BlockedApprovalRefused
        = ResourceKey.For("payment.blocked.approval-refused");

    // The dialog's primary and destructive buttons.
    public static readonly ResourceKey ActionConfirm = ResourceKey.For("payment.action.confirm");
    /// <summary>
    /// ShortfallCloseLabel below is a property that returns this field, so changing the value
    /// assigned here also changes the shortfall page's close label.
    /// </summary>
    public static readonly ResourceKey ActionCancel = ResourceKey.For("payment.action.cancel");

    // The shortfall page's close label reuses Cancel.
    public static ResourceKey ShortfallCloseLabel => ActionCancel;

    // Quick tender.
    public static readonly ResourceKey QuickTenderExact = ResourceKey.For("payment.quick_tender.exact");
    public static readonly ResourceKey LabelQuickTender = ResourceKey.For("payment.label.quick_tender");
    public static readonly ResourceKey QuickTenderShortcut = ResourceKey.For("payment.quick_tender.shortcut");

    // Other block reasons, store credit and the voucher sheet.
    public static readonly ResourceKey BlockedOverTender = ResourceKey.For("payment.blocked.over_tender");
    /// <summary>
    /// Block does not return this key: it maps PartPaid to null and maps only OverTendered to
    /// BlockedOverTender.
    /// </summary>
    public static readonly ResourceKey BlockedUnderpaid = ResourceKey.For("payment.blocked.underpaid");
    /// <summary>
    /// These two strings share the payment.method prefix with the method rows, but they are not
    /// values in Declared, so Method never resolves a method to them.
    /// </summary>
    public static readonly ResourceKey StoreCreditNeedsCustomer = ResourceKey.For("payment.method.store_credit_needs_customer");
    public static readonly ResourceKey StoreCreditNoBalance = ResourceKey.For("payment.method.store_credit_no_balance");
    public static readonly ResourceKey VoucherLabel = ResourceKey.For("payment.voucher.label");
    public static readonly ResourceKey VoucherPlaceholder = ResourceKey.For("payment.voucher.placeholder");
    public static readonly ResourceKey VoucherApplied = ResourceKey.For("payment.voucher.applied");
    public static readonly ResourceKey VoucherAlready = ResourceKey.For("payment.voucher.already");
    public static readonly ResourceKey VoucherAddedStatus = ResourceKey.For("payment.voucher.added");
    public static readonly ResourceKey VoucherHint = ResourceKey.For("payment.voucher.hint");

    /// <summary>Shown once a voucher covers what is due.</summary>
    public static readonly ResourceKey VoucherCovered = ResourceKey.For("payment.voucher.covered");

    /// <summary>Shown when the voucher could not be looked up.</summary>
    public static readonly ResourceKey VoucherFailed = ResourceKey.For("payment.voucher.failed");

    /// <summary>The voucher's own status card.</summary>
    public static readonly ResourceKey VoucherCardTitle = ResourceKey.For("payment.voucher.card.title");
    /// <summary>
    /// The card's keys parallel the VoucherUsed* receipt keys in PrintingStringKeys but are
    /// separate fields, so the dialog card and the printed receipt are worded independently.
    /// </summary>
    public static readonly ResourceKey VoucherCardValue = ResourceKey.For("payment.voucher.card.value");
    public static readonly ResourceKey VoucherCardRedeemed = ResourceKey.For("payment.voucher.card.redeemed");
    public static readonly ResourceKey VoucherCardLeft = ResourceKey.For("payment.voucher.card.left");
    public static readonly ResourceKey VoucherCardExpires = ResourceKey.For("payment.voucher.card.expires");
    /// <summary>
    /// This field's string ends in "never" rather than echoing its name. VoucherCardExpires and
    /// this key are alternatives, and the caller chooses between them.
    /// </summary>
    public static readonly ResourceKey VoucherCardNeverExpires = ResourceKey.For("payment.voucher.card.never");
    public static readonly ResourceKey BlockedStoreCreditCeiling = ResourceKey.For("payment.blocked.store_credit_ceiling");

    /// <summary>A method that needs a reference was given none.</summary>
    public static readonly ResourceKey BlockedReferenceRequired = ResourceKey.For("payment.blocked.reference_required");
    /// <summary>
    /// ReferenceLabel's results come only from DeclaredReferences, which holds neither
    /// LabelReference nor ReferenceOptional, even though ReferenceOptional's string shares the
    /// payment.reference prefix.
    /// </summary>
    public static readonly ResourceKey LabelReference = ResourceKey.For("payment.label.reference");
    public static readonly ResourceKey ReferenceOptional = ResourceKey.For("payment.reference.optional");

    // The refusals to open the payment flow.
    public static readonly ResourceKey RefusedRegisterSession = ResourceKey.For("payment.refused.register_session");
    public static readonly ResourceKey RefusedNoMethod = ResourceKey.For("payment.refused.no_method");
    public static readonly ResourceKey RefusedUnbalanced = ResourceKey.For("payment.refused.unbalanced");
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("payment.refused.not_permitted");

    /// <summary>
    /// Maps the three refusal outcomes named in its arms to their messages; every other value
    /// throws ArgumentOutOfRangeException, so check that the outcome is one of those three first.
    /// Example: RefusedTotalsUnbalanced returns RefusedUnbalanced.
    /// </summary>
    public static ResourceKey Refusal(PaymentOpenOutcome outcome) => outcome switch
    {
        PaymentOpenOutcome.RefusedRegisterSessionRequired => RefusedRegisterSession,
        PaymentOpenOutcome.RefusedNoSelectableMethod => RefusedNoMethod,
        PaymentOpenOutcome.RefusedTotalsUnbalanced => RefusedUnbalanced,
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Opened is not a refusal and has no message."),
    };

    // The frame's bubble for a settlement verdict. Only an over-tender blocks;
    // the other verdicts have none.
    public static ResourceKey? Block(TenderVerdict verdict) => verdict switch
    {
        TenderVerdict.Exact or TenderVerdict.PartPaid or TenderVerdict.OverPaid => null,
        TenderVerdict.OverTendered => BlockedOverTender,
        _ => throw new ArgumentOutOfRangeException(nameof(verdict), verdict, "Unknown tender verdict."),
    };
}
