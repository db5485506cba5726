namespace TalroVia.Presentation.Localisation;

/// <summary>String keys for the return + exchange flow: the lookup first screen, the review, the settlement and the done view.</summary>
public static class ReturnFlowStringKeys
{
    // --- the find-the-sale screen ---

    public static readonly ResourceKey FindTitle = ResourceKey.For("sales.return_flow.find.title");
    /// <summary>The search box's hint, rotated by the box's current mode.</summary>
    public static readonly ResourceKey FindHintEverything = ResourceKey.For("sales.return_flow.find.hint.everything");
    /// <summary>
    /// The hint keys come in threes, one per search mode (everything, code, title). Adding a mode
    /// means adding a hint here and a caption below, or that mode has no text.
    /// </summary>
    public static readonly ResourceKey FindHintCode = ResourceKey.For("sales.return_flow.find.hint.code");
    public static readonly ResourceKey FindHintTitle = ResourceKey.For("sales.return_flow.find.hint.title");

    // --- the mode cell's captions ---

    public static readonly ResourceKey ModeEverything = ResourceKey.For("sales.return_flow.find.mode.everything");
    /// <summary>
    /// These captions pair one-to-one with the FindHint keys above. Keep the two triples in step
    /// when a mode is renamed or added.
    /// </summary>
    public static readonly ResourceKey ModeCode = ResourceKey.For("sales.return_flow.find.mode.code");
    public static readonly ResourceKey ModeTitle = ResourceKey.For("sales.return_flow.find.mode.title");

    /// <summary>The heading above the recent-sales list.</summary>
    public static readonly ResourceKey RecentSales = ResourceKey.For("sales.return_flow.find.recent");

    /// <summary>The heading above the results of an actual search.</summary>
    public static readonly ResourceKey ResultsFor = ResourceKey.For("sales.return_flow.find.results_for");

    /// <summary>The "pick this sale" button on a found-sale row.</summary>
    public static readonly ResourceKey Choose = ResourceKey.For("sales.return_flow.find.choose");

    /// <summary>A found-sale row's second line.</summary>
    public static readonly ResourceKey RowMeta = ResourceKey.For("sales.return_flow.find.row_meta");

    /// <summary>The same row line, for a sale without a payment method.</summary>
    public static readonly ResourceKey RowMetaNoMethod = ResourceKey.For("sales.return_flow.find.row_meta_no_method");

    /// <summary>The items half of the meta line.</summary>
    public static readonly ResourceKey ItemsOne = ResourceKey.For("sales.return_flow.items.one");
    /// <summary>
    /// The singular and plural forms are separate keys. The caller picks one by count, so each
    /// language file needs both entries.
    /// </summary>
    public static readonly ResourceKey ItemsMany = ResourceKey.For("sales.return_flow.items.many");

    /// <summary>The chip on a row for a sale that has been voided.</summary>
    public static readonly ResourceKey RowVoided = ResourceKey.For("sales.return_flow.find.row_voided");

    // --- the "record the return against" target for an anonymous return ---

    /// <summary>The label of the credit-customer gate.</summary>
    public static readonly ResourceKey CreditCustomerLabel = ResourceKey.For("sales.return_flow.credit_customer.label");

    /// <summary>Nobody chosen yet.</summary>
    public static readonly ResourceKey CreditCustomerNone = ResourceKey.For("sales.return_flow.credit_customer.none");

    /// <summary>The message when a customer is needed for the return.</summary>
    public static readonly ResourceKey CreditCustomerNeeded = ResourceKey.For("sales.return_flow.credit_customer.needed");

    /// <summary>The store-credit settlement's caption for an anonymous return.</summary>
    public static readonly ResourceKey ActionStoreCreditAnonymous = ResourceKey.For("sales.return_flow.action_store_credit_anon");

    /// <summary>The customer-picker button on that gate.</summary>
    public static readonly ResourceKey CreditCustomerChoose = ResourceKey.For("sales.return_flow.credit_customer.choose");

    /// <summary>The same button once someone is named.</summary>
    public static readonly ResourceKey CreditCustomerChange = ResourceKey.For("sales.return_flow.credit_customer.change");

