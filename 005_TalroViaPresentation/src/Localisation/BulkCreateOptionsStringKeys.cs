namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// <para>
/// The string keys bulk-create's option step speaks: its column and the chip per row, the bar,
/// the drawer, the review's reading of the choices and the result, under
/// <c>bulk_create.options.*</c>, <c>bulk_create.review.*</c> and <c>bulk_create.result.*</c>.
/// </para>
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public static class BulkCreateOptionsStringKeys
{
    // ---- the column and its rows --------------------------------------------

    /// <summary>The column's header.</summary>
    public static readonly ResourceKey ColumnOptions = ResourceKey.For("bulk_create.column.options");

    /// <summary>The chip on a row with no options yet ("Pick an option").</summary>
    public static readonly ResourceKey ChipAdd = ResourceKey.For("bulk_create.options.chip_add");

    /// <summary>The chip when a row gives more than one product ("Gives {0}").</summary>
    public static readonly ResourceKey ChipCount = ResourceKey.For("bulk_create.options.chip_count");

    /// <summary>The button a marked row shows.</summary>
    public static readonly ResourceKey Button = ResourceKey.For("bulk_create.options.button");

    /// <summary>The line on a row whose options are disabled.</summary>
    public static readonly ResourceKey DisabledOptionRow = ResourceKey.For("bulk_create.options.disabled_option_row");

    /// <summary>The line on an empty row whose options are disabled.</summary>
    public static readonly ResourceKey DisabledEmptyRow = ResourceKey.For("bulk_create.options.disabled_empty_row");

    /// <summary>The badge on an option this run brings in ("New").</summary>
    public static readonly ResourceKey OptionNewBadge = ResourceKey.For("bulk_create.options.option_new_badge");

    /// <summary>Says barcodes are given when the products are created.</summary>
    public static readonly ResourceKey BarcodeOnCreate = ResourceKey.For("bulk_create.options.barcode_on_create");

    // ---- the footer bar ----------------------------------------------------------

    /// <summary>The footer's families summary.</summary>
    public static readonly ResourceKey FooterFamilies = ResourceKey.For("bulk_create.options.footer_families");

    /// <summary>The bar's hints.</summary>
    public static readonly ResourceKey BarNameHint = ResourceKey.For("bulk_create.options.bar_name_hint");
    /// <summary>
    /// The bar's remaining hints share the summary above BarNameHint. Each hint is its own key so
    /// the bar can show any one of them alone.
    /// </summary>
    public static readonly ResourceKey BarStartingValue = ResourceKey.For("bulk_create.options.bar_starting_value");
    /// <summary>
    /// The hint for an option that stands as a row of its own.
    /// </summary>
    public static readonly ResourceKey BarOptionOwn = ResourceKey.For("bulk_create.options.bar_option_own");
    /// <summary>
    /// The hint shown when a family is locked.
    /// </summary>
    public static readonly ResourceKey BarFamilyLocked = ResourceKey.For("bulk_create.options.bar_family_locked");
    /// <summary>
    /// The hint about serial-numbered stock.
    /// </summary>
    public static readonly ResourceKey BarSerialStock = ResourceKey.For("bulk_create.options.bar_serial_stock");
    /// <summary>
    /// The hint for filling a selection.
    /// </summary>
    public static readonly ResourceKey BarFillSelection = ResourceKey.For("bulk_create.options.bar_fill_selection");
    /// <summary>
    /// BarRowFamily and BarRowOption are hints for a row read as a family and a row read as an
    /// option.
    /// </summary>
    public static readonly ResourceKey BarRowFamily = ResourceKey.For("bulk_create.options.bar_row_family");
    /// <summary>
    /// The hint for a row read as an option, the counterpart to BarRowFamily.
    /// </summary>
    public static readonly ResourceKey BarRowOption = ResourceKey.For("bulk_create.options.bar_row_option");

    // ---- the restrictions ----------------------------------------------------------

    /// <summary>The restriction when the sheet carries a SKU for an option row.</summary>
    public static readonly ResourceKey RuleSkuInSheetOption =
        ResourceKey.For("bulk_create.options.rule_sku_in_sheet_option");

    /// <summary>The restriction when another row already names the same family.</summary>
    public static readonly ResourceKey RuleFamilyAlreadyHere =
        ResourceKey.For("bulk_create.options.rule_family_already_here");

    /// <summary>The restriction when the option is already in the sheet.</summary>
    public static readonly ResourceKey RuleOptionInSheet = ResourceKey.For("bulk_create.options.rule_option_in_sheet");

    // ---- the drawer -------------------------------------------------------------

    /// <summary>The drawer's title.</summary>
    public static readonly ResourceKey DrawerTitle = ResourceKey.For("bulk_create.options.drawer_title");

    /// <summary>The drawer's subtitle for a row not yet marked.</summary>
    public static readonly ResourceKey DrawerSubtitleNew = ResourceKey.For("bulk_create.options.drawer_subtitle_new");

    /// <summary>The drawer's subtitle for a previously marked row.</summary>
    public static readonly ResourceKey DrawerSubtitleEdit = ResourceKey.For("bulk_create.options.drawer_subtitle_edit");

    /// <summary>The link that adds another option.</summary>
    public static readonly ResourceKey DrawerAddAnother = ResourceKey.For("bulk_create.options.drawer_add_another");

    /// <summary>The lead before the add-another link.</summary>
    public static readonly ResourceKey DrawerMore = ResourceKey.For("bulk_create.options.drawer_more");

    /// <summary>The drawer's count of the products the card gives.</summary>
    public static readonly ResourceKey DrawerCardCount = ResourceKey.For("bulk_create.options.drawer_card_count");

    /// <summary>Adding a value, and the text when adding one is denied.</summary>
    public static readonly ResourceKey DrawerAddValue = ResourceKey.For("bulk_create.options.drawer_add_value");
    /// <summary>
    /// The text shown when adding a value is denied, apart from the DrawerAddValue action label.
    /// </summary>
    public static readonly ResourceKey DrawerAddValueDenied = ResourceKey.For("bulk_create.options.drawer_add_value_denied");

    /// <summary>The action that removes an attribute.</summary>
    public static readonly ResourceKey DrawerRemoveAttribute =
        ResourceKey.For("bulk_create.options.drawer_remove_attribute");

    /// <summary>The breakdown's line ("will be made").</summary>
    public static readonly ResourceKey DrawerWillBeMade = ResourceKey.For("bulk_create.options.drawer_will_be_made");

    /// <summary>The breakdown's heading.</summary>
    public static readonly ResourceKey DrawerBreakdown = ResourceKey.For("bulk_create.options.drawer_breakdown");

    /// <summary>The breakdown's line for what will be left out.</summary>
    public static readonly ResourceKey DrawerLeftOut = ResourceKey.For("bulk_create.options.drawer_left_out");

    /// <summary>The drawer's rows heading.</summary>
    public static readonly ResourceKey DrawerRowsHeader = ResourceKey.For("bulk_create.options.drawer_rows_header");

    /// <summary>The drawer's "SKU from" label.</summary>
    public static readonly ResourceKey DrawerSkuFrom = ResourceKey.For("bulk_create.options.drawer_sku_from");

    /// <summary>The drawer's footnote.</summary>
    public static readonly ResourceKey DrawerFootnote = ResourceKey.For("bulk_create.options.drawer_footnote");

    /// <summary>The action that gives barcodes the sheet did not carry.</summary>
    public static readonly ResourceKey DrawerGiveBarcodes = ResourceKey.For("bulk_create.options.drawer_give_barcodes");

    /// <summary>The drawer's make button.</summary>
    public static readonly ResourceKey DrawerMake = ResourceKey.For("bulk_create.options.drawer_make");

    /// <summary>The drawer's apply button.</summary>
    public static readonly ResourceKey DrawerApply = ResourceKey.For("bulk_create.options.drawer_apply");

    /// <summary>The drawer's cancel button.</summary>
    public static readonly ResourceKey DrawerCancel = ResourceKey.For("bulk_create.options.drawer_cancel");

    /// <summary>The drawer's close link.</summary>
    public static readonly ResourceKey DrawerClose = ResourceKey.For("bulk_create.options.drawer_close");

    /// <summary>The summary in edit mode.</summary>
    public static readonly ResourceKey DrawerEditSummary = ResourceKey.For("bulk_create.options.drawer_edit_summary");

    /// <summary>The rows header in edit mode.</summary>
    public static readonly ResourceKey DrawerEditRowsHeader = ResourceKey.For("bulk_create.options.drawer_edit_rows_header");

    /// <summary>The counts in edit mode.</summary>
    public static readonly ResourceKey DrawerEditCounts = ResourceKey.For("bulk_create.options.drawer_edit_counts");

    /// <summary>The new row's line.</summary>
    public static readonly ResourceKey DrawerNewRow = ResourceKey.For("bulk_create.options.drawer_new_row");

    /// <summary>The question asked before values are removed, and its two answers.</summary>
    public static readonly ResourceKey DrawerRemoveQuestionTitle = ResourceKey.For("bulk_create.options.drawer_remove_question_title");
    /// <summary>
    /// The question's body. DrawerKeepValues and DrawerRemoveAdd below are its two answers.
    /// </summary>
    public static readonly ResourceKey DrawerRemoveQuestionBody = ResourceKey.For("bulk_create.options.drawer_remove_question_body");
    /// <summary>
    /// The answer that keeps the values.
    /// </summary>
    public static readonly ResourceKey DrawerKeepValues = ResourceKey.For("bulk_create.options.drawer_keep_values");
    /// <summary>
    /// The answer that removes the values and adds.
    /// </summary>
    public static readonly ResourceKey DrawerRemoveAdd = ResourceKey.For("bulk_create.options.drawer_remove_add");

    /// <summary>Said when a row reaches the limit of products one run can make.</summary>
    public static readonly ResourceKey DrawerLimit = ResourceKey.For("bulk_create.options.drawer_limit");

    /// <summary>Toast confirming the laid values ("{0} values kept, ready for the row").</summary>
    public static readonly ResourceKey DrawerLaidToast = ResourceKey.For("bulk_create.options.drawer_laid_toast");

    /// <summary>The breakdown's none-is-picked line.</summary>
    public static readonly ResourceKey DrawerBreakdownNone =
        ResourceKey.For("bulk_create.options.drawer_breakdown_none");

    /// <summary>The body row's new-value placeholder.</summary>
    public static readonly ResourceKey DrawerNewValuePlaceholder =
        ResourceKey.For("bulk_create.options.drawer_new_value_placeholder");

    /// <summary>The action that leaves a row out.</summary>
    public static readonly ResourceKey DrawerRowLeaveOut = ResourceKey.For("bulk_create.options.drawer_row_leave_out");

    /// <summary>The action that puts a left-out row back.</summary>
    public static readonly ResourceKey DrawerPutBack = ResourceKey.For("bulk_create.options.drawer_put_back");

    // ---- the review's reading of the choices -----------------------------------

    /// <summary>The review's column headers, price range and ready line.</summary>
    public static readonly ResourceKey ReviewColumnProduct = ResourceKey.For("bulk_create.review.column_product");
    /// <summary>
    /// Price, stock and cost are the review's column headers after ReviewColumnProduct.
    /// ReviewColumnOptions further down is a separate header.
    /// </summary>
    public static readonly ResourceKey ReviewColumnPrice = ResourceKey.For("bulk_create.review.column_price");
    /// <summary>
    /// The review's stock column header.
    /// </summary>
    public static readonly ResourceKey ReviewColumnStock = ResourceKey.For("bulk_create.review.column_stock");
    /// <summary>
    /// The review's cost column header.
    /// </summary>
    public static readonly ResourceKey ReviewColumnCost = ResourceKey.For("bulk_create.review.column_cost");
    /// <summary>
    /// The price range is the text for the span of prices, used where a family's products differ in
    /// price.
    /// </summary>
    public static readonly ResourceKey ReviewPriceRange = ResourceKey.For("bulk_create.review.price_range");
    /// <summary>
    /// The ready line read when options were chosen.
    /// </summary>
    public static readonly ResourceKey ReviewReadyWithOptions = ResourceKey.For("bulk_create.review.ready_with_options");

    /// <summary>The review column's options header.</summary>
    public static readonly ResourceKey ReviewColumnOptions = ResourceKey.For("bulk_create.review.column_options");

    /// <summary>The badge on rows that stay their own products.</summary>
    public static readonly ResourceKey ReviewTheirOwnRows = ResourceKey.For("bulk_create.review.their_own_rows");

    /// <summary>The grouping sentence's per-group line.</summary>
    public static readonly ResourceKey ReviewGroupIn = ResourceKey.For("bulk_create.review.group_in");

    /// <summary>The grouping sentence's shortening beyond it.</summary>
    public static readonly ResourceKey ReviewAndMore = ResourceKey.For("bulk_create.review.and_more");

    /// <summary>A family's waiting line in the grouping sentence.</summary>
    public static readonly ResourceKey ReviewFamilyWaits = ResourceKey.For("bulk_create.review.family_waits");

    /// <summary>A left-out line in the grouping sentence.</summary>
    public static readonly ResourceKey ReviewLeaveOut = ResourceKey.For("bulk_create.review.leave_out");

    /// <summary>The review's new values line.</summary>
    public static readonly ResourceKey ReviewNewValues = ResourceKey.For("bulk_create.review.new_values");

    /// <summary>The review's new values line when options are on.</summary>
    public static readonly ResourceKey ReviewNewValuesOptions = ResourceKey.For("bulk_create.review.new_values_options");

    /// <summary>The review's barcodes header.</summary>
    public static readonly ResourceKey ReviewBarcodes = ResourceKey.For("bulk_create.review.barcodes");

    /// <summary>The review's grouping sentence for families.</summary>
    public static readonly ResourceKey ReviewSentenceFamilies = ResourceKey.For("bulk_create.review.sentence_families");

    // ---- the result ---------------------------------------------------------------

    /// <summary>"{0} made with {1}", the result's family line when options were chosen.</summary>
    public static readonly ResourceKey ResultMadeWithOptions = ResourceKey.For("bulk_create.result.made_with_options");

    /// <summary>One family's line in the result.</summary>
    public static readonly ResourceKey ResultFamilyLine = ResourceKey.For("bulk_create.result.family_line");

    /// <summary>The result's barcode count.</summary>
    public static readonly ResourceKey ResultBarcodes = ResourceKey.For("bulk_create.result.barcodes");

    /// <summary>The result's new values line.</summary>
    public static readonly ResourceKey ResultNewValues = ResourceKey.For("bulk_create.result.new_values");

    /// <summary>The result's line for a family this run left out.</summary>
    public static readonly ResourceKey ResultFamilyLeftOut = ResourceKey.For("bulk_create.result.family_left_out");
}
