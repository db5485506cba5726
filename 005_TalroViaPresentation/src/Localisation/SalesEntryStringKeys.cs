namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Keys for the sale entry panel and the prompts it opens while a sale is
/// being built: search results, price and quantity capture, packs, discounts,
/// the cash drawer, held sales, batches and expiry, variants, counter
/// products, serial numbers and price caps.
/// </summary>
public static class SalesEntryStringKeys
{
    // ------------------------------------------------------------------
    // The unresolved-barcode guard.
    //
    // When the search box holds something that looks like a barcode and the
    // add found no match, the screen names what it saw and offers the
    // actions that apply: search for it, create a product tied to it, attach
    // it to an existing product, or treat it as an internal code.
    // ------------------------------------------------------------------
    public static readonly ResourceKey UnresolvedSearch =
        ResourceKey.For("sales.entry.unresolved.search");
    public static readonly ResourceKey UnresolvedCreate =
        ResourceKey.For("sales.entry.unresolved.create");
    public static readonly ResourceKey UnresolvedAttach =
        ResourceKey.For("sales.entry.unresolved.attach");
    /// <summary>
    /// This key is the fourth action the unresolved-barcode guard can offer. Every action has its
    /// own key.
    /// </summary>
    public static readonly ResourceKey UnresolvedInternal =
        ResourceKey.For("sales.entry.unresolved.internal");

    // ------------------------------------------------------------------
    // The results list: its heading and hint, and what a row says about
    // the product it shows (selected, no price, stock count, loose, out of
    // stock, low stock, blocked).
    // ------------------------------------------------------------------
    public static readonly ResourceKey ResultsHeading =
        ResourceKey.For("sales.entry.results.heading");
    public static readonly ResourceKey ResultsHint =
        ResourceKey.For("sales.entry.results.hint");
    public static readonly ResourceKey ResultSelected =
        ResourceKey.For("sales.entry.results.selected");
    public static readonly ResourceKey ResultNoPrice =
        ResourceKey.For("sales.entry.results.no_price");
    public static readonly ResourceKey ResultStockCount =
        ResourceKey.For("sales.entry.results.stock_count");
    public static readonly ResourceKey ResultLoose =
        ResourceKey.For("sales.entry.results.loose");
    public static readonly ResourceKey ResultOutOfStock =
        ResourceKey.For("sales.entry.results.out_of_stock");
    public static readonly ResourceKey ResultLowStock =
        ResourceKey.For("sales.entry.results.low_stock");
    public static readonly ResourceKey ResultBlocked =
        ResourceKey.For("sales.entry.results.blocked");

    // ------------------------------------------------------------------
    // Why an add was refused for stock: none left, not enough left, or the
    // stock level is unknown.
    // ------------------------------------------------------------------
    public static readonly ResourceKey StockRefusedOut =
        ResourceKey.For("sales.stock_refused.out");
    /// <summary>
    /// These keys sit under "sales.stock_refused", outside the "sales.entry" prefix the results
    /// rows use. A search of the resource files for "sales.entry" will not find them.
    /// </summary>
    public static readonly ResourceKey StockRefusedShort =
        ResourceKey.For("sales.stock_refused.short");
    public static readonly ResourceKey StockRefusedUnknown =
        ResourceKey.For("sales.stock_refused.unknown");
    public static readonly ResourceKey StockRefusedBatch =
        ResourceKey.For("sales.stock_refused.batch");
    public static readonly ResourceKey StockRefusedLot =
        ResourceKey.For("sales.stock_refused.lot");

    // -------------------------------------------------------------------------
    // The price capture: the price of a product set by the cashier as it is
    // added, either per unit or as a line total.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey PriceTitle =
        ResourceKey.For("sales.price.title");
    public static readonly ResourceKey PriceLabel =
        ResourceKey.For("sales.price.label");
    public static readonly ResourceKey PriceCurrent =
        ResourceKey.For("sales.price.current");
    public static readonly ResourceKey PriceUnreadable =
        ResourceKey.For("sales.price.unreadable");
    /// <summary>
    /// The separators in these strings vary: some keys use hyphens ("set-unit") and others
    /// underscores ("no_price"). Each string must match its resource entry character for character,
    /// so making them uniform would break every lookup that changed.
    /// </summary>
    public static readonly ResourceKey PriceSetUnit =
        ResourceKey.For("sales.price.set-unit");
    public static readonly ResourceKey PriceSetTotal =
        ResourceKey.For("sales.price.set-total");
    public static readonly ResourceKey PriceCancel =
        ResourceKey.For("sales.price.cancel");

