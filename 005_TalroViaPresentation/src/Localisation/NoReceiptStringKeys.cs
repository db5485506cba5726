using TalroVia.Core.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Keys for the walk-in return with no receipt.
/// </summary>
public static class NoReceiptStringKeys
{
    /// <summary>
    /// Each trailing comment in this class is the default English text for its key; numbered
    /// placeholders are filled when the text is formatted.
    /// </summary>
    public static readonly ResourceKey CommandName = ResourceKey.For("sales.return_flow.no_receipt.command"); // "Return without receipt"

    public static readonly ResourceKey FindChoice = ResourceKey.For("sales.return_flow.no_receipt.find.choice"); // "How can we find the sale"
    /// <summary>
    /// Scanning is the suggested way to find the sale, and ScanHint says the scan is matched to
    /// sales made at this till.
    /// </summary>
    public static readonly ResourceKey FindChoiceHint = ResourceKey.For("sales.return_flow.no_receipt.find.choice_hint"); // "We recommend scanning the product code on their packet."
    /// <summary>
    /// {0} is the find method that is switched off, so the choice list can still show it disabled.
    /// </summary>
    public static readonly ResourceKey NotOfferedTitle = ResourceKey.For("sales.return_flow.no_receipt.find.not_offered"); // "{0}, which is not offered"
    public static readonly ResourceKey ScanHint = ResourceKey.For("sales.return_flow.no_receipt.scan.hint"); // "Scan the products they bought, and we match them to a sale made here."
    public static readonly ResourceKey ScanName = ResourceKey.For("sales.return_flow.no_receipt.scan.name"); // "Scan the products"
    public static readonly ResourceKey ColumnItem = ResourceKey.For("sales.return_flow.no_receipt.column.item"); // "Item"
    public static readonly ResourceKey ColumnQuantity = ResourceKey.For("sales.return_flow.no_receipt.column.quantity"); // "Quantity"
    public static readonly ResourceKey ColumnRefundEach = ResourceKey.For("sales.return_flow.no_receipt.column.refund_each"); // "Refund each"
    public static readonly ResourceKey ColumnAmount = ResourceKey.For("sales.return_flow.no_receipt.column.amount"); // "Amount"
    public static readonly ResourceKey EmptyTable = ResourceKey.For("sales.return_flow.no_receipt.table.empty"); // "No products added"
    public static readonly ResourceKey TodaysPrice = ResourceKey.For("sales.return_flow.no_receipt.row.todays_price"); // "Today's price"
    /// <summary>
    /// {0} is today's price figure, marked so it is not read as the price originally paid.
    /// </summary>
    public static readonly ResourceKey TodayFigure = ResourceKey.For("sales.return_flow.no_receipt.row.today_figure"); // "{0} (today)"
    /// <summary>
    /// The three destinations decide where the returned unit goes. Only the shelf puts it back on
    /// sale; the damaged and written-off choices keep it out of sellable stock.
    /// </summary>
    public static readonly ResourceKey DestinationShelf = ResourceKey.For("sales.return_flow.no_receipt.row.destination.shelf"); // "Returns to the shelf and is sold again."
    public static readonly ResourceKey DestinationDamaged = ResourceKey.For("sales.return_flow.no_receipt.row.destination.damaged"); // "Set aside as damaged stock, kept apart."
    public static readonly ResourceKey DestinationWrittenOff = ResourceKey.For("sales.return_flow.no_receipt.row.destination.written_off"); // "Written off, and not returned to stock."
    /// <summary>
    /// LotChip carries the lot code in {0}, and LotChipUnknown takes no argument when no lot was
    /// read.
    /// </summary>
    public static readonly ResourceKey LotChip = ResourceKey.For("sales.return_flow.no_receipt.row.lot"); // "Lot {0}"
    public static readonly ResourceKey LotChipUnknown = ResourceKey.For("sales.return_flow.no_receipt.row.lot_unknown"); // "Lot unknown"
    public static readonly ResourceKey ReturningBadge = ResourceKey.For("sales.return_flow.no_receipt.row.returning"); // "Returning"
    public static readonly ResourceKey ReturningHeading = ResourceKey.For("sales.return_flow.no_receipt.exchange.returning_heading"); // "The goods coming back"
    public static readonly ResourceKey ButtonQuantity = ResourceKey.For("sales.return_flow.no_receipt.button.quantity"); // "Quantity"
    public static readonly ResourceKey ButtonRefundPrice = ResourceKey.For("sales.return_flow.no_receipt.button.refund_price"); // "Refund price"
    public static readonly ResourceKey ButtonReason = ResourceKey.For("sales.return_flow.no_receipt.button.reason"); // "Reason"
    public static readonly ResourceKey ButtonDelete = ResourceKey.For("sales.return_flow.no_receipt.button.delete"); // "Delete"
    public static readonly ResourceKey ButtonApply = ResourceKey.For("sales.return_flow.no_receipt.button.apply"); // "Apply"
    public static readonly ResourceKey ButtonCancel = ResourceKey.For("sales.return_flow.no_receipt.button.cancel"); // "Cancel"
    public static readonly ResourceKey ButtonReview = ResourceKey.For("sales.return_flow.no_receipt.button.review"); // "Review and complete"

