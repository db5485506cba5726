/*
 * Declares the resource keys for the purchases.receipts text group as static readonly fields, each
 * built once by ResourceKey.For from its dotted string. A read-only Labels table maps short name
 * strings to a subset of those keys plus one key owned by PurchaseDeviceStringKeys. Code that
 * holds a field uses it directly, and code that has only a short name such as "save" or
 * "head_cost" resolves it through Labels. C# runs static initialisers in textual order, so every
 * field is already set when Labels copies their values. The System.Collections.Generic import is
 * for the Labels dictionary types.
 */
using System.Collections.Generic;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Holds no instance state. The fields are readonly and Labels has no setter, and the runtime
/// completes static initialisation before any member is read, so every reader gets the same keys.
/// </summary>
public static class GoodsReceivedStringKeys
{
    /// <summary>
    /// In Labels, each name equals the key string with the purchases.receipts. prefix removed, for
    /// example find_placeholder for purchases.receipts.find_placeholder. That holds for every entry
    /// except scan_mode_label and summary_devices.
    /// </summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("purchases.receipts.find_placeholder");
    public static readonly ResourceKey FindName = ResourceKey.For("purchases.receipts.find_name");
    public static readonly ResourceKey FindClear = ResourceKey.For("purchases.receipts.find_clear");
    /// <summary>
    /// Filters, FiltersClear, Receive and FromOrder are all in Labels under their suffix names.
    /// </summary>
    public static readonly ResourceKey Filters = ResourceKey.For("purchases.receipts.filters");
    public static readonly ResourceKey FiltersClear = ResourceKey.For("purchases.receipts.filters_clear");
    public static readonly ResourceKey Receive = ResourceKey.For("purchases.receipts.receive");
    public static readonly ResourceKey FromOrder = ResourceKey.For("purchases.receipts.from_order");
    /// <summary>
    /// KeyEscape and KeyEnter are both in Labels, as key_escape and key_enter.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("purchases.receipts.key_escape");
    public static readonly ResourceKey KeyEnter = ResourceKey.For("purchases.receipts.key_enter");
    /// <summary>
    /// The tile keys come in threes: a base key and two variants, such as tile_waiting,
    /// tile_waiting_worth and tile_waiting_none. None of the nine is in Labels, so code can reach
    /// them only through these fields.
    /// </summary>
    public static readonly ResourceKey TileMonth = ResourceKey.For("purchases.receipts.tile_month");
    public static readonly ResourceKey TileMonthWorth = ResourceKey.For("purchases.receipts.tile_month_worth");
    public static readonly ResourceKey TileMonthSince = ResourceKey.For("purchases.receipts.tile_month_since");
    public static readonly ResourceKey TileWaiting = ResourceKey.For("purchases.receipts.tile_waiting");
    public static readonly ResourceKey TileWaitingWorth = ResourceKey.For("purchases.receipts.tile_waiting_worth");
    public static readonly ResourceKey TileWaitingNone = ResourceKey.For("purchases.receipts.tile_waiting_none");
    public static readonly ResourceKey TileOrders = ResourceKey.For("purchases.receipts.tile_orders");
    public static readonly ResourceKey TileOrdersLate = ResourceKey.For("purchases.receipts.tile_orders_late");
    public static readonly ResourceKey TileOrdersNoneLate = ResourceKey.For("purchases.receipts.tile_orders_none_late");
    /// <summary>
    /// ChipAll and ChipWaiting are not in Labels. ChipsName is, under chips_name.
    /// </summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("purchases.receipts.chip_all");
    public static readonly ResourceKey ChipWaiting = ResourceKey.For("purchases.receipts.chip_waiting");
    public static readonly ResourceKey ChipsName = ResourceKey.For("purchases.receipts.chips_name");
    /// <summary>
    /// All five column heading keys are in Labels under their col_ names.
    /// </summary>
    public static readonly ResourceKey ColDelivery = ResourceKey.For("purchases.receipts.col_delivery");
    public static readonly ResourceKey ColSupplier = ResourceKey.For("purchases.receipts.col_supplier");
    public static readonly ResourceKey ColWhat = ResourceKey.For("purchases.receipts.col_what");
    public static readonly ResourceKey ColWorth = ResourceKey.For("purchases.receipts.col_worth");
    public static readonly ResourceKey ColBill = ResourceKey.For("purchases.receipts.col_bill");
    /// <summary>
    /// The row, bill and status keys (RowNoOrder through StatusDraft) are absent from Labels and
    /// reachable only through the fields.
    /// </summary>
    public static readonly ResourceKey RowNoOrder = ResourceKey.For("purchases.receipts.row_no_order");
    public static readonly ResourceKey RowFromOrder = ResourceKey.For("purchases.receipts.row_from_order");
    public static readonly ResourceKey RowMore = ResourceKey.For("purchases.receipts.row_more");
    public static readonly ResourceKey RowLines = ResourceKey.For("purchases.receipts.row_lines");
    public static readonly ResourceKey BillWaiting = ResourceKey.For("purchases.receipts.bill_waiting");
    public static readonly ResourceKey BillNotExpected = ResourceKey.For("purchases.receipts.bill_not_expected");
    public static readonly ResourceKey StatusVoided = ResourceKey.For("purchases.receipts.status_voided");
    public static readonly ResourceKey StatusPosted = ResourceKey.For("purchases.receipts.status_posted");
    public static readonly ResourceKey StatusDraft = ResourceKey.For("purchases.receipts.status_draft");
    /// <summary>
    /// TableName, FilteredEmpty, EmptyHeading, EmptyText and EmptyTextReadonly are in Labels.
    /// ListDenied is not.
    /// </summary>
    public static readonly ResourceKey TableName = ResourceKey.For("purchases.receipts.table_name");
    public static readonly ResourceKey FilteredEmpty = ResourceKey.For("purchases.receipts.filtered_empty");
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("purchases.receipts.empty_heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("purchases.receipts.empty_text");
    /// <summary>
    /// This key is separate from EmptyText, and both are in Labels. Nothing here chooses between
    /// them, so a caller looking up by name must pick empty_text or empty_text_readonly itself.
    /// </summary>
    public static readonly ResourceKey EmptyTextReadonly = ResourceKey.For("purchases.receipts.empty_text_readonly");
    public static readonly ResourceKey ListDenied = ResourceKey.For("purchases.receipts.list_denied");
    /// <summary>
    /// FilterSupplier, FilterDate, FilterPlace and CalendarLabel are in Labels. FilterAllSuppliers
    /// and FilterAllPlaces are not.
    /// </summary>
    public static readonly ResourceKey FilterSupplier = ResourceKey.For("purchases.receipts.filter_supplier");
    public static readonly ResourceKey FilterAllSuppliers = ResourceKey.For("purchases.receipts.filter_all_suppliers");
    public static readonly ResourceKey FilterDate = ResourceKey.For("purchases.receipts.filter_date");
    public static readonly ResourceKey FilterPlace = ResourceKey.For("purchases.receipts.filter_place");
    public static readonly ResourceKey FilterAllPlaces = ResourceKey.For("purchases.receipts.filter_all_places");
    public static readonly ResourceKey CalendarLabel = ResourceKey.For("purchases.receipts.calendar_label");
    /// <summary>
    /// This field shares its name with FundsGuidanceStringKeys.Back, but its string is
    /// purchases.receipts.back, so the two are distinct keys. Qualify by class when both are in
    /// scope. It is in Labels as back.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("purchases.receipts.back");
    /// <summary>
    /// EditorTitle is in Labels as editor_title.
    /// </summary>
    public static readonly ResourceKey EditorTitle = ResourceKey.For("purchases.receipts.editor_title");
    /// <summary>
    /// AsideAgainst and AsideWithout, like AsidePosted further down, are not in Labels.
    /// </summary>
    public static readonly ResourceKey AsideAgainst = ResourceKey.For("purchases.receipts.aside_against");
    public static readonly ResourceKey AsideWithout = ResourceKey.For("purchases.receipts.aside_without");
    /// <summary>
    /// CardWhat and CardExpiryNote are in Labels, and so is CardDelivery further down.
    /// </summary>
    public static readonly ResourceKey CardWhat = ResourceKey.For("purchases.receipts.card_what");
    public static readonly ResourceKey CardExpiryNote = ResourceKey.For("purchases.receipts.card_expiry_note");
    /// <summary>
    /// ScanPlaceholder, ScanName and ScanClear are in Labels under their scan_ names.
    /// </summary>
    public static readonly ResourceKey ScanPlaceholder = ResourceKey.For("purchases.receipts.scan_placeholder");
    public static readonly ResourceKey ScanName = ResourceKey.For("purchases.receipts.scan_name");
    public static readonly ResourceKey ScanClear = ResourceKey.For("purchases.receipts.scan_clear");
    /// <summary>
    /// FillOrder and GridEmpty are both in Labels.
    /// </summary>
    public static readonly ResourceKey FillOrder = ResourceKey.For("purchases.receipts.fill_order");
    public static readonly ResourceKey GridEmpty = ResourceKey.For("purchases.receipts.grid_empty");
    /// <summary>
    /// All six head_ keys are in Labels. HeadCame and HeadCamePosted are separate resources, and a
    /// caller using names picks between head_came and head_came_posted.
    /// </summary>
    public static readonly ResourceKey HeadProduct = ResourceKey.For("purchases.receipts.head_product");
    public static readonly ResourceKey HeadCame = ResourceKey.For("purchases.receipts.head_came");
    public static readonly ResourceKey HeadCamePosted = ResourceKey.For("purchases.receipts.head_came_posted");
    public static readonly ResourceKey HeadCost = ResourceKey.For("purchases.receipts.head_cost");
    public static readonly ResourceKey HeadExpires = ResourceKey.For("purchases.receipts.head_expires");
    public static readonly ResourceKey HeadWorth = ResourceKey.For("purchases.receipts.head_worth");
    /// <summary>
    /// Remove is in Labels as remove. QuantityName, CostName, RemoveName, ExpiryName and LotLabel
    /// are not.
    /// </summary>
    public static readonly ResourceKey Remove = ResourceKey.For("purchases.receipts.remove");
    public static readonly ResourceKey QuantityName = ResourceKey.For("purchases.receipts.quantity_name");
    public static readonly ResourceKey CostName = ResourceKey.For("purchases.receipts.cost_name");
    public static readonly ResourceKey RemoveName = ResourceKey.For("purchases.receipts.remove_name");
    public static readonly ResourceKey ExpiryName = ResourceKey.For("purchases.receipts.expiry_name");
    public static readonly ResourceKey LotLabel = ResourceKey.For("purchases.receipts.lot_label");
    /// <summary>
    /// CardDelivery, FieldFrom, FieldFromName, SupplierPlaceholder, SupplierNoResults, PickerClear
    /// and FieldOrder are in Labels.
    /// </summary>
    public static readonly ResourceKey CardDelivery = ResourceKey.For("purchases.receipts.card_delivery");
    public static readonly ResourceKey FieldFrom = ResourceKey.For("purchases.receipts.field_from");
    public static readonly ResourceKey FieldFromName = ResourceKey.For("purchases.receipts.field_from_name");
    public static readonly ResourceKey SupplierPlaceholder = ResourceKey.For("purchases.receipts.supplier_placeholder");
    public static readonly ResourceKey SupplierNoResults = ResourceKey.For("purchases.receipts.supplier_no_results");
    public static readonly ResourceKey PickerClear = ResourceKey.For("purchases.receipts.picker_clear");
    public static readonly ResourceKey FieldOrder = ResourceKey.For("purchases.receipts.field_order");
    /// <summary>
    /// OrderNone, OrderChoice and OrderChoicePlain are not in Labels.
    /// </summary>
    public static readonly ResourceKey OrderNone = ResourceKey.For("purchases.receipts.order_none");
    public static readonly ResourceKey OrderChoice = ResourceKey.For("purchases.receipts.order_choice");
    public static readonly ResourceKey OrderChoicePlain = ResourceKey.For("purchases.receipts.order_choice_plain");
    /// <summary>
    /// FieldPlace, FieldNote and FieldWorth are in Labels as field_place, field_note and
    /// field_worth.
    /// </summary>
    public static readonly ResourceKey FieldPlace = ResourceKey.For("purchases.receipts.field_place");
    public static readonly ResourceKey FieldNote = ResourceKey.For("purchases.receipts.field_note");
    public static readonly ResourceKey FieldWorth = ResourceKey.For("purchases.receipts.field_worth");
    /// <summary>
    /// SentenceBills, SentenceNoBills, AddsProducts, SupplierFallback, StaysOne and StaysMany are
    /// not in Labels.
    /// </summary>
    public static readonly ResourceKey SentenceBills = ResourceKey.For("purchases.receipts.sentence_bills");
    public static readonly ResourceKey SentenceNoBills = ResourceKey.For("purchases.receipts.sentence_no_bills");
    public static readonly ResourceKey AddsProducts = ResourceKey.For("purchases.receipts.adds_products");
    public static readonly ResourceKey SupplierFallback = ResourceKey.For("purchases.receipts.supplier_fallback");
    /// <summary>
    /// StaysOne and StaysMany are two separate keys. Nothing here selects between them by count.
    /// </summary>
    public static readonly ResourceKey StaysOne = ResourceKey.For("purchases.receipts.stays_one");
    public static readonly ResourceKey StaysMany = ResourceKey.For("purchases.receipts.stays_many");
    /// <summary>
    /// All three summary keys are in Labels. In the table, a fourth name, summary_devices, sits
    /// between summary_pieces and summary_worth, and its value comes from
    /// PurchaseDeviceStringKeys.TileDevices rather than from this class.
    /// </summary>
    public static readonly ResourceKey SummaryLines = ResourceKey.For("purchases.receipts.summary_lines");
    public static readonly ResourceKey SummaryPieces = ResourceKey.For("purchases.receipts.summary_pieces");
    public static readonly ResourceKey SummaryWorth = ResourceKey.For("purchases.receipts.summary_worth");
    /// <summary>
    /// Save, SaveBill and Cancel are in Labels.
    /// </summary>
    public static readonly ResourceKey Save = ResourceKey.For("purchases.receipts.save");
    public static readonly ResourceKey SaveBill = ResourceKey.For("purchases.receipts.save_bill");
    public static readonly ResourceKey Cancel = ResourceKey.For("purchases.receipts.cancel");
    /// <summary>
    /// Of the line keys from LineOrdered through LineSerialLink, only LineSerialLink is in Labels.
    /// </summary>
    public static readonly ResourceKey LineOrdered = ResourceKey.For("purchases.receipts.line_ordered");
    public static readonly ResourceKey LineOrderedIn = ResourceKey.For("purchases.receipts.line_ordered_in");
    public static readonly ResourceKey LineAllIn = ResourceKey.For("purchases.receipts.line_all_in");
    public static readonly ResourceKey LineFewer = ResourceKey.For("purchases.receipts.line_fewer");
    public static readonly ResourceKey LineMore = ResourceKey.For("purchases.receipts.line_more");
    public static readonly ResourceKey LineBeyond = ResourceKey.For("purchases.receipts.line_beyond");
    /// <summary>
    /// CostMore and CostLess form one pair and BasisOrder and BasisLast another. Each is a separate
    /// key, and neither pair is in Labels.
    /// </summary>
    public static readonly ResourceKey CostMore = ResourceKey.For("purchases.receipts.cost_more");
    public static readonly ResourceKey CostLess = ResourceKey.For("purchases.receipts.cost_less");
    public static readonly ResourceKey BasisOrder = ResourceKey.For("purchases.receipts.basis_order");
    public static readonly ResourceKey BasisLast = ResourceKey.For("purchases.receipts.basis_last");
    public static readonly ResourceKey LineNoCost = ResourceKey.For("purchases.receipts.line_no_cost");
    public static readonly ResourceKey LineNotOnOrder = ResourceKey.For("purchases.receipts.line_not_on_order");
    public static readonly ResourceKey LineNotStocked = ResourceKey.For("purchases.receipts.line_not_stocked");
    public static readonly ResourceKey LineSerial = ResourceKey.For("purchases.receipts.line_serial");
    public static readonly ResourceKey LineSerialLink = ResourceKey.For("purchases.receipts.line_serial_link");
    /// <summary>
    /// ScanNone is not in Labels.
    /// </summary>
    public static readonly ResourceKey ScanNone = ResourceKey.For("purchases.receipts.scan_none");
    /// <summary>
    /// The string for this key adds a nested segment, purchases.receipts.scan_mode.label. Labels
    /// exposes it as scan_mode_label, with the dot turned into an underscore, so a name lookup must
    /// use the underscore form. ScanModeSteps, ScanModeKeep and their two hint keys are not in
    /// Labels.
    /// </summary>
    public static readonly ResourceKey ScanModeLabel = ResourceKey.For("purchases.receipts.scan_mode.label");
    public static readonly ResourceKey ScanModeSteps = ResourceKey.For("purchases.receipts.scan_mode.steps");
    public static readonly ResourceKey ScanModeKeep = ResourceKey.For("purchases.receipts.scan_mode.keep");
    public static readonly ResourceKey ScanModeStepsHint = ResourceKey.For("purchases.receipts.scan_mode.steps_hint");
    public static readonly ResourceKey ScanModeKeepHint = ResourceKey.For("purchases.receipts.scan_mode.keep_hint");
    /// <summary>
    /// AddLine is in Labels as add_line. LineAlreadyAdded and EntryPickFirst are not.
    /// </summary>
    public static readonly ResourceKey AddLine = ResourceKey.For("purchases.receipts.add_line");
    public static readonly ResourceKey LineAlreadyAdded = ResourceKey.For("purchases.receipts.line_already_added");
    public static readonly ResourceKey EntryPickFirst = ResourceKey.For("purchases.receipts.entry_pick_first");
    /// <summary>
    /// ScanChoose and ScanTruncated are in Labels.
    /// </summary>
    public static readonly ResourceKey ScanChoose = ResourceKey.For("purchases.receipts.scan_choose");
    public static readonly ResourceKey ScanTruncated = ResourceKey.For("purchases.receipts.scan_truncated");
    /// <summary>
    /// DocDetails and every fact_ key are in Labels, except FactOrderNone.
    /// </summary>
    public static readonly ResourceKey DocDetails = ResourceKey.For("purchases.receipts.doc_details");
    public static readonly ResourceKey FactSupplier = ResourceKey.For("purchases.receipts.fact_supplier");
    public static readonly ResourceKey FactOrder = ResourceKey.For("purchases.receipts.fact_order");
    public static readonly ResourceKey FactOrderNone = ResourceKey.For("purchases.receipts.fact_order_none");
    public static readonly ResourceKey FactNote = ResourceKey.For("purchases.receipts.fact_note");
    public static readonly ResourceKey FactReceivedBy = ResourceKey.For("purchases.receipts.fact_received_by");
    public static readonly ResourceKey FactPosted = ResourceKey.For("purchases.receipts.fact_posted");
    public static readonly ResourceKey FactPlace = ResourceKey.For("purchases.receipts.fact_place");
    public static readonly ResourceKey FactBill = ResourceKey.For("purchases.receipts.fact_bill");
    public static readonly ResourceKey FactWorth = ResourceKey.For("purchases.receipts.fact_worth");
    /// <summary>
    /// DocLines is in Labels. DocLinesCaption and DocLinesCaptionMixed are not.
    /// </summary>
    public static readonly ResourceKey DocLines = ResourceKey.For("purchases.receipts.doc_lines");
    public static readonly ResourceKey DocLinesCaption = ResourceKey.For("purchases.receipts.doc_lines_caption");
    public static readonly ResourceKey DocLinesCaptionMixed = ResourceKey.For("purchases.receipts.doc_lines_caption_mixed");
    /// <summary>
    /// AsidePosted, FooterNote, FooterNoteMixed and FooterNoteVoided are not in Labels.
    /// </summary>
    public static readonly ResourceKey AsidePosted = ResourceKey.For("purchases.receipts.aside_posted");
    public static readonly ResourceKey FooterNote = ResourceKey.For("purchases.receipts.footer_note");
    public static readonly ResourceKey FooterNoteMixed = ResourceKey.For("purchases.receipts.footer_note_mixed");
    public static readonly ResourceKey FooterNoteVoided = ResourceKey.For("purchases.receipts.footer_note_voided");
    /// <summary>
    /// EnterBill and Void are in Labels, as enter_bill and void. OpenOrder, BillLink and OpenBill
    /// are not.
    /// </summary>
    public static readonly ResourceKey EnterBill = ResourceKey.For("purchases.receipts.enter_bill");
    public static readonly ResourceKey Void = ResourceKey.For("purchases.receipts.void");
    public static readonly ResourceKey OpenOrder = ResourceKey.For("purchases.receipts.open_order");
    public static readonly ResourceKey BillLink = ResourceKey.For("purchases.receipts.bill_link");
    public static readonly ResourceKey OpenBill = ResourceKey.For("purchases.receipts.open_bill");
    /// <summary>
    /// The keys from VoidQuestion through VoidOther use void_ strings and are not in Labels. They
    /// are a separate family from the V-prefixed fields below, whose strings start with v_.
    /// </summary>
    public static readonly ResourceKey VoidQuestion = ResourceKey.For("purchases.receipts.void_question");
    public static readonly ResourceKey VoidConsequence = ResourceKey.For("purchases.receipts.void_consequence");
    public static readonly ResourceKey VoidConsequenceDevices = ResourceKey.For("purchases.receipts.void_consequence_devices");
    public static readonly ResourceKey VoidKeep = ResourceKey.For("purchases.receipts.void_keep");
    public static readonly ResourceKey VoidReasonMistake = ResourceKey.For("purchases.receipts.void_reason_mistake");
    public static readonly ResourceKey VoidReasonWrong = ResourceKey.For("purchases.receipts.void_reason_wrong");
    public static readonly ResourceKey VoidReasonMissing = ResourceKey.For("purchases.receipts.void_reason_missing");
    public static readonly ResourceKey VoidBilled = ResourceKey.For("purchases.receipts.void_billed");
    public static readonly ResourceKey VoidBilledUnnamed = ResourceKey.For("purchases.receipts.void_billed_unnamed");
    public static readonly ResourceKey VoidMoved = ResourceKey.For("purchases.receipts.void_moved");
    public static readonly ResourceKey VoidAlready = ResourceKey.For("purchases.receipts.void_already");
    public static readonly ResourceKey VoidUnknown = ResourceKey.For("purchases.receipts.void_unknown");
    public static readonly ResourceKey VoidReasonRequired = ResourceKey.For("purchases.receipts.void_reason_required");
    public static readonly ResourceKey VoidOther = ResourceKey.For("purchases.receipts.void_other");
    /// <summary>
    /// The notice keys, including their Mixed variant, are not in Labels.
    /// </summary>
    public static readonly ResourceKey SavedNotice = ResourceKey.For("purchases.receipts.saved_notice");
    public static readonly ResourceKey SavedNoticeMixed = ResourceKey.For("purchases.receipts.saved_notice_mixed");
    public static readonly ResourceKey VoidedNotice = ResourceKey.For("purchases.receipts.voided_notice");
    public static readonly ResourceKey CostUpdatedNotice = ResourceKey.For("purchases.receipts.cost_updated_notice");
    public static readonly ResourceKey CostFailedNotice = ResourceKey.For("purchases.receipts.cost_failed_notice");
    /// <summary>
    /// The cost dialog keys from CostTitleMore through CostKeep are not in Labels. The title and
    /// intro keys each come as More and Less pairs.
    /// </summary>
    public static readonly ResourceKey CostTitleMore = ResourceKey.For("purchases.receipts.cost_title_more");
    public static readonly ResourceKey CostTitleLess = ResourceKey.For("purchases.receipts.cost_title_less");
    public static readonly ResourceKey CostIntroMore = ResourceKey.For("purchases.receipts.cost_intro_more");
    public static readonly ResourceKey CostIntroLess = ResourceKey.For("purchases.receipts.cost_intro_less");
    public static readonly ResourceKey CostAsk = ResourceKey.For("purchases.receipts.cost_ask");
    public static readonly ResourceKey CostYes = ResourceKey.For("purchases.receipts.cost_yes");
    public static readonly ResourceKey CostYesAverage = ResourceKey.For("purchases.receipts.cost_yes_average");
    public static readonly ResourceKey CostYesPlain = ResourceKey.For("purchases.receipts.cost_yes_plain");
    public static readonly ResourceKey CostNo = ResourceKey.For("purchases.receipts.cost_no");
    public static readonly ResourceKey CostNoLine = ResourceKey.For("purchases.receipts.cost_no_line");
    public static readonly ResourceKey CostBack = ResourceKey.For("purchases.receipts.cost_back");
    public static readonly ResourceKey CostKeep = ResourceKey.For("purchases.receipts.cost_keep");
    /// <summary>
    /// NotFound is not in Labels.
    /// </summary>
    public static readonly ResourceKey NotFound = ResourceKey.For("purchases.receipts.not_found");
    /// <summary>
    /// Each V-prefixed field maps to a purchases.receipts.v_ string. None of them is in Labels, so
    /// they can be reached only through the fields.
    /// </summary>
    public static readonly ResourceKey VDenied = ResourceKey.For("purchases.receipts.v_denied");
    public static readonly ResourceKey VSupplierRequired = ResourceKey.For("purchases.receipts.v_supplier_required");
    public static readonly ResourceKey VUnknownSupplier = ResourceKey.For("purchases.receipts.v_unknown_supplier");
    public static readonly ResourceKey VNoLines = ResourceKey.For("purchases.receipts.v_no_lines");
    public static readonly ResourceKey VUnknownProduct = ResourceKey.For("purchases.receipts.v_unknown_product");
    public static readonly ResourceKey VNotStocked = ResourceKey.For("purchases.receipts.v_not_stocked");
    public static readonly ResourceKey VQuantity = ResourceKey.For("purchases.receipts.v_quantity");
    public static readonly ResourceKey VBaseUnit = ResourceKey.For("purchases.receipts.v_base_unit");
    public static readonly ResourceKey VCostNegative = ResourceKey.For("purchases.receipts.v_cost_negative");
    public static readonly ResourceKey VCostMissing = ResourceKey.For("purchases.receipts.v_cost_missing");
    public static readonly ResourceKey VNoSeries = ResourceKey.For("purchases.receipts.v_no_series");
    public static readonly ResourceKey VUnknownOrder = ResourceKey.For("purchases.receipts.v_unknown_order");
    public static readonly ResourceKey VOrderSupplier = ResourceKey.For("purchases.receipts.v_order_supplier");
    public static readonly ResourceKey VOrderClosed = ResourceKey.For("purchases.receipts.v_order_closed");
    public static readonly ResourceKey VOrderLine = ResourceKey.For("purchases.receipts.v_order_line");
    public static readonly ResourceKey VBeyond = ResourceKey.For("purchases.receipts.v_beyond");
    public static readonly ResourceKey VSerial = ResourceKey.For("purchases.receipts.v_serial");
    public static readonly ResourceKey VOther = ResourceKey.For("purchases.receipts.v_other");
    /// <summary>
    /// The lot and expiry keys through VLotExpiryDiffersAny are all separate resources. A caller
    /// must name the exact field it needs.
    /// </summary>
    public static readonly ResourceKey VLotExpiry = ResourceKey.For("purchases.receipts.v_lot_expiry");
    public static readonly ResourceKey VLotMissing = ResourceKey.For("purchases.receipts.v_lot_missing");
    public static readonly ResourceKey VExpiryMissing = ResourceKey.For("purchases.receipts.v_expiry_missing");
    public static readonly ResourceKey VLotExpiryMissing = ResourceKey.For("purchases.receipts.v_lot_expiry_missing");
    public static readonly ResourceKey VLotExpiryDiffers = ResourceKey.For("purchases.receipts.v_lot_expiry_differs");
    public static readonly ResourceKey VLotExpiryDiffersAny = ResourceKey.For("purchases.receipts.v_lot_expiry_differs_any");
    public static readonly ResourceKey VNotCoordinator = ResourceKey.For("purchases.receipts.v_not_coordinator");

    /// <summary>
    /// The table has 74 entries, all with distinct names. It uses the indexer form of collection
    /// initialiser, so adding a name that already exists would silently replace the earlier value
    /// instead of throwing. The default comparer is ordinal and case-sensitive, so "Save" will not
    /// find save. Reading an unknown name through the indexer throws KeyNotFoundException, while
    /// TryGetValue returns false. The table must stay below the fields it reads; moved above them,
    /// it would capture their default values instead of the keys. Reading summary_devices's source
    /// runs PurchaseDeviceStringKeys's static initialisation first.
    /// </summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["find_placeholder"] = FindPlaceholder,
        ["find_name"] = FindName,
        ["find_clear"] = FindClear,
        ["filters"] = Filters,
        ["filters_clear"] = FiltersClear,
        ["receive"] = Receive,
        ["from_order"] = FromOrder,
        ["key_escape"] = KeyEscape,
        ["key_enter"] = KeyEnter,
        ["chips_name"] = ChipsName,
        ["col_delivery"] = ColDelivery,
        ["col_supplier"] = ColSupplier,
        ["col_what"] = ColWhat,
        ["col_worth"] = ColWorth,
        ["col_bill"] = ColBill,
        ["table_name"] = TableName,
        ["filtered_empty"] = FilteredEmpty,
        ["empty_heading"] = EmptyHeading,
        ["empty_text"] = EmptyText,
        ["empty_text_readonly"] = EmptyTextReadonly,
        ["filter_supplier"] = FilterSupplier,
        ["filter_date"] = FilterDate,
        ["filter_place"] = FilterPlace,
        ["calendar_label"] = CalendarLabel,
        ["back"] = Back,
        ["editor_title"] = EditorTitle,
        ["card_what"] = CardWhat,
        ["card_expiry_note"] = CardExpiryNote,
        ["scan_placeholder"] = ScanPlaceholder,
        ["scan_name"] = ScanName,
        ["scan_clear"] = ScanClear,
        ["add_line"] = AddLine,
        ["scan_mode_label"] = ScanModeLabel,
        ["fill_order"] = FillOrder,
        ["grid_empty"] = GridEmpty,
        ["head_product"] = HeadProduct,
        ["head_came"] = HeadCame,
        ["head_came_posted"] = HeadCamePosted,
        ["head_cost"] = HeadCost,
        ["head_expires"] = HeadExpires,
        ["head_worth"] = HeadWorth,
        ["remove"] = Remove,
        ["card_delivery"] = CardDelivery,
        ["field_from"] = FieldFrom,
        ["field_from_name"] = FieldFromName,
        ["supplier_placeholder"] = SupplierPlaceholder,
        ["supplier_no_results"] = SupplierNoResults,
        ["picker_clear"] = PickerClear,
        ["field_order"] = FieldOrder,
        ["field_place"] = FieldPlace,
        ["field_note"] = FieldNote,
        ["field_worth"] = FieldWorth,
        ["summary_lines"] = SummaryLines,
        ["summary_pieces"] = SummaryPieces,
        ["summary_devices"] = PurchaseDeviceStringKeys.TileDevices,
        ["summary_worth"] = SummaryWorth,
        ["save"] = Save,
        ["save_bill"] = SaveBill,
        ["cancel"] = Cancel,
        ["line_serial_link"] = LineSerialLink,
        ["scan_choose"] = ScanChoose,
        ["scan_truncated"] = ScanTruncated,
        ["doc_details"] = DocDetails,
        ["fact_supplier"] = FactSupplier,
        ["fact_order"] = FactOrder,
        ["fact_note"] = FactNote,
        ["fact_received_by"] = FactReceivedBy,
        ["fact_posted"] = FactPosted,
        ["fact_place"] = FactPlace,
        ["fact_bill"] = FactBill,
        ["fact_worth"] = FactWorth,
        ["doc_lines"] = DocLines,
        ["enter_bill"] = EnterBill,
        ["void"] = Void,
    };
}