    /// <summary>A matched-customer row's context line.</summary>
    public static readonly ResourceKey MatchedCustomer = ResourceKey.For("sales.return_flow.find.matched_customer");

    /// <summary>A matched-product row's context line.</summary>
    public static readonly ResourceKey MatchedProduct = ResourceKey.For("sales.return_flow.find.matched_product");

    /// <summary>The quantity picker's "−" label.</summary>
    public static readonly ResourceKey KeyLeft = ResourceKey.For("sales.return_flow.key.left");

    /// <summary>The quantity picker's "+" label.</summary>
    public static readonly ResourceKey KeyRight = ResourceKey.For("sales.return_flow.key.right");

    /// <summary>The bar's back to the cart.</summary>
    public static readonly ResourceKey BackToCart = ResourceKey.For("sales.return_flow.back_to_cart");

    // held return + exchange carried over.

    /// <summary>The flow's heading.</summary>
    public static readonly ResourceKey Heading = ResourceKey.For("sales.return_flow.heading");

    /// <summary>The heading when correcting a return.</summary>
    public static readonly ResourceKey CorrectingHeading = ResourceKey.For("sales.return_flow.correcting_heading");

    /// <summary>The returned sale's caption under that heading.</summary>
    public static readonly ResourceKey Reference = ResourceKey.For("sales.return_flow.reference");

    /// <summary>The find-a-sale side card's title, once a sale is chosen.</summary>
    public static readonly ResourceKey SoldOnReceipt = ResourceKey.For("sales.return_flow.sold_on_receipt");

    // --- the quantity picker's readings ---

    public static readonly ResourceKey LineSoldEach = ResourceKey.For("sales.return_flow.line.sold_each");

    /// <summary>
    /// Each of the three sold readings is its own resource entry. Their placeholders are filled by
    /// the picker, so a translation must keep the same slots.
    /// </summary>
    public static readonly ResourceKey LineSoldPerUnit = ResourceKey.For("sales.return_flow.line.sold_per_unit");

    /// <summary>
    /// This reading shows a line partly returned before. A fully returned line uses LineAllReturned
    /// instead.
    /// </summary>
    public static readonly ResourceKey LineSoldReturned = ResourceKey.For("sales.return_flow.line.sold_returned");

    /// <summary>The whole line is already returned.</summary>
    public static readonly ResourceKey LineAllReturned = ResourceKey.For("sales.return_flow.line.all_returned");

    /// <summary>A device line's name: the product, the unit's codes and the price it was sold at.</summary>
    public static readonly ResourceKey LineUnit = ResourceKey.For("sales.return_flow.line.unit");

    // --- the reason picker + its disposition legs ---

    /// <summary>The reason picker's title.</summary>
    public static readonly ResourceKey ReasonPickerTitle = ResourceKey.For("sales.return_flow.reason_picker.title");

    /// <summary>The reason picker's subject, for one item and for all.</summary>
    public static readonly ResourceKey ReasonPickerSubjectOne = ResourceKey.For("sales.return_flow.reason_picker.subject_one");
    /// <summary>
    /// Whether this key or SubjectOne is used depends on whether the reason is being set for one
    /// item or for all.
    /// </summary>
    public static readonly ResourceKey ReasonPickerSubjectAll = ResourceKey.For("sales.return_flow.reason_picker.subject_all");

    /// <summary>The reason picker's filter prompt.</summary>
    public static readonly ResourceKey ReasonPickerSearch = ResourceKey.For("sales.return_flow.reason_picker.search");

    /// <summary>Nothing passes the filter.</summary>
    public static readonly ResourceKey ReasonPickerEmpty = ResourceKey.For("sales.return_flow.reason_picker.empty");

    /// <summary>The reason picker's own cancel.</summary>
    public static readonly ResourceKey ReasonPickerCancel = ResourceKey.For("sales.return_flow.reason_picker.cancel");

    /// <summary>The reason picker's confirm.</summary>
    public static readonly ResourceKey ReasonPickerChoose = ResourceKey.For("sales.return_flow.reason_picker.choose");