    // The two caption buttons, and the figure their popovers accept.
    public static readonly ResourceKey EditQuantityCaption = ResourceKey.For("sales.return_flow.no_receipt.edit.quantity"); // "Enter a new quantity"
    public static readonly ResourceKey EditPriceCaption = ResourceKey.For("sales.return_flow.no_receipt.edit.price"); // "Enter a new refund price"

    /// <summary>
    /// Quantity and price refusals share one shape: {0} is the item already returned in full, which
    /// locks both figures on that line.
    /// </summary>
    public static readonly ResourceKey ErrorQuantity = ResourceKey.For("sales.return_flow.no_receipt.error.quantity"); // "{0} has already been returned in full, so the quantity cannot change."
    public static readonly ResourceKey ErrorPrice = ResourceKey.For("sales.return_flow.no_receipt.error.price"); // "{0} has already been returned in full, so its price cannot change."
    /// <summary>
    /// Raised while editing a price, whereas RefusedPriceAbove refuses the line outright. The two
    /// texts stay separate so each can say what the cashier should do next.
    /// </summary>
    public static readonly ResourceKey ErrorPriceAbove = ResourceKey.For("sales.return_flow.no_receipt.error.price_above"); // "A return cannot be refunded at more than it costs. Sell it for more instead, that leaves the difference as margin."

    // The standing banner.
    public static readonly ResourceKey BannerTitle = ResourceKey.For("sales.return_flow.no_receipt.banner.title"); // "Returning without a receipt"
    public static readonly ResourceKey BannerDetail = ResourceKey.For("sales.return_flow.no_receipt.banner.detail"); // "This is logged, the customer is recorded, and it counts in your reports."

    // The customer block, and the captions its states are spoken in.
    public static readonly ResourceKey CustomerCaption = ResourceKey.For("sales.return_flow.no_receipt.customer.caption"); // "Customer"
    public static readonly ResourceKey CustomerCaptionPhone = ResourceKey.For("sales.return_flow.no_receipt.customer.caption_phone"); // "Mobile number"
    public static readonly ResourceKey CustomerNone = ResourceKey.For("sales.return_flow.no_receipt.customer.none"); // "No customer chosen"
    public static readonly ResourceKey CustomerNeeded = ResourceKey.For("sales.return_flow.no_receipt.customer.needed"); // "A customer is needed before this return can be completed."
    public static readonly ResourceKey CustomerChoose = ResourceKey.For("sales.return_flow.no_receipt.customer.choose"); // "Choose a customer"
    public static readonly ResourceKey CustomerChange = ResourceKey.For("sales.return_flow.no_receipt.customer.change"); // "Change"
    public static readonly ResourceKey WalkIn = ResourceKey.For("sales.return_flow.no_receipt.customer.walk_in"); // "Walk-in customer"
    public static readonly ResourceKey NeedsCustomer = ResourceKey.For("sales.return_flow.no_receipt.needs.customer"); // "Choose a customer to continue."
    /// <summary>
    /// The second option lets the return go ahead with the number recorded later, rather than
    /// blocking it.
    /// </summary>
    public static readonly ResourceKey NeedsPhone = ResourceKey.For("sales.return_flow.no_receipt.needs.phone"); // "Enter a mobile number to continue, or set this customer's aside to finish afterwards."

