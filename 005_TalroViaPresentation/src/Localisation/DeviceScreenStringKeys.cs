using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the mobile-devices desk screens — the stock list (under Products → Stock)
/// and the device card the saleman opens from it — in the shared catalogue, beside the
/// shared keys already there, so a translation turns every language together.
/// </summary>
/// <remarks>
/// The two screens sit under the core catalogue as Products does, so only the
/// stocking-specific names join the shared set; the language modules carry the same
/// names beside the other screens.
/// </remarks>
[EditionFeature(Feature.AdvancedInventory)]
public static class DeviceScreenStringKeys
{
    // ==== The stock list — title, filters, columns, chips ====

    /// <summary> "—" (any) — the shared filter boxes' neutral entry. </summary>
    public static readonly ResourceKey FilterAny = ResourceKey.For("devices.filter.any");

    /// <summary> "Entered by" — the list's fourth column. </summary>
    public static readonly ResourceKey ColumnCreatedBy = ResourceKey.For("devices.column.created_by");

    /// <summary> "select" — the bulk-select column's quiet caption. </summary>
    public static readonly ResourceKey ColumnSelect = ResourceKey.For("devices.column.select");

    /// <summary> "select up to {0}" — one bulk round's cap, as the saleman set it. </summary>
    public static readonly ResourceKey SelectAllCapped = ResourceKey.For("devices.select.capped");

    /// <summary> "Search by IMEI, serial number, MAC address…" — the Card 1 watermark, IMEI-forward since 2e24 (it was "…or sold to"; the sold-to search went with the sole lookup). </summary>
    public static readonly ResourceKey FilterSearch = ResourceKey.For("devices.filter.search");

    /// <summary> "No devices match these filters." — the list's empty state with filters on. </summary>
    public static readonly ResourceKey FilterNoMatches = ResourceKey.For("devices.filter.no_matches");

    /// <summary> "Clear filters" — the filter bar's button. </summary>
    public static readonly ResourceKey FilterClear = ResourceKey.For("devices.filter.clear");

    /// <summary> "Filters" — the button that opens the popover. </summary>
    public static readonly ResourceKey FiltersButton = ResourceKey.For("devices.filters.button");

    /// <summary> "Filters" — the popover's heading, for the same reason as analytics' Products. </summary>
    public static readonly ResourceKey FiltersName = ResourceKey.For("devices.filters.name");

    /// <summary> "updating…" — the chips column's backstop while the verdicts come in. </summary>
    public static readonly ResourceKey Updating = ResourceKey.For("devices.updating");

    /// <summary> "Not priced" — the saleman's amber chip. </summary>
    public static readonly ResourceKey NotPriced = ResourceKey.For("devices.not_priced");

    /// <summary> "cost {0}" — the row's right corner, and the filter's Cost dimension. </summary>
    public static readonly ResourceKey ColumnCost = ResourceKey.For("devices.column.cost");

    /// <summary> "PTA" — the row's right corner and the filter's PTA dimension. </summary>
    public static readonly ResourceKey ColumnPta = ResourceKey.For("devices.column.pta");

    /// <summary> "Condition" — the filter's Condition dimension (the list column is Card 1's, scoped). </summary>
    public static readonly ResourceKey ColumnCondition = ResourceKey.For("devices.column.condition");

    /// <summary> "with {0}" — the read-only supplier chip's name. </summary>
    public static readonly ResourceKey ChipWithSupplier = ResourceKey.For("devices.chip.with_supplier");

    /// <summary> "returned to {0}" — the there-and-back chip's name. </summary>
    public static readonly ResourceKey ChipReturnedToSupplier = ResourceKey.For("devices.chip.returned_to_supplier");

    // ==== The device card — "where to read the identifier" badge codes ====
    //
    // One short code naming the kind of identifier shown — "SERIAL", "IMEI", "MAC", "MORE"
    // — in Card 1's strip and the two-lines list stack. The saleman guides the customer
    // with these ("the IMEI is the one here"); the value under the code is the identifier
    // itself, and its layout teaches the format (groups = IMEI, device-shaped = serial).

    /// <summary> "SERIAL" — the serial-number identifier's code on the badge. </summary>
    public static readonly ResourceKey CodeSerialNumber = ResourceKey.For("devices.code.serial_number");

    /// <summary> "IMEI" — the identifier's code as itself. </summary>
    public static readonly ResourceKey CodeImei = ResourceKey.For("devices.code.imei");

    /// <summary> "MAC" — the laptop's Wi-Fi address code. </summary>
    public static readonly ResourceKey CodeMac = ResourceKey.For("devices.code.mac");

    /// <summary> "MORE" — the badge's code when more than one IMEI is recorded; the strip's tooltip shows them all. </summary>
    public static readonly ResourceKey CodeMoreImeis = ResourceKey.For("devices.code.more_imeis");