    /// <summary>One leg of the reason's disposition sentence.</summary>
    public static readonly ResourceKey ReasonToShelf = ResourceKey.For("sales.return_flow.reason.to_shelf");
    /// <summary>
    /// This is a leg of the same disposition sentence as ReasonToShelf. Only one leg is shown for a
    /// given reason.
    /// </summary>
    public static readonly ResourceKey ReasonToDamaged = ResourceKey.For("sales.return_flow.reason.to_damaged");
    /// <summary>
    /// A written-off leg means the goods do not go back to any stock.
    /// </summary>
    public static readonly ResourceKey ReasonWrittenOff = ResourceKey.For("sales.return_flow.reason.written_off");

    /// <summary>One line's reason.</summary>
    public static readonly ResourceKey LineReason = ResourceKey.For("sales.return_flow.line.reason");

    /// <summary>The generic failure fallback for a return-flow action.</summary>
    public static readonly ResourceKey ActionFailed = ResourceKey.For("sales.return_flow.action_failed");

    // --- the return window ---

    /// <summary>Sits inside <see cref="WindowNotice"/>.</summary>
    public static readonly ResourceKey WindowDays = ResourceKey.For("sales.return_flow.window.days");

    /// <summary>The window notice when the deadline resolves.</summary>
    public static readonly ResourceKey WindowNotice = ResourceKey.For("sales.return_flow.window.notice");

    /// <summary>The same notice when the sale's time cannot be read.</summary>
    public static readonly ResourceKey WindowNoticeUnknown = ResourceKey.For("sales.return_flow.window.notice_unknown");

    /// <summary>Why the approver gate surfaced.</summary>
    public static readonly ResourceKey WindowNeedsApproval = ResourceKey.For("sales.return_flow.window.needs_approval");

    /// <summary>Refused: that principal is not entitled to approve.</summary>
    public static readonly ResourceKey WindowApproverNotEntitled = ResourceKey.For("sales.return_flow.window.approver_not_entitled");

    /// <summary>Refused: the requester cannot approve their own request.</summary>
    public static readonly ResourceKey WindowApproverIsRequester = ResourceKey.For("sales.return_flow.window.approver_is_requester");

    // --- the exchange screen's own copy ---

    /// <summary>The per-line discount field's caption.</summary>
    public static readonly ResourceKey LineDiscount = ResourceKey.For("sales.return_flow.exchange.line_discount");

    /// <summary>The spinner control's label.</summary>
    public static readonly ResourceKey KeySpace = ResourceKey.For("sales.return_flow.key.space");

    // --- the lines' select prompt ---

    /// <summary>The prompt to select the items being returned.</summary>
    public static readonly ResourceKey SelectHint = ResourceKey.For("sales.return_flow.lines.select_hint");

    // --- the refund / exchange branches ---

    /// <summary>The refund branch's card title and its button.</summary>
    public static readonly ResourceKey BranchRefund = ResourceKey.For("sales.return_flow.branch.refund");

    /// <summary>The exchange branch's card title and button.</summary>
    public static readonly ResourceKey BranchExchange = ResourceKey.For("sales.return_flow.branch.exchange");

    /// <summary>The exchange branch's hint.</summary>
    public static readonly ResourceKey CaptionExchange = ResourceKey.For("sales.return_flow.branch.caption_exchange");

    /// <summary>The refund branch's hint.</summary>
    public static readonly ResourceKey CaptionRefund = ResourceKey.For("sales.return_flow.branch.caption_refund");

    /// <summary>The exchange branch's reference line.</summary>
    public static readonly ResourceKey CaptionToChange = ResourceKey.For("sales.return_flow.branch.to_change");

    // --- the totals block ---
    public static readonly ResourceKey ThisReturn = ResourceKey.For("sales.return_flow.this_return");

    // --- the returning panel's footer ---
    public static readonly ResourceKey LinesReturnedOne = ResourceKey.For("sales.return_flow.lines_returned.one");
    /// <summary>
    /// This is the plural partner of LinesReturnedOne, chosen by the count of lines being returned.
    /// </summary>
    public static readonly ResourceKey LinesReturnedMany = ResourceKey.For("sales.return_flow.lines_returned.many");