    // The summary's own two lines.
    public static readonly ResourceKey ItemsSummary = ResourceKey.For("sales.return_flow.no_receipt.summary.items"); // "{0} items · {1}"
    public static readonly ResourceKey LinesCount = ResourceKey.For("sales.return_flow.no_receipt.summary.lines"); // "{0} lines"
    public static readonly ResourceKey TaxLabel = ResourceKey.For("sales.return_flow.no_receipt.tax.label"); // "Tax reversal"
    /// <summary>
    /// Shown as the value beside the tax-reversal label, because this flow does not work out tax.
    /// </summary>
    public static readonly ResourceKey TaxNotReversed = ResourceKey.For("sales.return_flow.no_receipt.tax.not_reversed"); // "Not calculated here"
    /// <summary>
    /// Two arguments: the value coming back, then the date it applies until.
    /// </summary>
    public static readonly ResourceKey RefundValue = ResourceKey.For("sales.return_flow.no_receipt.refund_value"); // "{0} back in until {1}"

    public static readonly ResourceKey LotTitle = ResourceKey.For("sales.return_flow.no_receipt.lot.title"); // "Batch {0}"
    public static readonly ResourceKey LotValidUntil = ResourceKey.For("sales.return_flow.no_receipt.lot.valid_until"); // "Valid until {0}"
    /// <summary>
    /// {0} is how long ago the batch expired. The text makes clear that expiry does not block a
    /// return.
    /// </summary>
    public static readonly ResourceKey LotExpired = ResourceKey.For("sales.return_flow.no_receipt.lot.expired"); // "{0} ago, but a return is against what was sold, not what will be sold."
    /// <summary>
    /// The code was recognised as a batch but carried no date, so no validity line can be shown for
    /// it.
    /// </summary>
    public static readonly ResourceKey LotNoDate = ResourceKey.For("sales.return_flow.no_receipt.lot.no_date"); // "Recognised, but it did not state a date"

    /// <summary>
    /// The code was read but did not match a batch, as distinct from having no date at all.
    /// </summary>
    public static readonly ResourceKey LotUnknown = ResourceKey.For("sales.return_flow.no_receipt.lot.unknown"); // "Not recognised as a batch on this label"
    public static readonly ResourceKey LotUnknownDetail = ResourceKey.For("sales.return_flow.no_receipt.lot.unknown_detail"); // "The code was read, but it is not recognised as a batch code here."

    public static readonly ResourceKey SearchEmpty = ResourceKey.For("sales.return_flow.no_receipt.search.empty"); // "Nothing found"