    // ==== The device card — the shared fact strip's captions ====

    /// <summary> "where" — the placement gloss's caption. </summary>
    public static readonly ResourceKey StripWhere = ResourceKey.For("devices.strip.where");

    /// <summary> "battery" — the strip's battery caption. </summary>
    public static readonly ResourceKey StripBattery = ResourceKey.For("devices.strip.battery");

    /// <summary> "warranty" — the strip's owed-cover caption. </summary>
    public static readonly ResourceKey StripWarranty = ResourceKey.For("devices.strip.warranty");

    /// <summary> "price" — the strip's asking-price caption. </summary>
    public static readonly ResourceKey StripPrice = ResourceKey.For("devices.strip.price");

    /// <summary> "cost" — the strip's cost caption. </summary>
    public static readonly ResourceKey StripCost = ResourceKey.For("devices.strip.cost");

    /// <summary> "came in" — the strip's stocking caption. </summary>
    public static readonly ResourceKey StripCameIn = ResourceKey.For("devices.strip.came_in");

    /// <summary> "came in" — the caption when the stocking entry has no party to show. </summary>
    public static readonly ResourceKey StripCameInNoParty = ResourceKey.For("devices.strip.came_in_no_party");

    /// <summary> "sold to" — the strip's customer caption. </summary>
    public static readonly ResourceKey StripSoldTo = ResourceKey.For("devices.strip.sold_to");

    /// <summary> "sold" — the strip's sold caption, when the ledger shows no customer. </summary>
    public static readonly ResourceKey StripSold = ResourceKey.For("devices.strip.sold");

    /// <summary> "lowest" — the strip's floor caption (computed today: no stored floor). </summary>
    public static readonly ResourceKey StripLowest = ResourceKey.For("devices.strip.lowest");

    /// <summary> "{0} tag" — a device's own model/license tag on card and row. </summary>
    public static readonly ResourceKey StripCostTag = ResourceKey.For("devices.strip.cost_tag");

    /// <summary> "Moved {0}. The packing carries it." — the warning when cover is owed but the cost was not carried in. </summary>
    public static readonly ResourceKey StripCostCarried = ResourceKey.For("devices.strip.cost_carried");

    /// <summary> "{0} cycles" — the strip's cycle count. </summary>
    public static readonly ResourceKey StripCycles = ResourceKey.For("devices.strip.cycles");

    /// <summary> "not measured" — the strip's unmeasured reading. </summary>
    public static readonly ResourceKey StripNotMeasured = ResourceKey.For("devices.strip.not_measured");

    /// <summary> "{0}. Return in good order." — the remaining-window note before a sale starts it. </summary>
    public static readonly ResourceKey StripUntil = ResourceKey.For("devices.strip.until");

    /// <summary>
    /// "starts when sold" — a tracked cover line whose programme starts at the sale and has no sale yet (the 2g-2 cover widening): the window is only entitlement until then (design decision 147), named in the strip's own warning voice rather than as an end date no sale could meet.
    /// </summary>
    public static readonly ResourceKey StripStartsWhenSold = ResourceKey.For("devices.strip.starts_when_sold");

    /// <summary> "no cover" — the device has no return window at all. </summary>
    public static readonly ResourceKey StripNoCover = ResourceKey.For("devices.strip.no_cover");

    /// <summary> "sold" — the placement gloss for a device on the wrong side of the count (design decision 219). </summary>
    public static readonly ResourceKey WhereSold = ResourceKey.For("devices.where.sold");

    /// <summary> "written off" — the placement gloss for a written-off device. </summary>
    public static readonly ResourceKey WhereWrittenOff = ResourceKey.For("devices.where.written_off");

    /// <summary> "returned to the supplier" — the placement gloss for a sent-back device. </summary>
    public static readonly ResourceKey WhereReturnedToSupplier = ResourceKey.For("devices.where.returned_to_supplier");

    /// <summary> "with {0}" — the placement gloss for a device out with a supplier. </summary>
    public static readonly ResourceKey WhereWithSupplier = ResourceKey.For("devices.where.with_supplier");

    /// <summary> "off the shelf" — the placement gloss when trade-line device columns are all off. </summary>
    public static readonly ResourceKey WhereUnknown = ResourceKey.For("devices.where.unknown");

    // ==== The device card — its panes, rounds and copy actions ====

    /// <summary> "About the device" — the fourth-pane heading. </summary>
    public static readonly ResourceKey CardAbout = ResourceKey.For("devices.card.about");

    /// <summary> "History" — the fifth-pane heading. </summary>
    public static readonly ResourceKey CardHistory = ResourceKey.For("devices.card.history");

