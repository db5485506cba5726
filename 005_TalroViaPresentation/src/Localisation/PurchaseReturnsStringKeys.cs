/*
 * Holds the fixed set of resource keys for the purchase returns screens, one public static
 * readonly field per string. Each field is filled once, during type initialisation, by passing a
 * dotted name to ResourceKey.For, and cannot be reassigned afterwards. Every name is
 * "purchases.returns." followed by the field's own name in lower snake case, so SearchClear maps
 * to "purchases.returns.search_clear" and UnitWrittenOff to "purchases.returns.unit_written_off".
 * The class is tagged with EditionFeature(Feature.Returns), and the section comments only group
 * fields by screen area; they leave no trace in the strings.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Resource keys for the purchase returns list, its editor and the saved
/// return document.
/// </summary>
[EditionFeature(Feature.Returns)]
public static class PurchaseReturnsStringKeys
{
    // ----- The list -----

    public static readonly ResourceKey Search = ResourceKey.For("purchases.returns.search");
    /// <summary>
    /// The string handed to ResourceKey.For is what names the entry; the field can be renamed
    /// without touching it, while editing the string changes which entry any code reading the field
    /// reaches.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("purchases.returns.search_name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("purchases.returns.search_clear");
    /// <summary>
    /// QuickPurchaseStringKeys declares a KeyEscape too, built from "purchases.quick.key.escape",
    /// so code that imports both classes with using static has to qualify which one it means.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("purchases.returns.key_escape");
    /// <summary>
    /// A field named New compiles because C# keywords are case-sensitive; only lower-case "new" is
    /// reserved, and the string keeps that lower-case form.
    /// </summary>
    public static readonly ResourceKey New = ResourceKey.For("purchases.returns.new");
    public static readonly ResourceKey FilterSupplier = ResourceKey.For("purchases.returns.filter_supplier");
    /// <summary>
    /// The snake-case rule turns each capital into an underscore-joined lower-case word and changes
    /// nothing else, so the plural in AllSuppliers survives as "all_suppliers".
    /// </summary>
    public static readonly ResourceKey FilterAllSuppliers = ResourceKey.For("purchases.returns.filter_all_suppliers");
    public static readonly ResourceKey FilterReason = ResourceKey.For("purchases.returns.filter_reason");
    public static readonly ResourceKey FilterAllReasons = ResourceKey.For("purchases.returns.filter_all_reasons");
    public static readonly ResourceKey FilterDate = ResourceKey.For("purchases.returns.filter_date");
    public static readonly ResourceKey TileMonth = ResourceKey.For("purchases.returns.tile_month");
    public static readonly ResourceKey TileMonthLine = ResourceKey.For("purchases.returns.tile_month_line");
    public static readonly ResourceKey TileListed = ResourceKey.For("purchases.returns.tile_listed");
    public static readonly ResourceKey TileListedAll = ResourceKey.For("purchases.returns.tile_listed_all");
    /// <summary>
    /// A string prefix shared with TileListed makes no difference here: ResourceKey.For receives
    /// each full string on its own.
    /// </summary>
    public static readonly ResourceKey TileListedFiltered = ResourceKey.For("purchases.returns.tile_listed_filtered");
    public static readonly ResourceKey Caption = ResourceKey.For("purchases.returns.caption");
    public static readonly ResourceKey ColumnReturn = ResourceKey.For("purchases.returns.column_return");
    public static readonly ResourceKey ColumnSupplier = ResourceKey.For("purchases.returns.column_supplier");
    public static readonly ResourceKey ColumnWhy = ResourceKey.For("purchases.returns.column_why");
    public static readonly ResourceKey ColumnWhatWent = ResourceKey.For("purchases.returns.column_what_went");
    /// <summary>
    /// The strings for RowWhatWent and ColumnWhatWent differ only in "row_" versus "column_", so a
    /// slip in that first word points the field at the other entry.
    /// </summary>
    public static readonly ResourceKey RowWhatWent = ResourceKey.For("purchases.returns.row_what_went");
    public static readonly ResourceKey RowAndMore = ResourceKey.For("purchases.returns.row_and_more");
    public static readonly ResourceKey ColumnGot = ResourceKey.For("purchases.returns.column_got");
    public static readonly ResourceKey GotLowered = ResourceKey.For("purchases.returns.got_lowered");
    public static readonly ResourceKey GotOnBill = ResourceKey.For("purchases.returns.got_on_bill");
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("purchases.returns.empty_filtered");
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("purchases.returns.empty_heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("purchases.returns.empty_text");
    public static readonly ResourceKey ColumnWorth = ResourceKey.For("purchases.returns.column_worth");
    public static readonly ResourceKey ColumnBy = ResourceKey.For("purchases.returns.column_by");
    public static readonly ResourceKey NotPermitted = ResourceKey.For("purchases.returns.not_permitted");

    // ----- The editor: title and aside -----

    public static readonly ResourceKey EditorTitle = ResourceKey.For("purchases.returns.editor_title");
    public static readonly ResourceKey StatusDraft = ResourceKey.For("purchases.returns.status_draft");
    public static readonly ResourceKey Back = ResourceKey.For("purchases.returns.back");
    public static readonly ResourceKey EditorAside = ResourceKey.For("purchases.returns.editor_aside");

    // ----- The editor: what is going back -----

    public static readonly ResourceKey LinesHeading = ResourceKey.For("purchases.returns.lines_heading");
    public static readonly ResourceKey WhatHappensHeading = ResourceKey.For("purchases.returns.what_happens_heading");
    public static readonly ResourceKey FieldSupplier = ResourceKey.For("purchases.returns.field_supplier");
    public static readonly ResourceKey FieldSupplierPlaceholder = ResourceKey.For("purchases.returns.field_supplier_placeholder");
    public static readonly ResourceKey FieldBill = ResourceKey.For("purchases.returns.field_bill");
    /// <summary>
    /// Each of the supplier, bill and reason fields has a matching Placeholder key whose string
    /// adds "_placeholder" to the field's own; FieldNote has no such partner.
    /// </summary>
    public static readonly ResourceKey FieldBillPlaceholder = ResourceKey.For("purchases.returns.field_bill_placeholder");
    public static readonly ResourceKey FieldReason = ResourceKey.For("purchases.returns.field_reason");
    public static readonly ResourceKey FieldReasonPlaceholder = ResourceKey.For("purchases.returns.field_reason_placeholder");
    public static readonly ResourceKey FieldNote = ResourceKey.For("purchases.returns.field_note");
    public static readonly ResourceKey NoBills = ResourceKey.For("purchases.returns.no_bills");
    public static readonly ResourceKey NothingLeft = ResourceKey.For("purchases.returns.nothing_left");
    public static readonly ResourceKey BillOption = ResourceKey.For("purchases.returns.bill_option");
    public static readonly ResourceKey BillGone = ResourceKey.For("purchases.returns.bill_gone");

    // ----- The editor: lines -----

    public static readonly ResourceKey ScanPlaceholder = ResourceKey.For("purchases.returns.scan_placeholder");
    /// <summary>
    /// Like ScanPlaceholder above, ScanName shares its field name with a key in
    /// QuickPurchaseStringKeys whose string lies under "purchases.quick.scan."; the pairs are
    /// separate keys.
    /// </summary>
    public static readonly ResourceKey ScanName = ResourceKey.For("purchases.returns.scan_name");
    public static readonly ResourceKey ScanNotOnBill = ResourceKey.For("purchases.returns.scan_not_on_bill");
    public static readonly ResourceKey LineProduct = ResourceKey.For("purchases.returns.line_product");
    public static readonly ResourceKey LineSendingBack = ResourceKey.For("purchases.returns.line_sending_back");
    public static readonly ResourceKey LineCostEach = ResourceKey.For("purchases.returns.line_cost_each");
    public static readonly ResourceKey LineWorth = ResourceKey.For("purchases.returns.line_worth");
    /// <summary>
    /// LinesEmpty is plural where the neighbouring line keys are singular, and the string follows
    /// with "lines_empty", in keeping with the snake-case rule.
    /// </summary>
    public static readonly ResourceKey LinesEmpty = ResourceKey.For("purchases.returns.lines_empty");
    public static readonly ResourceKey LineAllCanGo = ResourceKey.For("purchases.returns.line_all_can_go");
    public static readonly ResourceKey LinePartCanGo = ResourceKey.For("purchases.returns.line_part_can_go");
    public static readonly ResourceKey LineNothingLeft = ResourceKey.For("purchases.returns.line_nothing_left");
    /// <summary>
    /// LineExceeds and RefusedExceeds in the actions group share the word "exceeds" but are
    /// distinct keys, "line_exceeds" and "refused_exceeds".
    /// </summary>
    public static readonly ResourceKey LineExceeds = ResourceKey.For("purchases.returns.line_exceeds");
    public static readonly ResourceKey LineQuantityName = ResourceKey.For("purchases.returns.line_quantity_name");
    /// <summary>
    /// SummaryLines and SummaryPieces repeat field names from QuickPurchaseStringKeys, whose
    /// strings use a dot ("summary.lines") where these use an underscore.
    /// </summary>
    public static readonly ResourceKey SummaryLines = ResourceKey.For("purchases.returns.summary_lines");
    public static readonly ResourceKey SummaryPieces = ResourceKey.For("purchases.returns.summary_pieces");
    /// <summary>
    /// SummaryWorth ends the three summary keys; the quick purchase screen uses SummaryTotal in
    /// that place, and this class has no "summary_total" string.
    /// </summary>
    public static readonly ResourceKey SummaryWorth = ResourceKey.For("purchases.returns.summary_worth");
    public static readonly ResourceKey CapNote = ResourceKey.For("purchases.returns.cap_note");

    // ----- The editor: the two plain statements -----

    public static readonly ResourceKey SentenceEmpty = ResourceKey.For("purchases.returns.sentence_empty");
    public static readonly ResourceKey SentenceStock = ResourceKey.For("purchases.returns.sentence_stock");
    public static readonly ResourceKey SentenceStockLines = ResourceKey.For("purchases.returns.sentence_stock_lines");
    public static readonly ResourceKey SentenceNoBalance = ResourceKey.For("purchases.returns.sentence_no_balance");
    public static readonly ResourceKey SentenceOwedMore = ResourceKey.For("purchases.returns.sentence_owed_more");
    /// <summary>
    /// The six sentence keys all begin with "sentence_", and SentenceStockLines extends
    /// SentenceStock's string with "_lines" while remaining a key of its own.
    /// </summary>
    public static readonly ResourceKey SentenceReceivable = ResourceKey.For("purchases.returns.sentence_receivable");

    // ----- The editor: actions and refusals -----

    public static readonly ResourceKey Save = ResourceKey.For("purchases.returns.save");
    /// <summary>
    /// Save and Cancel also exist in QuickPurchaseStringKeys as "purchases.quick.save" and
    /// "purchases.quick.cancel"; the field name alone does not say which screen a reference belongs
    /// to.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("purchases.returns.cancel");
    public static readonly ResourceKey NeedReason = ResourceKey.For("purchases.returns.need_reason");
    public static readonly ResourceKey NeedLines = ResourceKey.For("purchases.returns.need_lines");
    public static readonly ResourceKey NeedWithinCap = ResourceKey.For("purchases.returns.need_within_cap");
    /// <summary>
    /// The Need and Refused keys are spread across two groups: three Need keys and one Refused key
    /// here, and nine more Refused keys under the lot picker heading.
    /// </summary>
    public static readonly ResourceKey RefusedExceeds = ResourceKey.For("purchases.returns.refused_exceeds");

    // ----- The editor: the lot picker -----

    public static readonly ResourceKey LotPicker = ResourceKey.For("purchases.returns.lot_picker");
    public static readonly ResourceKey UnitsLabel = ResourceKey.For("purchases.returns.units_label");
    public static readonly ResourceKey UnitsSummary = ResourceKey.For("purchases.returns.units_summary");
    public static readonly ResourceKey UnitSold = ResourceKey.For("purchases.returns.unit_sold");
    public static readonly ResourceKey UnitWrittenOff = ResourceKey.For("purchases.returns.unit_written_off");
    public static readonly ResourceKey UnitReturned = ResourceKey.For("purchases.returns.unit_returned");
    /// <summary>
    /// UnitUnavailable completes four "unit_" keys (sold, written off, returned, unavailable) after
    /// UnitsLabel and UnitsSummary, whose "units_" prefix is plural.
    /// </summary>
    public static readonly ResourceKey UnitUnavailable = ResourceKey.For("purchases.returns.unit_unavailable");
    public static readonly ResourceKey RefusedDevicesRequired = ResourceKey.For("purchases.returns.refused_devices_required");
    public static readonly ResourceKey RefusedDeviceGone = ResourceKey.For("purchases.returns.refused_device_gone");
    public static readonly ResourceKey RefusedDevicePermission = ResourceKey.For("purchases.returns.refused_device_permission");
    /// <summary>
    /// RefusedDeviceVariantMoved shows how a four-word field maps: each capital starts a new
    /// underscore-joined word, giving "refused_device_variant_moved".
    /// </summary>
    public static readonly ResourceKey RefusedDeviceVariantMoved = ResourceKey.For("purchases.returns.refused_device_variant_moved");
    public static readonly ResourceKey LotChoice = ResourceKey.For("purchases.returns.lot_choice");
    public static readonly ResourceKey LotChoiceEnds = ResourceKey.For("purchases.returns.lot_choice_ends");
    public static readonly ResourceKey LotNoNumber = ResourceKey.For("purchases.returns.lot_no_number");
    public static readonly ResourceKey RefusedLotHolds = ResourceKey.For("purchases.returns.refused_lot_holds");
    public static readonly ResourceKey RefusedLotRequired = ResourceKey.For("purchases.returns.refused_lot_required");
    public static readonly ResourceKey RefusedChanged = ResourceKey.For("purchases.returns.refused_changed");
    public static readonly ResourceKey RefusedNoSeries = ResourceKey.For("purchases.returns.refused_no_series");
    public static readonly ResourceKey RefusedOther = ResourceKey.For("purchases.returns.refused_other");
    /// <summary>
    /// Saved is listed under the lot picker heading but its string has no lot part; where a field
    /// sits in this class has no effect on its key, and since no field reads another, the fields
    /// can be reordered freely.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("purchases.returns.saved");

    // ----- The editor: the right rail and the saved document -----

    public static readonly ResourceKey StatusPosted = ResourceKey.For("purchases.returns.status_posted");
    public static readonly ResourceKey DocumentAside = ResourceKey.For("purchases.returns.document_aside");
    public static readonly ResourceKey DetailsHeading = ResourceKey.For("purchases.returns.details_heading");
    public static readonly ResourceKey WhatWentBackHeading = ResourceKey.For("purchases.returns.what_went_back_heading");
    public static readonly ResourceKey ColumnSentBack = ResourceKey.For("purchases.returns.column_sent_back");
    public static readonly ResourceKey FactSupplier = ResourceKey.For("purchases.returns.fact_supplier");
    public static readonly ResourceKey FactWhy = ResourceKey.For("purchases.returns.fact_why");
    public static readonly ResourceKey FactNote = ResourceKey.For("purchases.returns.fact_note");
    public static readonly ResourceKey FactTakenOff = ResourceKey.For("purchases.returns.fact_taken_off");
    /// <summary>
    /// FactTakenOffValue is its own key, with a "_value" suffix on FactTakenOff's string;
    /// DocumentStockWentValue below pairs with DocumentStockWent the same way.
    /// </summary>
    public static readonly ResourceKey FactTakenOffValue = ResourceKey.For("purchases.returns.fact_taken_off_value");
    public static readonly ResourceKey FactGot = ResourceKey.For("purchases.returns.fact_got");
    public static readonly ResourceKey Print = ResourceKey.For("purchases.returns.print");
    public static readonly ResourceKey DocumentLineWord = ResourceKey.For("purchases.returns.document_line_word");
    public static readonly ResourceKey DocumentLinesCount = ResourceKey.For("purchases.returns.document_lines_count");
    public static readonly ResourceKey DocumentStockWent = ResourceKey.For("purchases.returns.document_stock_went");
    public static readonly ResourceKey DocumentStockWentValue = ResourceKey.For("purchases.returns.document_stock_went_value");
    public static readonly ResourceKey BalanceYouOwe = ResourceKey.For("purchases.returns.balance_you_owe");
    /// <summary>
    /// BalanceYouOwe and BalanceOwesYou are mirror-named keys whose strings differ only in
    /// "you_owe" against "owes_you".
    /// </summary>
    public static readonly ResourceKey BalanceOwesYou = ResourceKey.For("purchases.returns.balance_owes_you");
    public static readonly ResourceKey DocumentNote = ResourceKey.For("purchases.returns.document_note");
    public static readonly ResourceKey OpenSupplier = ResourceKey.For("purchases.returns.open_supplier");
    public static readonly ResourceKey OpenBill = ResourceKey.For("purchases.returns.open_bill");
    /// <summary>
    /// PrintSaved, PrintFailed and PrintUnsupported each extend Print's string "print" with a
    /// suffix, and each remains a separate key.
    /// </summary>
    public static readonly ResourceKey PrintSaved = ResourceKey.For("purchases.returns.print_saved");
    public static readonly ResourceKey PrintFailed = ResourceKey.For("purchases.returns.print_failed");
    public static readonly ResourceKey PrintUnsupported = ResourceKey.For("purchases.returns.print_unsupported");
    /// <summary>
    /// ReturnGone and BillGone in the editor group both end in "_gone" but sit under different
    /// first words, "return" and "bill".
    /// </summary>
    public static readonly ResourceKey ReturnGone = ResourceKey.For("purchases.returns.return_gone");
}