    /// <summary>
    /// DeviceSoldTitle and DeviceUnknownTitle take the scanned device code in {0}. The detail and
    /// action texts under each take no arguments.
    /// </summary>
    public static readonly ResourceKey DeviceSoldTitle = ResourceKey.For("sales.return_flow.no_receipt.device.sold.title"); // "{0} has already been sold"
    /// <summary>
    /// A serialised device is refused outright once sold, rather than sent for approval like other
    /// goods.
    /// </summary>
    public static readonly ResourceKey DeviceSoldDetail = ResourceKey.For("sales.return_flow.no_receipt.device.sold.detail"); // "An IMEI returns once and with its receipt. The customer needs their original bill -- we cannot take this device back on their word."
    public static readonly ResourceKey DeviceSoldAction = ResourceKey.For("sales.return_flow.no_receipt.device.sold.action"); // "Ask for the customer's bill, or another register with the sale on it."
    public static readonly ResourceKey DeviceUnknownTitle = ResourceKey.For("sales.return_flow.no_receipt.device.unknown.title"); // "{0} is not recognised"
    /// <summary>
    /// Tells the cashier that nothing was written, so retrying after checking the code is harmless.
    /// </summary>
    public static readonly ResourceKey DeviceUnknownDetail = ResourceKey.For("sales.return_flow.no_receipt.device.unknown.detail"); // "There is no sale of it here, so there is nothing to return. Nothing has been changed."
    public static readonly ResourceKey DeviceUnknownAction = ResourceKey.For("sales.return_flow.no_receipt.device.unknown.action"); // "Check the code, or add the product, and return again."

    /// <summary>
    /// One of several refusals for a single line, each naming the product in {0}. Each carries its
    /// own fix so the cashier knows which setting to change.
    /// </summary>
    public static readonly ResourceKey RefusedNoPrice = ResourceKey.For("sales.return_flow.no_receipt.refused.no_price"); // "{0} has no price set on this till yet, so there is nothing to refund it at."
    public static readonly ResourceKey RefusedNotOffered = ResourceKey.For("sales.return_flow.no_receipt.refused.not_offered"); // "{0} is not stocked here, so there is no till to put back into."
    /// <summary>
    /// {0} is the product whose till price is below the refund figure; the remedy is to change the
    /// till price, not the refund.
    /// </summary>
    public static readonly ResourceKey RefusedPriceAbove = ResourceKey.For("sales.return_flow.no_receipt.refused.price_above"); // "{0} is priced below its refund figure, so refunding at it would record a loss. Change the till price first."
    /// <summary>
    /// RefusedCustomer and RefusedPhone are the refusals shown before anything is checked. They
    /// come up while the customer or mobile number is still missing, not because a product was
    /// refused.
    /// </summary>
    public static readonly ResourceKey RefusedCustomer = ResourceKey.For("sales.return_flow.no_receipt.refused.customer"); // "Choose a customer to see whether anything can be returned with no receipt."
    public static readonly ResourceKey RefusedPhone = ResourceKey.For("sales.return_flow.no_receipt.refused.phone"); // "Enter a mobile number to see whether anything can be returned with no receipt."
    /// <summary>
    /// The template uses {1} twice, so callers pass three arguments in this order: the product, the
    /// batch, and where the sale was looked for.
    /// </summary>
    public static readonly ResourceKey RefusedLot = ResourceKey.For("sales.return_flow.no_receipt.refused.lot"); // "{0} was sold as batch {1}, but no groundable sale of {1} is on {2} to return against."
    /// <summary>
    /// The cost is needed to take the goods back into stock, so this refusal comes before any stock
    /// movement.
    /// </summary>
    public static readonly ResourceKey RefusedCost = ResourceKey.For("sales.return_flow.no_receipt.refused.cost"); // "{0} has no cost recorded on this till. A return needs one to take it back into stock, so set the cost first."
    public static readonly ResourceKey RefusedDevice = ResourceKey.For("sales.return_flow.no_receipt.refused.device");