    // -------------------------------------------------------------------------
    // The line-quantity override: a new count for a line already in the
    // cart.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey LineQuantityTitle =
        ResourceKey.For("sales.line_quantity.title");
    public static readonly ResourceKey LineQuantityLabel =
        ResourceKey.For("sales.line_quantity.label");
    public static readonly ResourceKey LineQuantityCurrent =
        ResourceKey.For("sales.line_quantity.current");
    /// <summary>
    /// Each capture prompt has its own unreadable key (price, line quantity, discount,
    /// counter-product price), so the wording can differ per prompt.
    /// </summary>
    public static readonly ResourceKey LineQuantityUnreadable =
        ResourceKey.For("sales.line_quantity.unreadable");
    public static readonly ResourceKey LineQuantitySet =
        ResourceKey.For("sales.line_quantity.set");
    public static readonly ResourceKey LineQuantityCancel =
        ResourceKey.For("sales.line_quantity.cancel");

    // -------------------------------------------------------------------------
    // The add-count prompt: the product, a count the cashier fills in, what
    // was scanned, and the refusal when the count is too large.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey AddCountTitle =
        ResourceKey.For("sales.add_count.title");
    public static readonly ResourceKey AddCountProduct =
        ResourceKey.For("sales.add_count.product");
    public static readonly ResourceKey AddCountLabel =
        ResourceKey.For("sales.add_count.label");
    public static readonly ResourceKey AddCountScanned =
        ResourceKey.For("sales.add_count.scanned");
    /// <summary>
    /// The too-many refusal sits under "sales.add_count", apart from the stock refusals under
    /// "sales.stock_refused".
    /// </summary>
    public static readonly ResourceKey AddCountTooMany =
        ResourceKey.For("sales.add_count.too_many");

    // -------------------------------------------------------------------------
    // The packaging prompt: pack sizes, notes on stock, what a short stock
    // needs, refusals and approvals.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey PacksSubline =
        ResourceKey.For("sales.packs.subline");
    public static readonly ResourceKey PacksNote =
        ResourceKey.For("sales.packs.note");
    public static readonly ResourceKey PacksNoteInStock =
        ResourceKey.For("sales.packs.note_in_stock");
    public static readonly ResourceKey PacksShortNeed =
        ResourceKey.For("sales.packs.short.need");
    public static readonly ResourceKey PacksShortStock =
        ResourceKey.For("sales.packs.short.stock");
    public static readonly ResourceKey PacksShortStockLevels =
        ResourceKey.For("sales.packs.short.stock_levels");
    public static readonly ResourceKey PacksShortClause =
        ResourceKey.For("sales.packs.short.clause");
    /// <summary>
    /// The packaging prompt's stock refusal is its own key and does not reuse the
    /// "sales.stock_refused" wordings.
    /// </summary>
    public static readonly ResourceKey PacksRefusedStock =
        ResourceKey.For("sales.packs.refused.stock");
    public static readonly ResourceKey PacksApprovalQuantity =
        ResourceKey.For("sales.packs.approval.quantity");
    public static readonly ResourceKey PacksApprovalAvailable =
        ResourceKey.For("sales.packs.approval.available");

    // The count box's label on the packaging prompt.
    public static readonly ResourceKey PacksQuantityLabel =
        ResourceKey.For("sales.packs.quantity_label");

    // A barcode the packaging prompt refused to add, and why.
    public static readonly ResourceKey PacksBarcodeArchived =
        ResourceKey.For("sales.packs.barcode.archived");
    public static readonly ResourceKey PacksBarcodeNotSold =
        ResourceKey.For("sales.packs.barcode.not_sold");
    public static readonly ResourceKey PacksBarcodeNoPrice =
        ResourceKey.For("sales.packs.barcode.no_price");
    /// <summary>
    /// The four barcode refusals each name a different reason. Adding a reason means adding a key
    /// and its translations.
    /// </summary>
    public static readonly ResourceKey PacksBarcodeUnsellable =
        ResourceKey.For("sales.packs.barcode.unsellable");

    // -------------------------------------------------------------------------
    // The discount prompt. Two modes - an amount off and a percentage - with
    // one mode offered at a time.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey DiscountTitle =
        ResourceKey.For("sales.discount.title");
    public static readonly ResourceKey DiscountLabel =
        ResourceKey.For("sales.discount.label");
    public static readonly ResourceKey DiscountModeAmount =
        ResourceKey.For("sales.discount.mode.amount");
    public static readonly ResourceKey DiscountModePercentage =
        ResourceKey.For("sales.discount.mode.percentage");