    /// <summary> "One handling, then the next." — the history pane's one-line note (1g). </summary>
    public static readonly ResourceKey CardHistoryNote = ResourceKey.For("devices.card.history_note");

    /// <summary> "Variant" — the passport's variant label (2e24). </summary>
    public static readonly ResourceKey PassportVariant = ResourceKey.For("devices.passport.variant");

    /// <summary> "IMEI 1" — the passport's sole identifier row (2e24; the tier names went with the sole lookup). </summary>
    public static readonly ResourceKey PassportImei = ResourceKey.For("devices.passport.imei");

    /// <summary> "Serial number" — the passport's serial-number row label, for a laptop or phone (2e24). </summary>
    public static readonly ResourceKey PassportSerialNumber = ResourceKey.For("devices.passport.serial_number");

    /// <summary> "Wi-Fi address" — the passport's MAC row label, for a laptop (2e24). </summary>
    public static readonly ResourceKey PassportMac = ResourceKey.For("devices.passport.mac");

    /// <summary> "Battery" — the passport's battery-health row label (2e24). </summary>
    public static readonly ResourceKey PassportBattery = ResourceKey.For("devices.passport.battery");

    /// <summary> "IMEI checked" — the passport's fact row label. </summary>
    public static readonly ResourceKey PassportImeiChecked = ResourceKey.For("devices.passport.imei_checked");

    /// <summary> "by {0}" — attribution appended to a recorded passport row. </summary>
    public static readonly ResourceKey PassportImeiCheckedBy = ResourceKey.For("devices.passport.imei_checked_by");

    /// <summary> "not yet" — the unrecorded pass/fail value. </summary>
    public static readonly ResourceKey PassportNotYet = ResourceKey.For("devices.passport.not_yet");

    /// <summary> "none written" — the unrecorded list value. </summary>
    public static readonly ResourceKey PassportNoneWritten = ResourceKey.For("devices.passport.none_written");

    /// <summary> "Warranty" — fallback pass-fact label when reference data is missing. </summary>
    public static readonly ResourceKey PassportWarranty = ResourceKey.For("devices.passport.warranty");

    /// <summary> "legacy cover" — the bare-owed-days reading named beside the number it has. </summary>
    public static readonly ResourceKey CoverLegacyName = ResourceKey.For("devices.cover.legacy_name");

    /// <summary> "{0} days" — the cover pane's savable reading. </summary>
    public static readonly ResourceKey CoverDays = ResourceKey.For("devices.cover.days");

    /// <summary> "{0} months" — the same reading, widened. </summary>
    public static readonly ResourceKey CoverMonths = ResourceKey.For("devices.cover.months");

    /// <summary> "{0} years" — the same reading, widest. </summary>
    public static readonly ResourceKey CoverYears = ResourceKey.For("devices.cover.years");

    /// <summary> "Until {0} — starts when the device is sold" — a sale-started period shown before any sale (keying 1e). </summary>
    public static readonly ResourceKey CoverNotStartedSale = ResourceKey.For("devices.cover.not_started_sale");

    /// <summary> "Until {0} — starts on {1}" — a date-started period shown before its date (keying 1e). </summary>
    public static readonly ResourceKey CoverNotStartedDate = ResourceKey.For("devices.cover.not_started_date");

    /// <summary> "Until {0} — {1} running" — the future reading's remaining days. </summary>
    public static readonly ResourceKey CoverRunning = ResourceKey.For("devices.cover.running");

    /// <summary> "The period is over — no cover if this comes back." — the cover pane's ended reading. </summary>
    public static readonly ResourceKey CoverEnded = ResourceKey.For("devices.cover.ended");

    /// <summary> "This device has no handling yet." — the empty timeline's line. </summary>
    public static readonly ResourceKey TimelineEmpty = ResourceKey.For("devices.timeline.empty");

    /// <summary> "{0} older" — the collapsed timeline's link. </summary>
    public static readonly ResourceKey TimelineOlder = ResourceKey.For("devices.timeline.older");

    /// <summary> "Copy details" — the ⧉ plate's button for phrases and paperwork. </summary>
    public static readonly ResourceKey CopyDetails = ResourceKey.For("devices.copy.details");

    /// <summary> "Copied." — the copy button's settle label. </summary>
    public static readonly ResourceKey CopyDetailsDone = ResourceKey.For("devices.copy.details_done");

    /// <summary> "Copy failed." — when the clipboard is unavailable. </summary>
    public static readonly ResourceKey CopyDetailsFailed = ResourceKey.For("devices.copy.details_failed");

    /// <summary> "First time" — a round's name when its paper shows no return. </summary>
    public static readonly ResourceKey RoundFirst = ResourceKey.For("devices.round.first");

    /// <summary> "Second time" — the next round's name (third a run, design decision 147). </summary>
    public static readonly ResourceKey RoundSecond = ResourceKey.For("devices.round.second");