    /// <summary>
    /// This labels the tax amount undone by the return. It is separate from SalesTax, which labels
    /// tax on replacement items.
    /// </summary>
    public static readonly ResourceKey TaxReversed = ResourceKey.For("sales.return_flow.tax_reversed");

    /// <summary>
    /// ExchangingInto is both a key of its own and the prefix of the two keys after it. Each of the
    /// three is looked up as a separate full string.
    /// </summary>
    public static readonly ResourceKey ExchangingInto = ResourceKey.For("sales.return_flow.exchanging_into");

    /// <summary>
    /// This variant is used when the exchange goes into a cart.
    /// </summary>
    public static readonly ResourceKey ExchangingIntoCart = ResourceKey.For("sales.return_flow.exchanging_into.cart");

    /// <summary>
    /// This variant is used when nothing has been picked to exchange into yet.
    /// </summary>
    public static readonly ResourceKey ExchangingIntoEmpty = ResourceKey.For("sales.return_flow.exchanging_into.empty");

    /// <summary>
    /// This labels the credit the returned goods are worth, set against the replacement.
    /// </summary>
    public static readonly ResourceKey ReturnCredit = ResourceKey.For("sales.return_flow.return_credit");

    /// <summary>
    /// The continue button's text differs by branch. This one is for exchange, and the next is for
    /// refund.
    /// </summary>
    public static readonly ResourceKey ContinueExchange = ResourceKey.For("sales.return_flow.continue_exchange");

    /// <summary>
    /// This is the refund branch's continue button.
    /// </summary>
    public static readonly ResourceKey ContinueRefund = ResourceKey.For("sales.return_flow.continue_refund");

    /// <summary>
    /// The returning panel's heading and badge are distinct keys, so they can be worded
    /// differently.
    /// </summary>
    public static readonly ResourceKey ReturningHeading = ResourceKey.For("sales.return_flow.returning_heading");

    /// <summary>
    /// This badge marks the returning side, as opposed to the replacement side.
    /// </summary>
    public static readonly ResourceKey ReturningBadge = ResourceKey.For("sales.return_flow.returning_badge");

    /// <summary>
    /// This heading sits over the replacement side of an exchange.
    /// </summary>
    public static readonly ResourceKey ReplacementHeading = ResourceKey.For("sales.return_flow.replacement_heading");

    /// <summary>
    /// This marks items that come from the sale being returned against.
    /// </summary>
    public static readonly ResourceKey FromThisSale = ResourceKey.For("sales.return_flow.from_this_sale");

    /// <summary>
    /// This is the replacement items' subtotal, before the tax line and discount.
    /// </summary>
    public static readonly ResourceKey ReplacementSubtotal = ResourceKey.For("sales.return_flow.replacement_subtotal");

    /// <summary>
    /// This is tax charged on the replacement items, not the reversed tax.
    /// </summary>
    public static readonly ResourceKey SalesTax = ResourceKey.For("sales.return_flow.sales_tax");

    /// <summary>
    /// This is the discount applied to the replacement items.
    /// </summary>
    public static readonly ResourceKey ReplacementDiscount = ResourceKey.For("sales.return_flow.replacement_discount");

    /// <summary>
    /// This count pairs with ReplacingCount, one for each side of the exchange.
    /// </summary>
    public static readonly ResourceKey ReturningCount = ResourceKey.For("sales.return_flow.returning_count");

    /// <summary>
    /// This is the count of replacement items.
    /// </summary>
    public static readonly ResourceKey ReplacingCount = ResourceKey.For("sales.return_flow.replacing_count");