    // The entry field's own caption, which changes with the offered mode.
    public static readonly ResourceKey DiscountFieldLabelAmount =
        ResourceKey.For("sales.discount.field-label.amount");
    /// <summary>
    /// The amount and percentage captions are separate keys because only one mode is offered at a
    /// time and the caption swaps with it. Both need a translation.
    /// </summary>
    public static readonly ResourceKey DiscountFieldLabelPercentage =
        ResourceKey.For("sales.discount.field-label.percentage");

    // The current figure the discount comes off, an unreadable entry, and
    // the room left above the line's minimum.
    public static readonly ResourceKey DiscountCurrent =
        ResourceKey.For("sales.discount.current");
    public static readonly ResourceKey DiscountUnreadable =
        ResourceKey.For("sales.discount.unreadable");
    /// <summary>
    /// This key sits under the discount prefix and names room above the line's minimum. It ties to
    /// the minimum-price keys further down only by meaning, not by prefix.
    /// </summary>
    public static readonly ResourceKey DiscountFloorHeadroom =
        ResourceKey.For("sales.discount.floor-headroom");

    // A discount that would take the line below its minimum.
    public static readonly ResourceKey DiscountTooLarge =
        ResourceKey.For("sales.discount.too_large");
    /// <summary>
    /// The prohibited and approval keys follow the too-large key under the "sales.discount" prefix.
    /// </summary>
    public static readonly ResourceKey DiscountProhibited =
        ResourceKey.For("sales.discount.prohibited");
    public static readonly ResourceKey DiscountApprovalNotApplied =
        ResourceKey.For("sales.discount.approval_not_applied");

    // -------------------------------------------------------------------------
    // The price-change prompt: an override of a line's sale price.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey PriceChangeNotAllowed =
        ResourceKey.For("sales.price.change_not_allowed");

    // -------------------------------------------------------------------------
    // The invoice discount prompt: one amount off the whole sale.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey InvoiceDiscountTitle =
        ResourceKey.For("sales.invoice_discount.title");
    public static readonly ResourceKey InvoiceDiscountCurrent =
        ResourceKey.For("sales.invoice_discount.current");
    /// <summary>
    /// The too-large wording here is separate from DiscountTooLarge, which has its own key under
    /// "sales.discount".
    /// </summary>
    public static readonly ResourceKey InvoiceDiscountTooLarge =
        ResourceKey.For("sales.invoice_discount.too_large");
    public static readonly ResourceKey InvoiceDiscountNothingToDiscount =
        ResourceKey.For("sales.invoice_discount.nothing_to_discount");
    // Bill discount feedback: a change it blocks, and its removal when the
    // last line goes.
    public static readonly ResourceKey BillDiscountBlocksChange =
        ResourceKey.For("sales.invoice_discount.blocks_change");
    /// <summary>
    /// These two fields are named for the bill discount but use the invoice_discount prefix, so
    /// their wording sits beside the invoice discount prompt's keys in the resource files.
    /// </summary>
    public static readonly ResourceKey BillDiscountDroppedWithLastLine =
        ResourceKey.For("sales.invoice_discount.dropped_with_last_line");

    // -------------------------------------------------------------------------
    // The manual drawer-open dialog: an optional reason, confirm and cancel,
    // the outcome, and a till with no drawer.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey DrawerTitle =
        ResourceKey.For("sales.drawer.title");
    public static readonly ResourceKey DrawerReasonLabel =
        ResourceKey.For("sales.drawer.reason_label");
    public static readonly ResourceKey DrawerConfirm =
        ResourceKey.For("sales.drawer.confirm");
    public static readonly ResourceKey DrawerCancel =
        ResourceKey.For("sales.drawer.cancel");
    public static readonly ResourceKey DrawerOpened =
        ResourceKey.For("sales.drawer.opened");
    /// <summary>
    /// The no-drawer wording shares the "sales.drawer" prefix with the dialog's own keys.
    /// </summary>
    public static readonly ResourceKey DrawerNoDrawer =
        ResourceKey.For("sales.drawer.no_drawer");

    // -------------------------------------------------------------------------
    // The expiry reason strip's label and hint: the cashier names why an
    // item past its date is sold.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey ExpiryReasonLabel =
        ResourceKey.For("sales.entry.expiry-reason.label");
    /// <summary>
    /// The expiry reason strip lives under "sales.entry.expiry-reason", while the expiry warning's
    /// own field label uses "sales.expiry.reason-field". They are two distinct keys, so editing one
    /// translation leaves the other unchanged.
    /// </summary>
    public static readonly ResourceKey ExpiryReasonHint =
        ResourceKey.For("sales.entry.expiry-reason.hint");

