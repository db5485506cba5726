/*
 * Holds the ResourceKey values that the device stock-in page and its finished card read their
 * words by. Each value is built once by ResourceKey.For from a dotted string when the class is
 * first used. Callers name the field, not the string, so a key's text is changed here and nowhere
 * else. The strings use two stems: devices.add for the finished card and the supplier line, and
 * device.add for all the rest. The stem is part of each key, so moving a field between groups does
 * not change its key. The class is marked with the DeviceInventory edition feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys this task reads the page's words from: the finished card, the two entry rooms, their status lines,
/// the log lines, the bar, the supplier picker's empty line, and the locks' one
/// row. Named here so the wording lives in one place and the checks find it.
/// </summary>
[EditionFeature(Feature.DeviceInventory)]
public static class AddDevicesStringKeys
{
    // The document's finished card, and its one button. The "another batch"
    // button is the stock-in screen's own, read there.
    public static readonly ResourceKey AddedTitle = ResourceKey.For("devices.add.added_title");
    /// <summary>
    /// AddedPrintLabels and AddedOk are separate keys from AddedTitle, so each button's wording and
    /// the title can be translated apart.
    /// </summary>
    public static readonly ResourceKey AddedPrintLabels = ResourceKey.For("devices.add.added_print_labels");
    public static readonly ResourceKey AddedOk = ResourceKey.For("devices.add.added_ok");
    // The supplier picker's empty line — read here because this is the screen
    // that words it, and the check reads the page's screens, not its code.
    public static readonly ResourceKey SupplierNone = ResourceKey.For("devices.add.supplier_none");

    // The page the devices screen can hand draft rows to: its title, the two
    // rooms' names, the add-variant buttons, the menus' stops, the table heads,
    // the two budget fields, and the bottom line.
    public static readonly ResourceKey HeadingDevices = ResourceKey.For("device.add.heading_devices");
    /// <summary>
    /// ModeName, ModeScan and ModePaste are three keys under one mode_ stem. Adding a mode means
    /// adding a field here, because the class has no way to build a key from a mode's name.
    /// </summary>
    public static readonly ResourceKey ModeName = ResourceKey.For("device.add.mode_name");
    public static readonly ResourceKey ModeScan = ResourceKey.For("device.add.mode_scan");
    public static readonly ResourceKey ModePaste = ResourceKey.For("device.add.mode_paste");
    /// <summary>
    /// AnotherVariant and RemoveVariant are a pair of button keys. Changing the variant controls
    /// needs both kept, or one side is left without words.
    /// </summary>
    public static readonly ResourceKey AnotherVariant = ResourceKey.For("device.add.another_variant");
    public static readonly ResourceKey RemoveVariant = ResourceKey.For("device.add.remove_variant");
    public static readonly ResourceKey FieldVariant = ResourceKey.For("device.add.field_variant");
    public static readonly ResourceKey VariantPlaceholder = ResourceKey.For("device.add.variant_placeholder");
    /// <summary>
    /// VariantNone, VariantClear and VariantMissing are three keys, so each of the picker's cases
    /// has its own wording instead of one shared line.
    /// </summary>
    public static readonly ResourceKey VariantNone = ResourceKey.For("device.add.variant_none");
    public static readonly ResourceKey VariantClear = ResourceKey.For("device.add.variant_clear");
    public static readonly ResourceKey VariantMissing = ResourceKey.For("device.add.variant_missing");
    /// <summary>
    /// FieldMinPrice and FieldCostEach are the two field labels. PriceAboveMrp and BoughtNeedPrices
    /// are separate keys for the lines tied to those prices. Mrp is kept as the key string spells
    /// it.
    /// </summary>
    public static readonly ResourceKey FieldMinPrice = ResourceKey.For("device.add.field_min_price");
    public static readonly ResourceKey FieldCostEach = ResourceKey.For("device.add.field_cost_each");
    public static readonly ResourceKey PriceAboveMrp = ResourceKey.For("device.add.price_above_mrp");
    public static readonly ResourceKey BoughtNeedPrices = ResourceKey.For("device.add.bought_need_prices");
    /// <summary>
    /// The column keys are independent of each other, so adding, removing or reordering a column
    /// here changes no other head's key.
    /// </summary>
    public static readonly ResourceKey ColumnNumber = ResourceKey.For("device.add.column_number");
    public static readonly ResourceKey ColumnImeis = ResourceKey.For("device.add.column_imeis");
    public static readonly ResourceKey ColumnMacs = ResourceKey.For("device.add.column_macs");
    public static readonly ResourceKey ColumnBattery = ResourceKey.For("device.add.column_battery");
    /// <summary>
    /// PercentMark is its own key rather than a percent sign written in code, so each language's
    /// text decides the mark and its spacing.
    /// </summary>
    public static readonly ResourceKey PercentMark = ResourceKey.For("device.add.percent_mark");
    public static readonly ResourceKey ColumnPta = ResourceKey.For("device.add.column_pta");
    public static readonly ResourceKey ScanNext = ResourceKey.For("device.add.scan_next");
    public static readonly ResourceKey NotePlaceholder = ResourceKey.For("device.add.note_placeholder");
    /// <summary>
    /// DocumentNotePlaceholder is kept apart from NotePlaceholder, so the document's note box and
    /// the other note box can read differently.
    /// </summary>
    public static readonly ResourceKey DocumentNotePlaceholder = ResourceKey.For("device.add.document_note_placeholder");
    /// <summary>
    /// HintProductVariants and HintVariantsOnly are two whole hints. The caller picks one; nothing
    /// here joins them.
    /// </summary>
    public static readonly ResourceKey HintProductVariants = ResourceKey.For("device.add.hint_product_variants");
    public static readonly ResourceKey HintVariantsOnly = ResourceKey.For("device.add.hint_variants_only");

    // The status column's label for each reading and
    // the line the page reads back after each — both re-read on a culture change.
    public static readonly ResourceKey StatusReady = ResourceKey.For("device.add.status_ready");
    /// <summary>
    /// StatusNeedsSerial, StatusNeedsImei, StatusNeedsMac and StatusNeedsCode are four separate
    /// keys, one per missing identifier, rather than one line with a slot.
    /// </summary>
    public static readonly ResourceKey StatusChanged = ResourceKey.For("device.add.status_changed");
    public static readonly ResourceKey StatusNeedsSerial = ResourceKey.For("device.add.status_needs_serial");
    public static readonly ResourceKey StatusNeedsImei = ResourceKey.For("device.add.status_needs_imei");
    public static readonly ResourceKey StatusNeedsMac = ResourceKey.For("device.add.status_needs_mac");
    public static readonly ResourceKey StatusNeedsCode = ResourceKey.For("device.add.status_needs_code");
    public static readonly ResourceKey StatusChecking = ResourceKey.For("device.add.status_checking");
    /// <summary>
    /// StatusHeld, StatusLeft and StatusTwice share their case with LineHeld, LineLeft and
    /// LineTwice below. The status label and the log line for the same case are still different
    /// keys, so changing one does not reword the other.
    /// </summary>
    public static readonly ResourceKey StatusHeld = ResourceKey.For("device.add.status_held");
    public static readonly ResourceKey StatusLeft = ResourceKey.For("device.add.status_left");
    public static readonly ResourceKey StatusAgain = ResourceKey.For("device.add.status_again");
    public static readonly ResourceKey StatusTwice = ResourceKey.For("device.add.status_twice");
    /// <summary>
    /// Explain, ExplainBought and ExplainPaste are three separate explanation keys, one plain and
    /// two for particular cases.
    /// </summary>
    public static readonly ResourceKey Explain = ResourceKey.For("device.add.explain");
    public static readonly ResourceKey ExplainBought = ResourceKey.For("device.add.explain_bought");
    /// <summary>
    /// BarNone, BarStock, BarBought and BarPosting give the bar one key per wording. A new bar
    /// wording needs a new field here.
    /// </summary>
    public static readonly ResourceKey BarNone = ResourceKey.For("device.add.bar_none");
    public static readonly ResourceKey BarStock = ResourceKey.For("device.add.bar_stock");
    public static readonly ResourceKey BarBought = ResourceKey.For("device.add.bar_bought");
    public static readonly ResourceKey BarPosting = ResourceKey.For("device.add.bar_posting");
    /// <summary>
    /// PostFailed and CheckFailed are separate keys, so a failed post and a failed check can be
    /// worded differently.
    /// </summary>
    public static readonly ResourceKey PostFailed = ResourceKey.For("device.add.post_failed");
    /// <summary>
    /// ColumnCost sits among the status keys rather than with the other column heads. A field's
    /// position in the class has no effect on its key, since each value comes only from its own
    /// string.
    /// </summary>
    public static readonly ResourceKey ColumnCost = ResourceKey.For("device.add.column_cost");
    public static readonly ResourceKey LocksName = ResourceKey.For("device.add.locks_name");
    public static readonly ResourceKey RowField = ResourceKey.For("device.add.row_field");
    public static readonly ResourceKey ExplainPaste = ResourceKey.For("device.add.explain_paste");
    /// <summary>
    /// The paste keys share the paste_ stem. PasteKept, further down, also belongs with them, even
    /// though it is declared elsewhere in the class.
    /// </summary>
    public static readonly ResourceKey PasteHeading = ResourceKey.For("device.add.paste_heading");
    public static readonly ResourceKey PasteHelp = ResourceKey.For("device.add.paste_help");
    public static readonly ResourceKey PasteSummary = ResourceKey.For("device.add.paste_summary");
    public static readonly ResourceKey PasteCheck = ResourceKey.For("device.add.paste_check");
    public static readonly ResourceKey PasteAdd = ResourceKey.For("device.add.paste_add");
    public static readonly ResourceKey PasteBoxName = ResourceKey.For("device.add.paste_box_name");

    // The log's five lines, the two reasons to hold a box anywhere, and the
    // two refusals.
    public static readonly ResourceKey LineReady = ResourceKey.For("device.add.line_ready");
    /// <summary>
    /// LineReady, LineReadyPlain and LineReadyAgain are three forms of the ready line, each
    /// translated whole.
    /// </summary>
    public static readonly ResourceKey LineReadyPlain = ResourceKey.For("device.add.line_ready_plain");
    public static readonly ResourceKey LineReadyAgain = ResourceKey.For("device.add.line_ready_again");
    /// <summary>
    /// LineHeldWhere and LineHeld are two keys for the same case. One names a place and the other
    /// does not, so a language can word each without an empty gap.
    /// </summary>
    public static readonly ResourceKey LineHeldWhere = ResourceKey.For("device.add.line_held_where");
    public static readonly ResourceKey LineHeld = ResourceKey.For("device.add.line_held");
    /// <summary>
    /// LineSold and LineSoldWalkIn are separate keys, so the walk-in case gets its own sentence
    /// rather than a blank slot.
    /// </summary>
    public static readonly ResourceKey LineSold = ResourceKey.For("device.add.line_sold");
    public static readonly ResourceKey LineSoldWalkIn = ResourceKey.For("device.add.line_sold_walk_in");
    public static readonly ResourceKey LineWrittenOff = ResourceKey.For("device.add.line_written_off");
    public static readonly ResourceKey LineReturned = ResourceKey.For("device.add.line_returned");
    public static readonly ResourceKey LineLeft = ResourceKey.For("device.add.line_left");
    public static readonly ResourceKey LineTwice = ResourceKey.For("device.add.line_twice");
    public static readonly ResourceKey LineInTable = ResourceKey.For("device.add.line_in_table");
    /// <summary>
    /// RefusedUnresolved, RefusedUnfinished and RefusedVariant each carry one refusal's words.
    /// </summary>
    public static readonly ResourceKey RefusedUnresolved = ResourceKey.For("device.add.refused_unresolved");
    public static readonly ResourceKey RefusedUnfinished = ResourceKey.For("device.add.refused_unfinished");
    public static readonly ResourceKey RefusedVariant = ResourceKey.For("device.add.refused_variant");
    public static readonly ResourceKey CheckFailed = ResourceKey.For("device.add.check_failed");
    public static readonly ResourceKey AddedNotice = ResourceKey.For("device.add.added");
    /// <summary>
    /// PostLabel and PostLabelNone are a pair: one for when there is something to post, and one for
    /// when there is none.
    /// </summary>
    public static readonly ResourceKey PostLabel = ResourceKey.For("device.add.post");
    public static readonly ResourceKey PostLabelNone = ResourceKey.For("device.add.post_none");
    /// <summary>
    /// NotReady and NotReadyGo are separate keys, so the message and its action can be translated
    /// apart.
    /// </summary>
    public static readonly ResourceKey NotReady = ResourceKey.For("device.add.not_ready");
    public static readonly ResourceKey NotReadyGo = ResourceKey.For("device.add.not_ready_go");
    public static readonly ResourceKey PasteKept = ResourceKey.For("device.add.paste_kept");
    /// <summary>
    /// RemoveGroupTitle and RemoveGroupBody are kept apart from RemoveTitle and RemoveBody further
    /// down. The two remove prompts do not share wording.
    /// </summary>
    public static readonly ResourceKey RemoveGroupTitle = ResourceKey.For("device.add.remove_group_title");
    public static readonly ResourceKey RemoveGroupBody = ResourceKey.For("device.add.remove_group_body");
    public static readonly ResourceKey GroupName = ResourceKey.For("device.add.group_name");
    public static readonly ResourceKey RowsName = ResourceKey.For("device.add.rows_name");
    public static readonly ResourceKey ProductPlaceholder = ResourceKey.For("device.add.product_placeholder");
    public static readonly ResourceKey ProductBoxName = ResourceKey.For("device.add.product_box_name");
    public static readonly ResourceKey ProductHint = ResourceKey.For("device.add.product_hint");
    public static readonly ResourceKey ListedNote = ResourceKey.For("device.add.listed_note");
    /// <summary>
    /// SectionFold and SectionOpen are two keys rather than one toggled word, so each state has its
    /// own text.
    /// </summary>
    public static readonly ResourceKey SectionFold = ResourceKey.For("device.add.section_fold");
    public static readonly ResourceKey SectionOpen = ResourceKey.For("device.add.section_open");
    public static readonly ResourceKey SectionRemove = ResourceKey.For("device.add.section_remove");
    public static readonly ResourceKey SectionDevices = ResourceKey.For("device.add.section_devices");
    public static readonly ResourceKey SectionDevicesCost = ResourceKey.For("device.add.section_devices_cost");
    /// <summary>
    /// NamesSeparator, NamesLast and NamesMore are kept as resource text, not as literal
    /// punctuation in code. Each language supplies its own joiners for a list of names.
    /// </summary>
    public static readonly ResourceKey NamesSeparator = ResourceKey.For("device.add.names_separator");
    public static readonly ResourceKey NamesLast = ResourceKey.For("device.add.names_last");
    public static readonly ResourceKey NamesMore = ResourceKey.For("device.add.names_more");
    public static readonly ResourceKey RemoveTitle = ResourceKey.For("device.add.remove_title");
    public static readonly ResourceKey RemoveBody = ResourceKey.For("device.add.remove_body");
    public static readonly ResourceKey RemoveVariants = ResourceKey.For("device.add.remove_variants");
    public static readonly ResourceKey RemoveConfirm = ResourceKey.For("device.add.remove_confirm");
    public static readonly ResourceKey RemoveKeep = ResourceKey.For("device.add.remove_keep");
    /// <summary>
    /// The pay keys cover one prompt: its title, note, the confirm and back buttons, and the labels
    /// for the amount and the seller.
    /// </summary>
    public static readonly ResourceKey PayTitle = ResourceKey.For("device.add.pay_title");
    public static readonly ResourceKey PayNote = ResourceKey.For("device.add.pay_note");
    public static readonly ResourceKey PayConfirm = ResourceKey.For("device.add.pay_confirm");
    public static readonly ResourceKey PayBack = ResourceKey.For("device.add.pay_back");
    public static readonly ResourceKey PayAmountLabel = ResourceKey.For("device.add.pay_amount_label");
    public static readonly ResourceKey PaySellerLabel = ResourceKey.For("device.add.pay_seller_label");
    /// <summary>
    /// FootDevices, FootProducts, Foot and FootWithCost are four whole footer keys. A cost-bearing
    /// footer is its own text, not Foot plus an added part.
    /// </summary>
    public static readonly ResourceKey FootDevices = ResourceKey.For("device.add.foot_devices");
    public static readonly ResourceKey FootProducts = ResourceKey.For("device.add.foot_products");
    public static readonly ResourceKey Foot = ResourceKey.For("device.add.foot");
    public static readonly ResourceKey FootWithCost = ResourceKey.For("device.add.foot_with_cost");
    public static readonly ResourceKey FootHint = ResourceKey.For("device.add.foot_hint");
    public static readonly ResourceKey OnOrder = ResourceKey.For("device.add.on_order");
}