    /// <summary>
    /// The three approver refusals differ by cause: the person lacks the right, the person is the
    /// one who made the decision, or no approver was named at all.
    /// </summary>
    public static readonly ResourceKey RefusedApproverNotEntitled = ResourceKey.For("sales.return_flow.no_receipt.refused.approver_not_entitled"); // "That person cannot approve this. A return with no receipt needs someone who is allowed to approve one."
    public static readonly ResourceKey RefusedApproverSelf = ResourceKey.For("sales.return_flow.no_receipt.refused.approver_self"); // "The same person cannot roll their own decision back. Ask someone else to approve it."
    public static readonly ResourceKey RefusedNotApproved = ResourceKey.For("sales.return_flow.no_receipt.refused.not_approved"); // "Turning it on needs a named approver. One here would be a name, not a check."
    /// <summary>
    /// A short label for a badge or button, unlike the full sentences around it.
    /// </summary>
    public static readonly ResourceKey RefusedNeedsApproval = ResourceKey.For("sales.return_flow.no_receipt.refused.needs_approval"); // "Needs approval"

    /// <summary>
    /// {0} is the daily cap and {1} the cap per return, the opposite of the order the limits appear
    /// in WhyReturnLimit and WhyDayLimit.
    /// </summary>
    public static readonly ResourceKey WhyCashier = ResourceKey.For("sales.return_flow.no_receipt.why.cashier"); // "This shop lets cashiers return without a receipt, but limits the value to {0} in a day and to {1} a time. This return needs an approver."
    /// <summary>
    /// {0} is this return's value and {1} the cashier's limit per return. This shows only when the
    /// first exceeds the second.
    /// </summary>
    public static readonly ResourceKey WhyReturnLimit = ResourceKey.For("sales.return_flow.no_receipt.why.return_limit"); // "This return is worth {0}, more than the {1} a cashier may return without approval."
    /// <summary>
    /// The argument order is the amount already returned today, then this return's value, then the
    /// day limit. Swapping the first two still formats without error but reads wrongly.
    /// </summary>
    public static readonly ResourceKey WhyDayLimit = ResourceKey.For("sales.return_flow.no_receipt.why.day_limit"); // "{0} has already been returned today, so adding {1} would pass the {2} a cashier may return in a day."
    /// <summary>
    /// {0} appears twice, once as the subject and once as the buyer, so a single argument fills
    /// both and only {1}, the quantity, is separate.
    /// </summary>
    public static readonly ResourceKey WhyMoreThanSold = ResourceKey.For("sales.return_flow.no_receipt.why.more_than_sold"); // "{0} is returning {1}, which is more than {0} bought from us."

    public static readonly ResourceKey FactCustomer = ResourceKey.For("sales.return_flow.no_receipt.fact.customer"); // "The return is made to {0}"
    public static readonly ResourceKey FactComingBack = ResourceKey.For("sales.return_flow.no_receipt.fact.coming_back"); // "{0} is coming back to us"