    // -------------------------------------------------------------------------
    // Holding, firing and resuming a sale.
    // -------------------------------------------------------------------------
    public static readonly ResourceKey HeldSaved =
        ResourceKey.For("sales.held.saved");
    /// <summary>
    /// The key string ends in "nothing" while the field is named HeldNothingToHold. Lookups follow
    /// the string.
    /// </summary>
    public static readonly ResourceKey HeldNothingToHold =
        ResourceKey.For("sales.held.nothing");
    public static readonly ResourceKey HeldNameRequired =
        ResourceKey.For("sales.held.name-required");
    public static readonly ResourceKey HeldNotPermitted =
        ResourceKey.For("sales.held.not-permitted");
    public static readonly ResourceKey KeyNotPermitted =
        ResourceKey.For("sales.key.not-permitted");
    public static readonly ResourceKey HeldResumed =
        ResourceKey.For("sales.held.resumed");
    public static readonly ResourceKey HeldCartNotEmpty =
        ResourceKey.For("sales.held.cart-not-empty");
    /// <summary>
    /// The key string ends in "claimed" rather than "already-claimed". Lookups follow the string,
    /// not the field name.
    /// </summary>
    public static readonly ResourceKey HeldAlreadyClaimed =
        ResourceKey.For("sales.held.claimed");
    public static readonly ResourceKey HeldNotFound =
        ResourceKey.For("sales.held.not-found");
    public static readonly ResourceKey HeldRestoreFailed =
        ResourceKey.For("sales.held.restore-failed");

    // A held sale reference that was not granted or has run out.
    public static readonly ResourceKey HeldReferenceNotGranted =
        ResourceKey.For("sales.held.reference-not-granted");
    /// <summary>
    /// The reference keys share the "sales.held" prefix with the other held-sale outcomes.
    /// </summary>
    public static readonly ResourceKey HeldReferenceExhausted =
        ResourceKey.For("sales.held.reference-exhausted");

    // A held sale owned by another till, or a coordinator that cannot be
    // reached.
    public static readonly ResourceKey HeldOwnedByAnotherTill =
        ResourceKey.For("sales.held.owned-by-another-till");
    public static readonly ResourceKey HeldCoordinatorUnreachable =
        ResourceKey.For("sales.held.coordinator-unreachable");

    // Discarding a held sale on purpose, and firing a sale.
    public static readonly ResourceKey HeldDiscarded =
        ResourceKey.For("sales.held.discarded");
    public static readonly ResourceKey FireSent =
        ResourceKey.For("sales.fire.sent");
    /// <summary>
    /// The key string ends in "nothing" while the field is named FireNothingToSend, so this string
    /// and HeldNothingToHold's differ only in their prefix.
    /// </summary>
    public static readonly ResourceKey FireNothingToSend =
        ResourceKey.For("sales.fire.nothing");
    public static readonly ResourceKey FireNotPermitted =
        ResourceKey.For("sales.fire.not-permitted");

    // The recall prompt's own wording: the till's held sales, searchable,
    // one row chosen to resume.
    public static readonly ResourceKey RecallTitle =
        ResourceKey.For("sales.recall.title");
    public static readonly ResourceKey RecallSearchLabel =
        ResourceKey.For("sales.recall.search-label");
    /// <summary>
    /// The count and items keys are separate: one counts the held sales, the other counts what a
    /// single held row holds.
    /// </summary>
    public static readonly ResourceKey RecallCount =
        ResourceKey.For("sales.recall.count");
    public static readonly ResourceKey RecallSelectHint =
        ResourceKey.For("sales.recall.select-hint");

    // A held row says what it holds as a count. The empty prompt and
    // Clear all come with it.
    public static readonly ResourceKey RecallItems =
        ResourceKey.For("sales.recall.items");
    /// <summary>
    /// The empty prompt is a key of its own, so an empty recall list has wording apart from the
    /// count line.
    /// </summary>
    public static readonly ResourceKey RecallEmpty =
        ResourceKey.For("sales.recall.empty");
    public static readonly ResourceKey RecallClearAll =
        ResourceKey.For("sales.recall.clear-all");