    /// <summary>
    /// Exactly one of AmountToCollect and RefundDue fits a given difference. Collect is for when
    /// the replacement is worth more, and refund is for when it is worth less.
    /// </summary>
    public static readonly ResourceKey AmountToCollect = ResourceKey.For("sales.return_flow.amount_to_collect");
    /// <summary>
    /// This is shown when money is owed back to the customer.
    /// </summary>
    public static readonly ResourceKey RefundDue = ResourceKey.For("sales.return_flow.refund_due");
    /// <summary>
    /// This labels the step where the difference between the two sides is settled.
    /// </summary>
    public static readonly ResourceKey SettleDifference = ResourceKey.For("sales.return_flow.settle_difference");
    /// <summary>
    /// This labels the method the refund goes out by.
    /// </summary>
    public static readonly ResourceKey RefundMethod = ResourceKey.For("sales.return_flow.refund_method");

    // --- the settlement notes and actions ---

    public static readonly ResourceKey NoteExchange = ResourceKey.For("sales.return_flow.note.exchange");
    /// <summary>
    /// The refund note has two forms. This one is for when the original sale's payment method is
    /// known.
    /// </summary>
    public static readonly ResourceKey NoteRefund = ResourceKey.For("sales.return_flow.note.refund");
    /// <summary>
    /// This form is used when the sale has no payment method, mirroring RowMetaNoMethod.
    /// </summary>
    public static readonly ResourceKey NoteRefundNoMethod = ResourceKey.For("sales.return_flow.note.refund_no_method");
    /// <summary>
    /// These are the settlement action captions, one per way of paying out.
    /// </summary>
    public static readonly ResourceKey ActionCash = ResourceKey.For("sales.return_flow.action.cash");
    /// <summary>
    /// This action pays back by a payment method rather than cash.
    /// </summary>
    public static readonly ResourceKey ActionMethod = ResourceKey.For("sales.return_flow.action.method");
    /// <summary>
    /// This is the named-customer caption. An anonymous return uses ActionStoreCreditAnonymous
    /// instead.
    /// </summary>
    public static readonly ResourceKey ActionStoreCredit = ResourceKey.For("sales.return_flow.action.store_credit");
    /// <summary>
    /// This action splits the payout across more than one way.
    /// </summary>
    public static readonly ResourceKey ActionSplit = ResourceKey.For("sales.return_flow.action.split");
    /// <summary>
    /// The detail sentence differs by direction. This one is for exchange, and the next is for
    /// refund.
    /// </summary>
    public static readonly ResourceKey ActionDetailExchange = ResourceKey.For("sales.return_flow.action.detail_exchange");
    /// <summary>
    /// This is the refund direction's detail sentence.
    /// </summary>
    public static readonly ResourceKey ActionDetailRefund = ResourceKey.For("sales.return_flow.action.detail_refund");

    /// <summary>The nothing-back action's caption + its detail sentence.</summary>
    public static readonly ResourceKey ActionNothingBack = ResourceKey.For("sales.return_flow.action.nothing_back");
    /// <summary>
    /// This detail sentence goes with ActionNothingBack.
    /// </summary>
    public static readonly ResourceKey ActionNothingBackDetail = ResourceKey.For("sales.return_flow.action.nothing_back_detail");

    /// <summary>The payments card heading.</summary>
    public static readonly ResourceKey PaidWith = ResourceKey.For("sales.return_flow.paid_with");

    /// <summary>Why a refund row cannot be chosen.</summary>
    public static readonly ResourceKey MethodUnavailable = ResourceKey.For("sales.return_flow.method_unavailable");

    /// <summary>The replacement items' heading.</summary>
    public static readonly ResourceKey ReplacementItems = ResourceKey.For("sales.return_flow.replacement_items");

    /// <summary>
    /// This key and Receipt are reference labels on the review card.
    /// </summary>
    public static readonly ResourceKey OriginalSale = ResourceKey.For("sales.return_flow.original_sale");
    /// <summary>
    /// This labels the original sale's receipt reference.
    /// </summary>
    public static readonly ResourceKey Receipt = ResourceKey.For("sales.return_flow.receipt");

    /// <summary>
    /// This is a separate key from ReturnHistoryStringKeys.Customer, so the two screens can word it
    /// differently.
    /// </summary>
    public static readonly ResourceKey Customer = ResourceKey.For("sales.return_flow.customer");