    /// <summary> "Third time" — the round after second (design decision 147). </summary>
    public static readonly ResourceKey RoundThird = ResourceKey.For("devices.round.third");

    /// <summary> "Time {0}" — a round's name beyond third. </summary>
    public static readonly ResourceKey RoundOther = ResourceKey.For("devices.round.other");

    /// <summary> "Bought" — a round stage with the buying receipt's date. </summary>
    public static readonly ResourceKey RoundBought = ResourceKey.For("devices.round.bought");

    /// <summary> "Bought back" — a round's stage when it is a repeat buy (design decision 147). </summary>
    public static readonly ResourceKey RoundBoughtBack = ResourceKey.For("devices.round.bought_back");

    /// <summary> "Sold" — a round stage with the selling receipt's date. </summary>
    public static readonly ResourceKey RoundSold = ResourceKey.For("devices.round.sold");

    /// <summary> "Sold and came back" — the cycle's note once the device has come back. </summary>
    public static readonly ResourceKey RoundSoldCameBack = ResourceKey.For("devices.round.sold_came_back");

    /// <summary> "{0} made". — the open-cycle profit note. </summary>
    public static readonly ResourceKey RoundProfit = ResourceKey.For("devices.round.profit");

    /// <summary> "{0} lost". — the open-cycle loss note. </summary>
    public static readonly ResourceKey RoundLoss = ResourceKey.For("devices.round.loss");

    // ==== The device card — entry voices (the method-3 party verbs) ====

    /// <summary> "Bought from" — company or business-to-business customer. </summary>
    public static readonly ResourceKey EntryBoughtFrom = ResourceKey.For("devices.entry.bought_from");

    /// <summary> "Bought back from" — a previously sold device bought back. </summary>
    public static readonly ResourceKey EntryBoughtBackFrom = ResourceKey.For("devices.entry.bought_back_from");

    /// <summary> "Came in" — entry without party evidence (edge). </summary>
    public static readonly ResourceKey EntryCameIn = ResourceKey.For("devices.entry.came_in");

    /// <summary> "Sold to" — sale receipt customer display. </summary>
    public static readonly ResourceKey EntrySoldTo = ResourceKey.For("devices.entry.sold_to");

    /// <summary> "Sold" — fallback when history has no named customer. </summary>
    public static readonly ResourceKey EntrySold = ResourceKey.For("devices.entry.sold");

    /// <summary> "Came back from" — named call customer of finished sale. </summary>
    public static readonly ResourceKey EntryCameBackFrom = ResourceKey.For("devices.entry.came_back_from");

    /// <summary> "Came back" — return with no customer evidence. </summary>
    public static readonly ResourceKey EntryCameBack = ResourceKey.For("devices.entry.came_back");

    /// <summary> "The sale was voided." — finished void notice. </summary>
    public static readonly ResourceKey EntrySaleVoided = ResourceKey.For("devices.entry.sale_voided");

    /// <summary> "The return was voided." — finished return-void notice. </summary>
    public static readonly ResourceKey EntryReturnVoided = ResourceKey.For("devices.entry.return_voided");

    /// <summary> "Returned to the supplier to" — named supplier when known. </summary>
    public static readonly ResourceKey EntryReturnedToSupplierTo = ResourceKey.For("devices.entry.returned_to_supplier_to");

    /// <summary> "Returned to the supplier" — named supplier from history. </summary>
    public static readonly ResourceKey EntryReturnedToSupplier = ResourceKey.For("devices.entry.returned_to_supplier");

    /// <summary> "Written off" — write-off title. </summary>
    public static readonly ResourceKey EntryWrittenOff = ResourceKey.For("devices.entry.written_off");

    /// <summary> "Transferred out" — a finished transfer leaving a shop. </summary>
    public static readonly ResourceKey EntryTransferOut = ResourceKey.For("devices.entry.transfer_out");

    /// <summary> "Transferred in" — a finished transfer arriving at a shop. </summary>
    public static readonly ResourceKey EntryTransferIn = ResourceKey.For("devices.entry.transfer_in");

    /// <summary> "Restored" — un-write-off return. </summary>
    public static readonly ResourceKey EntryRestored = ResourceKey.For("devices.entry.restored");

    /// <summary> "Removed" — adjustment, issue, or count loss. </summary>
    public static readonly ResourceKey EntryRemoved = ResourceKey.For("devices.entry.removed");

    /// <summary> "Added in an adjustment" — stock adjustment in. </summary>
    public static readonly ResourceKey EntryAdjustedIn = ResourceKey.For("devices.entry.adjusted_in");

    /// <summary> "Taken out in an adjustment" — stock adjustment out. </summary>
    public static readonly ResourceKey EntryAdjustedOut = ResourceKey.For("devices.entry.adjusted_out");