    // The recall prompt's own button words: cancel, confirm, and discarding
    // one row.
    public static readonly ResourceKey RecallCancel =
        ResourceKey.For("sales.recall.cancel");
    public static readonly ResourceKey RecallConfirm =
        ResourceKey.For("sales.recall.confirm");
    public static readonly ResourceKey RecallDiscardOne =
        ResourceKey.For("sales.recall.discard-one");

    // The held name bar's own words: the fallback for a blank name and the
    // field's caption.
    public static readonly ResourceKey HeldFallbackName =
        ResourceKey.For("sales.held.fallback-name");
    public static readonly ResourceKey HeldNameFieldLabel =
        ResourceKey.For("sales.held.name-field-label");

    // The auto-lock one-shot warning.
    public static readonly ResourceKey AutoLockWarning =
        ResourceKey.For("security.auto-lock.warning");

    // ------------------------------------------------------------------
    // A sale that landed on stock near its expiry.
    // ------------------------------------------------------------------
    public static readonly ResourceKey AddedNearExpiry =
        ResourceKey.For("sales.entry.added-near-expiry");

    // ------------------------------------------------------------------
    // The batch sheet.
    // ------------------------------------------------------------------
    public static readonly ResourceKey BatchTitle =
        ResourceKey.For("sales.batch.title");

    // A batch's expiry date, or none.
    public static readonly ResourceKey BatchExpires =
        ResourceKey.For("sales.batch.expires");
    public static readonly ResourceKey BatchNoExpiry =
        ResourceKey.For("sales.batch.no-expiry");

    // The sheet's cancel: neither sells nor changes the line.
    public static readonly ResourceKey BatchCancel =
        ResourceKey.For("sales.batch.cancel");

    // The restored-lot stories: resuming a held sale re-chooses a lot and
    // says so per line.
    public static readonly ResourceKey RestoredLotReplacedExpired =
        ResourceKey.For("sales.batch.restored.replaced-expired");
    public static readonly ResourceKey RestoredLotReplacedUnavailable =
        ResourceKey.For("sales.batch.restored.replaced-unavailable");
    /// <summary>
    /// Each replaced key has a matching choose key for the same cause (expired, unavailable, no
    /// lot). Adding a cause means adding both.
    /// </summary>
    public static readonly ResourceKey RestoredLotReplacedNoLot =
        ResourceKey.For("sales.batch.restored.replaced-no-lot");
    public static readonly ResourceKey RestoredLotChooseExpired =
        ResourceKey.For("sales.batch.restored.choose-expired");
    public static readonly ResourceKey RestoredLotChooseUnavailable =
        ResourceKey.For("sales.batch.restored.choose-unavailable");
    public static readonly ResourceKey RestoredLotChooseNoLot =
        ResourceKey.For("sales.batch.restored.choose-no-lot");
    public static readonly ResourceKey RestoredLotTakenOut =
        ResourceKey.For("sales.batch.restored.taken-out");
    /// <summary>
    /// This key sits under "sales.batch.restored" with the other restored-lot outcomes, though it
    /// concerns a discount.
    /// </summary>
    public static readonly ResourceKey RestoredLotDiscountDropped =
        ResourceKey.For("sales.batch.restored.discount-dropped");

    // ------------------------------------------------------------------
    // The quantity sheet.
    // ------------------------------------------------------------------
    public static readonly ResourceKey QuantityTitle =
        ResourceKey.For("sales.quantity.title");
    public static readonly ResourceKey QuantityAdd =
        ResourceKey.For("sales.quantity.add");
    public static readonly ResourceKey QuantityAmount =
        ResourceKey.For("sales.quantity.amount");
    public static readonly ResourceKey QuantityZero =
        ResourceKey.For("sales.quantity.zero");
    public static readonly ResourceKey QuantityField =
        ResourceKey.For("sales.quantity.field");

    // The line's own figure beside the count.
    public static readonly ResourceKey QuantityLineAmount =
        ResourceKey.For("sales.quantity.line-amount");

    // The quantity and discount sheets' cancel words, each by its own name.
    public static readonly ResourceKey QuantityCancelButton =
        ResourceKey.For("sales.quantity.cancel-button");
    /// <summary>
    /// This key is declared among the quantity sheet's keys but uses the "sales.discount" prefix,
    /// so its wording is stored with the discount prompt's entries.
    /// </summary>
    public static readonly ResourceKey DiscountCancelButton =
        ResourceKey.For("sales.discount.cancel-button");