    /// <summary>
    /// The quantity is fixed at one in the text itself, so this line only fits a single unit and
    /// the argument is the item alone.
    /// </summary>
    public static readonly ResourceKey FactLine = ResourceKey.For("sales.return_flow.no_receipt.fact.line"); // "1 × {0}"
    /// <summary>
    /// Shown when the refund uses today's price rather than the price paid; {0} is the customer.
    /// </summary>
    public static readonly ResourceKey FactNoteToday = ResourceKey.For("sales.return_flow.no_receipt.fact.note.today"); // "Today's price, not what {0} paid."
    /// <summary>
    /// Shown when the refund figure was lowered below the price paid; {0} is the customer.
    /// </summary>
    public static readonly ResourceKey FactNoteLowered = ResourceKey.For("sales.return_flow.no_receipt.fact.note.lowered"); // "That is what it is worth now, not what {0} paid."
    /// <summary>
    /// {0} is the person returning and {1} the buyer on the sale, which can be two different names.
    /// </summary>
    public static readonly ResourceKey FactNoteOverSold = ResourceKey.For("sales.return_flow.no_receipt.fact.note.over_sold"); // "{0} returned more than {1} bought."
    /// <summary>
    /// Stated as an upper bound because the lines can still change before the return is confirmed.
    /// </summary>
    public static readonly ResourceKey FactValue = ResourceKey.For("sales.return_flow.no_receipt.fact.value"); // "Up to {0} comes back"
    /// <summary>
    /// {0} is the per-return limit, shown alongside FactThisReturn when the return passes it.
    /// </summary>
    public static readonly ResourceKey FactReturnLimit = ResourceKey.For("sales.return_flow.no_receipt.fact.limit_return"); // "That is more than the most a cashier may return on their own, {0}."
    public static readonly ResourceKey FactThisReturn = ResourceKey.For("sales.return_flow.no_receipt.fact.this_return"); // "This return: {0}"
    public static readonly ResourceKey FactDaySoFar = ResourceKey.For("sales.return_flow.no_receipt.fact.day_so_far"); // "Already returned with no receipt today: {0}"
    /// <summary>
    /// The two arguments are joined with nothing between them, so any separator or unit must be
    /// part of one of the arguments.
    /// </summary>
    public static readonly ResourceKey FactDaySoFarValue = ResourceKey.For("sales.return_flow.no_receipt.fact.day_so_far_value"); // "{0}{1}"
    public static readonly ResourceKey FactDayWithThis = ResourceKey.For("sales.return_flow.no_receipt.fact.day_with_this"); // "With this return today: {0}"
    /// <summary>
    /// {0} is the daily limit, shown alongside FactDaySoFar and FactDayWithThis when the day's
    /// total passes it.
    /// </summary>
    public static readonly ResourceKey FactDayLimit = ResourceKey.For("sales.return_flow.no_receipt.fact.limit_day"); // "That is more than cashiers may return on their own in a day, {0}."
    /// <summary>
    /// {0} is filled with one of the four phrases below, so those phrases are written to read
    /// mid-sentence, starting lowercase.
    /// </summary>
    public static readonly ResourceKey FactRefundGoesTo = ResourceKey.For("sales.return_flow.no_receipt.fact.refund_goes_to"); // "The customer is refunded by {0}"
    /// <summary>
    /// The account and credit variants take the amount in {0}. Cash and exchange take no argument
    /// and are inserted into FactRefundGoesTo as its {0}.
    /// </summary>
    public static readonly ResourceKey FactGoesToAccount = ResourceKey.For("sales.return_flow.no_receipt.fact.goes_to.account"); // "{0} to their account"
    public static readonly ResourceKey FactGoesToCredit = ResourceKey.For("sales.return_flow.no_receipt.fact.goes_to.credit"); // "{0} to their credit"
    public static readonly ResourceKey FactGoesToCash = ResourceKey.For("sales.return_flow.no_receipt.fact.goes_to.cash"); // "cash"
    public static readonly ResourceKey FactGoesToExchange = ResourceKey.For("sales.return_flow.no_receipt.fact.goes_to.exchange"); // "the new items"

    public static readonly ResourceKey ReferenceNoReceipt = ResourceKey.For("sales.return_flow.no_receipt.settle.reference"); // "Return note"
    /// <summary>
    /// Shown on the cash option when the till is offline, instead of hiding the option.
    /// </summary>
    public static readonly ResourceKey CashOff = ResourceKey.For("sales.return_flow.no_receipt.settle.cash_off"); // "Off while offline"

    /// <summary>
    /// A card refund needs a sale to reverse against, so with no receipt this is shown in place of
    /// the card option.
    /// </summary>
    public static readonly ResourceKey CardNeedsSale = ResourceKey.For("sales.return_flow.no_receipt.settle.card_needs_sale"); // "No sale to return against"
    public static readonly ResourceKey CardName = ResourceKey.For("sales.return_flow.no_receipt.settle.card"); // "One on the card"
    public static readonly ResourceKey SettleNoteNoReceipt = ResourceKey.For("sales.return_flow.no_receipt.settle.note"); // "A return normally goes back to the method the sale was paid with. Here that is given back directly, and counted as a refund rather than reversing the sale."

    public static readonly ResourceKey OwesNotice = ResourceKey.For("sales.return_flow.no_receipt.settle.owes_notice"); // "Part of this refund is owed from the shop's own stock, because one of these lines is not going back on the shelf."