    /// <summary> "Checked with {a}, {b} and {c}" — passport fact record. </summary>
    public static readonly ResourceKey EntryChecked = ResourceKey.For("devices.entry.checked");

    /// <summary> "Passport updated." — fact record with no column captioned. </summary>
    public static readonly ResourceKey EntryCheckedPlain = ResourceKey.For("devices.entry.checked_plain");

    /// <summary> "Price set to {0}." — history visibility of price_changed. </summary>
    public static readonly ResourceKey EntryPriceSet = ResourceKey.For("devices.entry.price_set");

    /// <summary> "Device details changed." — history visibility of device_details_changed. </summary>
    public static readonly ResourceKey EntryFactsChanged = ResourceKey.For("devices.entry.facts_changed");

    /// <summary> "Variant changed." — history visibility of variant_changed. </summary>
    public static readonly ResourceKey EntryVariantChanged = ResourceKey.For("devices.entry.variant_changed");

    /// <summary> "Cost corrected." — history visibility of cost_corrected. </summary>
    public static readonly ResourceKey EntryCostCorrected = ResourceKey.For("devices.entry.cost_corrected");

    /// <summary> "Sent to {0}" — supplier return in flight voice. </summary>
    public static readonly ResourceKey EntrySentToSupplier = ResourceKey.For("devices.entry.sent_to_supplier");

    /// <summary> "Sent to the supplier" — return in flight without party. </summary>
    public static readonly ResourceKey EntrySentToSupplierPlain = ResourceKey.For("devices.entry.sent_to_supplier_plain");

    /// <summary> "Back from {0}" — supplier return finished voice. </summary>
    public static readonly ResourceKey EntryBackFromSupplier = ResourceKey.For("devices.entry.back_from_supplier");

    /// <summary> "Back from the supplier" — return finished without party. </summary>
    public static readonly ResourceKey EntryBackFromSupplierPlain = ResourceKey.For("devices.entry.back_from_supplier_plain");

    // ==== The device card — in-line document tags for the timeline rows ====

    /// <summary> "Sale" — tag for a POS sale receipt (Received → One button). </summary>
    public static readonly ResourceKey DocSale = ResourceKey.For("devices.doc.sale");

    /// <summary> "Return" — tag for a POS return. </summary>
    public static readonly ResourceKey DocReturn = ResourceKey.For("devices.doc.return");

    /// <summary> "Goods receipt" — tag for a stock receipt. </summary>
    public static readonly ResourceKey DocGoodsReceipt = ResourceKey.For("devices.doc.goods_receipt");

    /// <summary> "Purchase bill" — tag for a supplier bill. </summary>
    public static readonly ResourceKey DocPurchaseBill = ResourceKey.For("devices.doc.purchase_bill");

    /// <summary> "Purchase return" — tag for a supplier return note. </summary>
    public static readonly ResourceKey DocPurchaseReturn = ResourceKey.For("devices.doc.purchase_return");

    /// <summary> "Adjustment" — tag for a stock adjustment. </summary>
    public static readonly ResourceKey DocAdjustment = ResourceKey.For("devices.doc.adjustment");

    /// <summary> "Transfer" — tag for a finished stock transfer. </summary>
    public static readonly ResourceKey DocTransfer = ResourceKey.For("devices.doc.transfer");

    /// <summary> "Issue" — the stock count-list's document-kind label, for an issue-bound count. </summary>
    public static readonly ResourceKey DocCount = ResourceKey.For("devices.doc.count");

    /// <summary> "Given back" — count loss with a return customer. </summary>
    public static readonly ResourceKey EntryGivenBack = ResourceKey.For("devices.entry.given_back");

    /// <summary> "Lowest {0}" — restore entry with captured floor. </summary>
    public static readonly ResourceKey EntryLowest = ResourceKey.For("devices.entry.lowest");

    /// <summary> "from {0}" — record line from another shop. </summary>
    public static readonly ResourceKey EntryFrom = ResourceKey.For("devices.entry.from");

    /// <summary> "by {0}" — attribution appended to a recorded timeline row. </summary>
    public static readonly ResourceKey EntryBy = ResourceKey.For("devices.entry.by");

    /// <summary> "Phone number: {0}" — customer detail line (document receipt hover). </summary>
    public static readonly ResourceKey ContactPhone = ResourceKey.For("devices.entry.contact_phone");

    /// <summary> "CNIC: {0}" — customer detail line. </summary>
    public static readonly ResourceKey ContactCnic = ResourceKey.For("devices.entry.contact_cnic");

    /// <summary> "Address: {0}" — customer detail line. </summary>
    public static readonly ResourceKey ContactAddress = ResourceKey.For("devices.entry.contact_address");