    // ------------------------------------------------------------------
    // The expiry warning: the date a line expired on, the reason field,
    // selling anyway, removing the line, and the warning glyph.
    // ------------------------------------------------------------------
    public static readonly ResourceKey ExpiredOn =
        ResourceKey.For("sales.expiry.expired-on");
    /// <summary>
    /// This key is distinct from ExpiryReasonLabel above, which lives under "sales.entry". The two
    /// can carry different wording.
    /// </summary>
    public static readonly ResourceKey ExpiryReasonFieldLabel =
        ResourceKey.For("sales.expiry.reason-field");
    public static readonly ResourceKey ExpirySellAnyway =
        ResourceKey.For("sales.expiry.sell-anyway");
    public static readonly ResourceKey ExpiryRemoveButton =
        ResourceKey.For("sales.expiry.remove-button");
    public static readonly ResourceKey ExpiryWarningGlyph =
        ResourceKey.For("sales.expiry.warning-glyph");

    // The price per unit of a weighed line.
    public static readonly ResourceKey QuantityPerUnit =
        ResourceKey.For("sales.quantity.per-unit");

    // The sheet's screen-reader region name.
    public static readonly ResourceKey QuantityCaptureRegion =
        ResourceKey.For("sales.quantity.region");

    // ------------------------------------------------------------------
    // The variant choice sheet, and the search rows that lead to it.
    // ------------------------------------------------------------------
    public static readonly ResourceKey VariantSeparator =
        ResourceKey.For("sales.variant-choice.separator");
    /// <summary>
    /// The field is named VariantTitle but its key ends in "heading". Translation files match the
    /// key text, not the field name, so a rename of the field is harmless while a change to the
    /// string would leave the sheet without its wording.
    /// </summary>
    public static readonly ResourceKey VariantTitle =
        ResourceKey.For("sales.variant-choice.heading");
    public static readonly ResourceKey VariantHint =
        ResourceKey.For("sales.variant-choice.hint");
    public static readonly ResourceKey VariantOutOfStock =
        ResourceKey.For("sales.variant-choice.out-of-stock");
    public static readonly ResourceKey VariantLowStock =
        ResourceKey.For("sales.variant-choice.low-stock");
    public static readonly ResourceKey VariantCancel =
        ResourceKey.For("sales.variant-choice.cancel");
    public static readonly ResourceKey VariantHintMany =
        ResourceKey.For("sales.variant-choice.hint-many");
    public static readonly ResourceKey VariantFilter =
        ResourceKey.For("sales.variant-choice.filter");
    public static readonly ResourceKey VariantNoMatch =
        ResourceKey.For("sales.variant-choice.no-match");
    public static readonly ResourceKey VariantAdd =
        ResourceKey.For("sales.variant-choice.add");
    public static readonly ResourceKey SearchHasOptions =
        ResourceKey.For("sales.search.has-options");
    /// <summary>
    /// These two search-row keys use "sales.search" rather than the "sales.variant-choice" prefix
    /// of the sheet they lead to.
    /// </summary>
    public static readonly ResourceKey SearchVariantRow =
        ResourceKey.For("sales.search.variant-row");

    // The rows of the packaging prompt: unit, contents, name and hint.
    public static readonly ResourceKey PacksRowUnit =
        ResourceKey.For("sales.packs.row.unit");
    /// <summary>
    /// The packaging rows share the "sales.packs" prefix with the prompt's keys declared earlier in
    /// this class. They are kept apart in the file but not in the resource files.
    /// </summary>
    public static readonly ResourceKey PacksRowContents =
        ResourceKey.For("sales.packs.row.contents");
    public static readonly ResourceKey PacksRowName =
        ResourceKey.For("sales.packs.row.name");
    public static readonly ResourceKey PacksRowHint =
        ResourceKey.For("sales.packs.row.hint");