    /// <summary>The confirm buttons for the two directions.</summary>
    public static readonly ResourceKey ConfirmRefund = ResourceKey.For("sales.return_flow.confirm_refund");
    /// <summary>
    /// This is the exchange direction's confirm button, paired with ConfirmRefund.
    /// </summary>
    public static readonly ResourceKey ConfirmExchange = ResourceKey.For("sales.return_flow.confirm_exchange");

    /// <summary>The audit note's caption.</summary>
    public static readonly ResourceKey AuditNote = ResourceKey.For("sales.return_flow.audit_note");

    /// <summary>Named messages for store-credit and serial failures.</summary>
    public static readonly ResourceKey StoreCreditNeedsCustomer = ResourceKey.For("sales.return_flow.store_credit_needs_customer");
    /// <summary>
    /// This message is for store credit that cannot be used. The customer-needed case has its own
    /// key, StoreCreditNeedsCustomer.
    /// </summary>
    public static readonly ResourceKey StoreCreditUnavailable = ResourceKey.For("sales.return_flow.store_credit_unavailable");
    /// <summary>
    /// This message is for a serial number that does not match the one sold.
    /// </summary>
    public static readonly ResourceKey SerialMismatch = ResourceKey.For("sales.return_flow.serial_mismatch");

    /// <summary>
    /// This is the detail note shown under a returned line.
    /// </summary>
    public static readonly ResourceKey LineDetailNote = ResourceKey.For("sales.return_flow.line.detail_note");

    // --- the done view ---

    public static readonly ResourceKey RefundPaid = ResourceKey.For("sales.return_flow.done.refund_paid");

    /// <summary>
    /// This is the done view's headline after an exchange. RefundPaid is the refund counterpart.
    /// </summary>
    public static readonly ResourceKey Exchanged = ResourceKey.For("sales.return_flow.done.exchanged");

    /// <summary>The reference chip's label.</summary>
    public static readonly ResourceKey AgainstSale = ResourceKey.For("sales.return_flow.done.against");

    /// <summary>
    /// There are two print actions on the done view, the return receipt and the credit note.
    /// </summary>
    public static readonly ResourceKey PrintReturnReceipt = ResourceKey.For("sales.return_flow.done.print_receipt");

    /// <summary>
    /// This prints the credit note rather than the return receipt.
    /// </summary>
    public static readonly ResourceKey PrintCreditNote = ResourceKey.For("sales.return_flow.done.print_credit_note");

    /// <summary>
    /// This confirms that the credit note was sent.
    /// </summary>
    public static readonly ResourceKey CreditNoteSent = ResourceKey.For("sales.return_flow.done.credit_note_sent");

    /// <summary>
    /// This is the return receipt's title.
    /// </summary>
    public static readonly ResourceKey ReturnReceipt = ResourceKey.For("sales.return_flow.done.return_receipt");

    /// <summary>The done view's number chip: the return's own number.</summary>
    public static readonly ResourceKey ReturnNumber = ResourceKey.For("sales.return_flow.done.return_number");

    /// <summary>
    /// This is a receipt line's quantity-times-price reading. Its placeholders are filled by the
    /// caller.
    /// </summary>
    public static readonly ResourceKey LineTimes = ResourceKey.For("sales.return_flow.done.line_times");

    /// <summary>
    /// This labels the refunded amount on the receipt.
    /// </summary>
    public static readonly ResourceKey Refunded = ResourceKey.For("sales.return_flow.done.refunded");

    /// <summary>
    /// This labels an amount put on the customer's khata rather than paid out.
    /// </summary>
    public static readonly ResourceKey ToKhata = ResourceKey.For("sales.return_flow.done.to_khata");

    /// <summary>
    /// This references the replacement sale an exchange produced.
    /// </summary>
    public static readonly ResourceKey ReplacementSale = ResourceKey.For("sales.return_flow.done.replacement_sale");

    /// <summary>
    /// This is the text used when sharing the result. A translation must keep its placeholders.
    /// </summary>
    public static readonly ResourceKey ShareMessage = ResourceKey.For("sales.return_flow.done.share_message");
}