    // ==== Row management chips and composer ====

    /// <summary> "battery {0}%" — the row's compact battery chip (manage-24 D7). </summary>
    public static readonly ResourceKey ShortBattery = ResourceKey.For("devices.short.battery");

    /// <summary> "{0} cycles" — the row's compact cycle chip (manage-24 D7). </summary>
    public static readonly ResourceKey ShortCycles = ResourceKey.For("devices.short.cycles");

    /// <summary> "PTA approved" — the row's PTA glance (manage-24). </summary>
    public static readonly ResourceKey ShortPtaApproved = ResourceKey.For("devices.short.pta_approved");

    /// <summary> "PTA not approved" — the row's PTA-not glance (manage-24). </summary>
    public static readonly ResourceKey ShortPtaNot = ResourceKey.For("devices.short.pta_not_approved");

    /// <summary> "for {0}" — the row's compact carrier chip (manage-24 D7). </summary>
    public static readonly ResourceKey ShortCarrierLocked = ResourceKey.For("devices.short.carrier_locked");

    /// <summary> "Print a label" — the popover action (manage-24). </summary>
    public static readonly ResourceKey ActionPrintLabel = ResourceKey.For("devices.action.print_label");

    /// <summary> "Write off for 75% back" — the popover's write-off action (manage-24). </summary>
    public static readonly ResourceKey ActionWriteOff = ResourceKey.For("devices.action.write_off");

    /// <summary> "Check" — the popover tile that opens the in-row composer (manage-24). </summary>
    public static readonly ResourceKey ActionCheck = ResourceKey.For("devices.action.check");

    /// <summary> "Variant" — the card's variant box. </summary>
    public static readonly ResourceKey EditorVariant = ResourceKey.For("devices.editor.variant");

    /// <summary> "Color, size, memory, storage — whatever the shop sorts by." — the variant box's watermark as the shop speaks it. </summary>
    public static readonly ResourceKey EditorVariantHint = ResourceKey.For("devices.editor.variant_hint");

    /// <summary> "Lowest price" — the advanced-stocking minimum sale price box. </summary>
    public static readonly ResourceKey EditorMinPrice = ResourceKey.For("devices.editor.min_price");

    /// <summary> "You pay for it" — the editor's cost box label. </summary>
    public static readonly ResourceKey EditorCostHint = ResourceKey.For("devices.editor.cost_hint");

    /// <summary> "What your books say you gave for it" — the cost watermark on a trade-in. </summary>
    public static readonly ResourceKey EditorCostTradeInHint = ResourceKey.For("devices.editor.cost_trade_in_hint");

    /// <summary> "What it cost you" — the cost watermark on a by-hand device. </summary>
    public static readonly ResourceKey EditorCostCorrectHint = ResourceKey.For("devices.editor.cost_correct_hint");

    /// <summary> "Why" — the in-row cost correction's reason caption. </summary>
    public static readonly ResourceKey EditorCostReason = ResourceKey.For("devices.editor.cost_reason");

    /// <summary> The correction reason's watermark, 2f13's naming example. </summary>
    public static readonly ResourceKey EditorCostReasonPlaceholder = ResourceKey.For("devices.editor.cost_reason_placeholder");

    /// <summary> "Why the cost is corrected — at lest five characters." — the reason box's tooltip (2f13 B). </summary>
    public static readonly ResourceKey EditorCostReasonHint = ResourceKey.For("devices.editor.cost_reason_hint");

    /// <summary> "A reason is required when the cost changes." — the in-row correction's refusal. </summary>
    public static readonly ResourceKey EditorCostReasonRequired = ResourceKey.For("devices.editor.cost_reason_required");

    /// <summary> "Price can wait" — the editor's deferred-price tickbox. </summary>
    public static readonly ResourceKey EditorPriceCanWait = ResourceKey.For("devices.editor.price_can_wait");

    /// <summary> "Battery worn out or original?" — the card's battery dial watermark. </summary>
    public static readonly ResourceKey EditorBatteryHint = ResourceKey.For("devices.editor.battery_hint");

    /// <summary> "PTA approved?" — the card's dial watermark. </summary>
    public static readonly ResourceKey EditorPtaHint = ResourceKey.For("devices.editor.pta_hint");

    /// <summary> "Locked?" — the card's dial watermark, network-aware. </summary>
    public static readonly ResourceKey EditorCarrierHint = ResourceKey.For("devices.editor.carrier_hint");

    /// <summary> "Unlocked?" — a laptop's card watermark. </summary>
    public static readonly ResourceKey EditorLocksHint = ResourceKey.For("devices.editor.locks_hint");

    /// <summary> "Locked, unlocked?" — a laptop's dial watermark, two locks. </summary>
    public static readonly ResourceKey EditorLocksLaptopHint = ResourceKey.For("devices.editor.locks_laptop_hint");