    // ------------------------------------------------------------------
    // The counter-product prompt: creating a product for an unknown code,
    // or attaching the code to an existing product, and its failures.
    // ------------------------------------------------------------------
    public static readonly ResourceKey CounterProductCreateTitle =
        ResourceKey.For("sales.counter-product.create.title");
    public static readonly ResourceKey CounterProductAttachTitle =
        ResourceKey.For("sales.counter-product.attach.title");
    public static readonly ResourceKey CounterProductCode =
        ResourceKey.For("sales.counter-product.code");
    public static readonly ResourceKey CounterProductName =
        ResourceKey.For("sales.counter-product.name");
    public static readonly ResourceKey CounterProductPrice =
        ResourceKey.For("sales.counter-product.price");
    public static readonly ResourceKey CounterProductUnit =
        ResourceKey.For("sales.counter-product.unit");
    public static readonly ResourceKey CounterProductCreateConfirm =
        ResourceKey.For("sales.counter-product.create.confirm");
    public static readonly ResourceKey CounterProductAttachConfirm =
        ResourceKey.For("sales.counter-product.attach.confirm");
    public static readonly ResourceKey CounterProductCancel =
        ResourceKey.For("sales.counter-product.cancel");
    public static readonly ResourceKey CounterProductFind =
        ResourceKey.For("sales.counter-product.find");
    public static readonly ResourceKey CounterProductNoMatches =
        ResourceKey.For("sales.counter-product.no-matches");
    public static readonly ResourceKey CounterProductPriceUnreadable =
        ResourceKey.For("sales.counter-product.price-unreadable");
    /// <summary>
    /// The incomplete, code-taken, refused, failed and not-added keys are distinct outcomes, each
    /// with its own wording.
    /// </summary>
    public static readonly ResourceKey CounterProductIncomplete =
        ResourceKey.For("sales.counter-product.incomplete");
    public static readonly ResourceKey CounterProductCodeTaken =
        ResourceKey.For("sales.counter-product.code-taken");
    public static readonly ResourceKey CounterProductRefused =
        ResourceKey.For("sales.counter-product.refused");
    public static readonly ResourceKey CounterProductFailed =
        ResourceKey.For("sales.counter-product.failed");
    public static readonly ResourceKey CounterProductNotAdded =
        ResourceKey.For("sales.counter-product.not-added");

    // ------------------------------------------------------------------
    // The serial picker's own words.
    // ------------------------------------------------------------------
    public static readonly ResourceKey SerialTitle =
        ResourceKey.For("sales.serial.title");
    public static readonly ResourceKey SerialLabel =
        ResourceKey.For("sales.serial.label");
    public static readonly ResourceKey SerialSecondImeiLabel =
        ResourceKey.For("sales.serial.second-imei-label");
    /// <summary>
    /// The marker is a translatable key of its own, apart from the label it sits beside.
    /// </summary>
    public static readonly ResourceKey SerialSecondImeiRequiredMarker =
        ResourceKey.For("sales.serial.second-imei-required-marker");
    public static readonly ResourceKey SerialAdd =
        ResourceKey.For("sales.serial.add");
    public static readonly ResourceKey SerialCancel =
        ResourceKey.For("sales.serial.cancel");
    public static readonly ResourceKey SerialNotRegistered =
        ResourceKey.For("sales.serial.not-registered");
    public static readonly ResourceKey SerialNotInStockHere =
        ResourceKey.For("sales.serial.not-in-stock-here");
    /// <summary>
    /// This key is separate from the second IMEI label and marker above.
    /// </summary>
    public static readonly ResourceKey SerialSecondImeiNeeded =
        ResourceKey.For("sales.serial.second-imei-needed");
    public static readonly ResourceKey SerialListHeading =
        ResourceKey.For("sales.serial.list-heading");
    public static readonly ResourceKey SerialListEmpty =
        ResourceKey.For("sales.serial.list-empty");
    public static readonly ResourceKey SerialHint =
        ResourceKey.For("sales.serial.hint");

    // What a serial row says beside each detail, how a row is chosen, the
    // box's placeholder, and the states a unit can be in.
    public static readonly ResourceKey SerialCameIn =
        ResourceKey.For("sales.serial.came-in");
    /// <summary>
    /// The separator is a key rather than a fixed character, so each translation can choose its own
    /// punctuation between a serial row's details.
    /// </summary>
    public static readonly ResourceKey SerialDetailSeparator =
        ResourceKey.For("sales.serial.detail-separator");
    public static readonly ResourceKey SerialChooseHint =
        ResourceKey.For("sales.serial.choose-hint");
    public static readonly ResourceKey SerialPlaceholder =
        ResourceKey.For("sales.serial.placeholder");
    /// <summary>
    /// The three sold wordings cover how much is known about a sale: date and buyer, date only, or
    /// neither.
    /// </summary>
    public static readonly ResourceKey SerialSoldOnTo =
        ResourceKey.For("sales.serial.sold-on-to");
    public static readonly ResourceKey SerialSoldOn =
        ResourceKey.For("sales.serial.sold-on");
    public static readonly ResourceKey SerialSold =
        ResourceKey.For("sales.serial.sold");
    /// <summary>
    /// The "-body" keys pair with the state keys just above them, which gives each unit state a
    /// headline and a longer text.
    /// </summary>
    public static readonly ResourceKey SerialSoldBody =
        ResourceKey.For("sales.serial.sold-body");
    public static readonly ResourceKey SerialIsFirstImei =
        ResourceKey.For("sales.serial.is-first-imei");
    public static readonly ResourceKey SerialIsSecondImei =
        ResourceKey.For("sales.serial.is-second-imei");
    public static readonly ResourceKey SerialToCheck =
        ResourceKey.For("sales.serial.to-check");
    public static readonly ResourceKey SerialToCheckBody =
        ResourceKey.For("sales.serial.to-check-body");
    public static readonly ResourceKey SerialWithSupplier =
        ResourceKey.For("sales.serial.with-supplier");
    public static readonly ResourceKey SerialWithSupplierBody =
        ResourceKey.For("sales.serial.with-supplier-body");
    public static readonly ResourceKey SerialLeft =
        ResourceKey.For("sales.serial.left");
    public static readonly ResourceKey SerialLeftBody =
        ResourceKey.For("sales.serial.left-body");
    public static readonly ResourceKey SerialInCart =
        ResourceKey.For("sales.serial.in-cart");
    /// <summary>
    /// This is the last key in the serial picker's block.
    /// </summary>
    public static readonly ResourceKey SerialOnePiece =
        ResourceKey.For("sales.serial.one-piece");