    /// <summary>
    /// {0} is the person recorded on the return. The audit line switches to AuditApprover once an
    /// approver is named, and that text takes the approver's name in {0}.
    /// </summary>
    public static readonly ResourceKey AuditNoApprover = ResourceKey.For("sales.return_flow.no_receipt.settle.audit"); // "{0} is recorded on this return, and a named approver is required to complete it."
    public static readonly ResourceKey AuditApprover = ResourceKey.For("sales.return_flow.no_receipt.settle.audit_approved"); // "Approved by {0}, recorded on this return."
    public static readonly ResourceKey ApprovedByLabel = ResourceKey.For("sales.return_flow.no_receipt.settle.approved_by");
    public static readonly ResourceKey ReceiptNone = ResourceKey.For("sales.return_flow.no_receipt.settle.receipt_none");
    public static readonly ResourceKey ConfirmReturn = ResourceKey.For("sales.return_flow.no_receipt.settle.confirm");

    public static readonly ResourceKey CompletionTag = ResourceKey.For("sales.return_flow.no_receipt.completion.tag"); // "Credit note"
    /// <summary>
    /// The muted form is for a completion with no credit note issued, pairing with
    /// ReceiptNotACreditNote on the printout.
    /// </summary>
    public static readonly ResourceKey CreditNoteMuted = ResourceKey.For("sales.return_flow.no_receipt.completion.credit_note_muted"); // "Credit note (not issued)"
    /// <summary>
    /// {0} is the credit note's reference, printed as the document's heading mark.
    /// </summary>
    public static readonly ResourceKey ReceiptMark = ResourceKey.For("sales.return_flow.no_receipt.receipt.mark"); // "Credit note ({0})"
    public static readonly ResourceKey ReceiptCustomer = ResourceKey.For("sales.return_flow.no_receipt.receipt.customer"); // "Issued to {0}. It reduces what the shop owes them, and is kept in the customer's credit-note register."
    public static readonly ResourceKey ReceiptApprovedBy = ResourceKey.For("sales.return_flow.no_receipt.receipt.approved_by"); // "Approved by {0} and recorded on the document."
    /// <summary>
    /// The receipt states outright that no tax reversal is calculated on it, matching
    /// TaxNotReversed on the summary.
    /// </summary>
    public static readonly ResourceKey ReceiptTaxNotReversed = ResourceKey.For("sales.return_flow.no_receipt.receipt.tax_not_reversed"); // "No tax reversal is calculated on this document, and the accounting report is where that reversal is reported."
    public static readonly ResourceKey ReceiptNotACreditNote = ResourceKey.For("sales.return_flow.no_receipt.receipt.not_credit_note"); // "No credit note has been issued. What has been recorded is the return itself, below, and what the customer is owed by the shop until it is settled."
    public static readonly ResourceKey CashName = ResourceKey.For("sales.return_flow.no_receipt.settle.cash"); // "By cash"
    /// <summary>
    /// Shown when the return and the replacement are both present, so the flow sends the cashier to
    /// the exchange path through ContinueExchange.
    /// </summary>
    public static readonly ResourceKey SettleOnlyExchange = ResourceKey.For("sales.return_flow.no_receipt.settle.only_exchange"); // "Both halves of this exchange are on hand together, so nothing to take back has to be sought out first. There is nothing to return here -- take them through as an exchange instead."
    public static readonly ResourceKey ContinueExchange = ResourceKey.For("sales.return_flow.no_receipt.button.continue_exchange"); // "Continue as an exchange"

    public static readonly ResourceKey ButtonLot = ResourceKey.For("sales.return_flow.no_receipt.button.lot"); // "Lot"
    public static readonly ResourceKey LotUse = ResourceKey.For("sales.return_flow.no_receipt.lot.use");             // "Use lot"
}