    /// <summary> "Scratches, cracks, battery?" — the card's other faults watermark. </summary>
    public static readonly ResourceKey EditorFaultsPlaceholder = ResourceKey.For("devices.editor.faults_placeholder");

    /// <summary> "Yes" — the save confirmation's device was checked. </summary>
    public static readonly ResourceKey EditorLastYes = ResourceKey.For("devices.editor.last_yes");

    /// <summary> "No" — the save confirmation's device was not checked. </summary>
    public static readonly ResourceKey EditorLastNo = ResourceKey.For("devices.editor.last_no");

    /// <summary> "Last check: {0} ({1}) — {2}" — the editor's one-line testing note. </summary>
    public static readonly ResourceKey EditorLastTime = ResourceKey.For("devices.editor.last_time");

    /// <summary> "This device has no condition." — the editor's refusal when the single-unit write reports the condition required — the in-row editor has no condition control. </summary>
    public static readonly ResourceKey EditorConditionRequired = ResourceKey.For("devices.editor.condition_required");

    /// <summary> "Price is required." — the editor's refusal on a blank min field and checking on. </summary>
    public static readonly ResourceKey EditorPriceRequired = ResourceKey.For("devices.editor.price_required");

    /// <summary> "Close" — the card editor's button. </summary>
    public static readonly ResourceKey EditorClose = ResourceKey.For("devices.editor.close");

    // ==== The check prompt ====

    /// <summary> "Put this device on the shelf?" — the prompt's lead and main action. </summary>
    public static readonly ResourceKey CheckTitle = ResourceKey.For("devices.check.title");

    /// <summary> "Put in stock" — the prompt's main action, which never rewrites history. </summary>
    public static readonly ResourceKey CheckPutInStock = ResourceKey.For("devices.check.put_in_stock");

    /// <summary> "Keep for me" — the prompt's do-nothing action. </summary>
    public static readonly ResourceKey CheckKeep = ResourceKey.For("devices.check.keep");

    /// <summary> "checking what came back" — the notice for a return. </summary>
    public static readonly ResourceKey CheckNoticeCameBack = ResourceKey.For("devices.check.notice_came_back");

    /// <summary> "checking what was bought back" — the notice for a purchase return (mark 13 two). </summary>
    public static readonly ResourceKey CheckNoticeBoughtBack = ResourceKey.For("devices.check.notice_bought_back");

    /// <summary> "checking a sold device" — the notice for a device staying sold (mark 13 two). </summary>
    public static readonly ResourceKey CheckNoticeSold = ResourceKey.For("devices.check.notice_sold");

    /// <summary> "checking a sold device — a walk-in sale" — when the sale taking over has no customer (mark 13 two). </summary>
    public static readonly ResourceKey CheckNoticeSoldWalkIn = ResourceKey.For("devices.check.notice_sold_walk_in");

    /// <summary> "checking {0}" — the notice for a record sale (mark 13 two). </summary>
    public static readonly ResourceKey CheckNoticeRecord = ResourceKey.For("devices.check.notice_record");

    /// <summary> "The device has been checked." — the view's confirmation loaf. </summary>
    public static readonly ResourceKey CheckSaved = ResourceKey.For("devices.check.saved");

    // ==== The edit's refusals (named devices, named staff) ====

    /// <summary> "The lowest price cannot be negative." — the minimum price editor refusal (design decision 225). </summary>
    public static readonly ResourceKey RefusedMinPriceNegative = ResourceKey.For("devices.refused.min_price_negative");

    /// <summary> "A {0} does not have {1}." — a device column not on that device's type. </summary>
    public static readonly ResourceKey RefusedFactNotForType = ResourceKey.For("devices.refused.fact_not_for_type");

    /// <summary> "{0} is not held in {1}." — the unit is not in stock here. </summary>
    public static readonly ResourceKey RefusedNotHeld = ResourceKey.For("devices.refused.not_held");

    /// <summary> "{0} cost is not held in {1}." — a cost correction for a device that already left. </summary>
    public static readonly ResourceKey RefusedCostNotHeld = ResourceKey.For("devices.refused.cost_not_held");

    /// <summary> "A trade-in's cost is fixed at the moment it came in." — the cost correction's refusal on a trade-in. </summary>
    public static readonly ResourceKey RefusedCostTradeIn = ResourceKey.For("devices.refused.cost_trade_in");

    /// <summary> "{0} was entered from a count with no cost; it cannot be corrected from here." — the refusal when a count-entered device has no placed lot to rewrite in place (2f13 D). </summary>
    public static readonly ResourceKey RefusedCostUnknown = ResourceKey.For("devices.refused.cost_unknown");