    // ------------------------------------------------------------------
    // The MRP cap and the minimum price: a capped or refused price, and
    // what the minimum did to a line.
    // ------------------------------------------------------------------
    public static readonly ResourceKey MrpCapped =
        ResourceKey.For("sales.mrp.capped");
    /// <summary>
    /// The MRP keys use "sales.mrp", apart from the "sales.minimum" keys that follow. The cap and
    /// the minimum are worded independently.
    /// </summary>
    public static readonly ResourceKey MrpPriceRefused =
        ResourceKey.For("sales.mrp.price-refused");
    public static readonly ResourceKey MinimumSoldAt =
        ResourceKey.For("sales.minimum.sold-at");
    /// <summary>
    /// This key shares the "sales.minimum" prefix with the other outcomes of the minimum price.
    /// </summary>
    public static readonly ResourceKey MinimumHeldDiscountOne =
        ResourceKey.For("sales.minimum.held-discount-one");
    /// <summary>
    /// The One and Many keys are a pair so the count can pick the wording. Each needs its own
    /// translation rather than one text with a number swapped in.
    /// </summary>
    public static readonly ResourceKey MinimumHeldDiscountMany =
        ResourceKey.For("sales.minimum.held-discount-many");
    public static readonly ResourceKey MinimumPriceLifted =
        ResourceKey.For("sales.minimum.price-lifted");
    public static readonly ResourceKey MinimumRefused =
        ResourceKey.For("sales.minimum.refused");

    // A serial unit without a price, and setting its price.
    public static readonly ResourceKey SerialNotPriced =
        ResourceKey.For("sales.serial.not-priced");
    public static readonly ResourceKey SerialSetPrice =
        ResourceKey.For("sales.serial.set-price");

    // ------------------------------------------------------------------
    // Counter-sale inventory wordings: a related product holds the stock
    // instead, the price is zero, or the product is not available.
    // ------------------------------------------------------------------
    public static readonly ResourceKey FamilyHoldsStock =
        ResourceKey.For("sales.entry.family-holds-stock");
    /// <summary>
    /// These counter-sale wordings sit under "sales.entry", the same prefix as the results rows,
    /// not under "sales.counter-product".
    /// </summary>
    public static readonly ResourceKey PriceIsZero =
        ResourceKey.For("sales.entry.price-is-zero");
    public static readonly ResourceKey ProductNotAvailable =
        ResourceKey.For("sales.entry.product-not-available");

    // The action label that jumps to the related product holding the stock.
    public static readonly ResourceKey FamilyHoldsStockAction =
        ResourceKey.For("sales.entry.family-holds-stock-action");

    // Row-level status chips rendered inside the results grid so the cashier
    // sees why a product is blocked.
    public static readonly ResourceKey ResultFamilyHoldsStock =
        ResourceKey.For("sales.entry.results.family_holds_stock");
    /// <summary>
    /// These chips use the same "sales.entry.results" prefix as the results rows near the top. The
    /// "_reason" keys are separate from the chip keys, so a chip and its explanation can be worded
    /// differently.
    /// </summary>
    public static readonly ResourceKey ResultBlockedReason =
        ResourceKey.For("sales.entry.results.blocked_reason");
    public static readonly ResourceKey ResultFamilyHoldsStockReason =
        ResourceKey.For("sales.entry.results.family_holds_stock_reason");
}