    /// <summary> "Choose where {0} is being placed." — no location. </summary>
    public static readonly ResourceKey RefusedCostNoLocation = ResourceKey.For("devices.refused.cost_no_location");

    /// <summary> "{0} already costs that; nothing to correct." — the value did not change. </summary>
    public static readonly ResourceKey RefusedCostNoChange = ResourceKey.For("devices.refused.cost_no_change");

    /// <summary> "The cost of a device is never negative." — the cost correction's refusal. </summary>
    public static readonly ResourceKey RefusedCostNegative = ResourceKey.For("devices.refused.cost_negative");

    /// <summary> "{0} costs {1}; the blank cost box means zero and would change it. Write 0 to record that it was free. (Nothing was changed.)" — 2f13/2f14's lost-currency refusal, naming the kept value. </summary>
    public static readonly ResourceKey RefusedCostCurrency = ResourceKey.For("devices.refused.cost_currency");

    /// <summary> "The reason about {0} is longer than {1} characters." — the reason's cap. </summary>
    public static readonly ResourceKey RefusedCostReasonLong = ResourceKey.For("devices.refused.cost_reason_long");

    /// <summary> "Only the head shop gives out document cost corrections ({0})." — the occasion guard. </summary>
    public static readonly ResourceKey RefusedCostNumbering = ResourceKey.For("devices.refused.cost_numbering");

    /// <summary> "{0} was already corrected; look it up by the reference it was given." — the occasion is taken. </summary>
    public static readonly ResourceKey RefusedCostChanged = ResourceKey.For("devices.refused.cost_changed");

    /// <summary> "The condition is not one the business has.{0}" — a stale filter choice on refusal. </summary>
    public static readonly ResourceKey RefusedConditionInvalid = ResourceKey.For("devices.refused.condition_invalid");

    /// <summary> "{0} was not received to be checked (it is sold)." — the prompt met a device that receipt named a passport on the desk while a later sale had taken the unit. </summary>
    public static readonly ResourceKey RefusedNotToCheck = ResourceKey.For("devices.refused.not_to_check");

    /// <summary> "{0} is not held in {1}." — a variant's single unit is no longer in stock here. </summary>
    public static readonly ResourceKey RefusedVariantUnitNotHeld = ResourceKey.For("devices.refused.variant_not_held");

    /// <summary> "{0} made no stop here; it has no location to move it from." — a variant's unit entered from a count or a floor acceptance.</summary>
    public static readonly ResourceKey RefusedVariantNoLocation = ResourceKey.For("devices.refused.variant_no_location");

    /// <summary> "{0} has no cost on record; a corrected variant's cost is entered with \"What it cost you\" on its card." — the move carries a cost, a variant does not invent one. </summary>
    public static readonly ResourceKey RefusedVariantNoCost = ResourceKey.For("devices.refused.variant_no_cost");

    /// <summary> "A different product cannot be taken in because its variant was chosen with {0}." — the card is another product than the shop offers with that unit. </summary>
    public static readonly ResourceKey RefusedVariantNotSibling = ResourceKey.For("devices.refused.variant_not_sibling");

    /// <summary> "{0} gave its serial number for this unit instead." — the variant column is on a device. </summary>
    public static readonly ResourceKey RefusedVariantNotDevice = ResourceKey.For("devices.refused.variant_not_device");

    /// <summary> "That product is archived; choose an active product." — the chosen product was archived between list and write. </summary>
    public static readonly ResourceKey RefusedVariantArchived = ResourceKey.For("devices.refused.variant_archived");

    /// <summary> "Only the head shop gives out document numbers ({0})." — the occasion guard on the variant write. </summary>
    public static readonly ResourceKey RefusedVariantNumbering = ResourceKey.For("devices.refused.variant_numbering");

    /// <summary> "{0} — variant corrected." — the per-line note a batch variant write reports when some lines had nothing to change. </summary>
    public static readonly ResourceKey RefusedVariantNote = ResourceKey.For("devices.refused.variant_note");

    /// <summary> "{0} becomes the selected {1} card." — the move completed after selection. </summary>
    public static readonly ResourceKey VariantMoved = ResourceKey.For("devices.variant.moved");

    /// <summary> "{0} correction, {1} — cost corrected." — the outcome line for one device, doc then reference. </summary>
    public static readonly ResourceKey CostCorrected = ResourceKey.For("devices.cost.corrected");

    /// <summary> "Devices" — the shell's left-rail entry, as Products names the catalogue's. </summary>
    public static readonly ResourceKey DrawerName = ResourceKey.For("devices.drawer.name");

    /// <summary> "%" — the sub-line's kept-share suffix for list percent (2f-8). </summary>
    public static readonly ResourceKey PercentMark = ResourceKey.For("devices.editor.percent_mark");
}
