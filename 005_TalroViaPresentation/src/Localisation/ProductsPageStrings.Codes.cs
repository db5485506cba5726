/*
 * Holds one static read-only ResourceKey for each piece of text on the products screens, each
 * built by passing a fixed dotted string to ResourceKey.For. Every string starts with products,
 * then a section segment such as list, status, page, archive, history, packs or pricing, and ends
 * with a snake_case suffix; two keys sit under products.image and three directly under
 * products.page. The class's static initializer creates all fields together, in the order written,
 * no later than the first read of any of them, and callers only read them. Source order mostly
 * follows the sections, but keys with the page segment appear in three separate runs.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Being static, the class has no instances and no state beyond these fields. Each field is
/// assigned once during type initialization, and readonly stops any later reassignment of the
/// field. If ResourceKey.For throws for any one string, the whole type initializer fails. From then
/// on, every read of any field in this class throws TypeInitializationException, not only the read
/// of the key whose string caused the failure. Each initializer depends on nothing but its own
/// literal, so moving a line changes only the order in which For is called.
/// </summary>
public static class ProductsPageStringKeys
{
    /// <summary>
    /// The list-section keys start here. Every string down to ShowAllOptions, plus ExportTitle
    /// further down, begins products.page.list. followed by a suffix. The suffix usually mirrors
    /// the field name in snake case, so SearchPlaceholder pairs with search_placeholder. That
    /// pairing is kept by hand, not derived, so renaming a field leaves its string untouched, and
    /// editing a string changes what that field holds while the field name stays the same.
    /// </summary>
    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("products.page.list.search_placeholder");
    public static readonly ResourceKey SearchName = ResourceKey.For("products.page.list.search_name");
    public static readonly ResourceKey Filters = ResourceKey.For("products.page.list.filters");
    public static readonly ResourceKey NewProduct = ResourceKey.For("products.page.list.new_product");
    /// <summary>
    /// The suffix chips_name (plural) is kept apart from the six chip_ suffixes that follow,
    /// all/incomplete/no_barcode/no_category/not_sold/archived. A search for "list.chip_" therefore
    /// finds the six chip keys but not this one. HistoryChipsName further down has the same suffix
    /// under the history segment, so the two strings differ and editing one family does not touch
    /// the other.
    /// </summary>
    public static readonly ResourceKey ChipsName = ResourceKey.For("products.page.list.chips_name");
    public static readonly ResourceKey ChipAll = ResourceKey.For("products.page.list.chip_all");
    public static readonly ResourceKey ChipIncomplete = ResourceKey.For("products.page.list.chip_incomplete");
    public static readonly ResourceKey ChipNoBarcode = ResourceKey.For("products.page.list.chip_no_barcode");
    public static readonly ResourceKey ChipNoCategory = ResourceKey.For("products.page.list.chip_no_category");
    public static readonly ResourceKey ChipNotSold = ResourceKey.For("products.page.list.chip_not_sold");
    public static readonly ResourceKey ChipArchived = ResourceKey.For("products.page.list.chip_archived");
    /// <summary>
    /// The three filter_ keys name the filter kinds, and the two filter_any_ keys below pair with
    /// category and brand only. Stock has no filter_any_ key; its "any" choice is StockAny, with
    /// suffix stock_any, among the four stock_ keys that follow.
    /// </summary>
    public static readonly ResourceKey FilterCategory = ResourceKey.For("products.page.list.filter_category");
    public static readonly ResourceKey FilterBrand = ResourceKey.For("products.page.list.filter_brand");
    public static readonly ResourceKey FilterStock = ResourceKey.For("products.page.list.filter_stock");
    public static readonly ResourceKey FilterClearAll = ResourceKey.For("products.page.list.filter_clear_all");
    public static readonly ResourceKey FilterAnyCategory = ResourceKey.For("products.page.list.filter_any_category");
    public static readonly ResourceKey FilterAnyBrand = ResourceKey.For("products.page.list.filter_any_brand");
    /// <summary>
    /// These four stock_ keys live under the list segment. StatusLow and StatusOut further down
    /// have suffixes low and out under the status segment, so the two low/out sets are distinct
    /// strings and changing one does not change the other.
    /// </summary>
    public static readonly ResourceKey StockAny = ResourceKey.For("products.page.list.stock_any");
    public static readonly ResourceKey StockInStock = ResourceKey.For("products.page.list.stock_in_stock");
    public static readonly ResourceKey StockLow = ResourceKey.For("products.page.list.stock_low");
    public static readonly ResourceKey StockOut = ResourceKey.For("products.page.list.stock_out");
    /// <summary>
    /// FilterSearched and FilterSeparator keep the filter_ suffix prefix, so a prefix search for
    /// "list.filter_" returns these two along with the filter kinds, the clear-all key and the two
    /// any-keys above: eight strings in all.
    /// </summary>
    public static readonly ResourceKey FilterSearched = ResourceKey.For("products.page.list.filter_searched");
    public static readonly ResourceKey FilterSeparator = ResourceKey.For("products.page.list.filter_separator");
    /// <summary>
    /// The column_ keys run through ColumnSelect. ColumnSku follows SelectAllCapped, away from the
    /// other columns, but a field's position has no effect on the string it receives. A search for
    /// "list.column_" finds eight keys, including column_sku.
    /// </summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("products.page.list.column_product");
    public static readonly ResourceKey ColumnCategory = ResourceKey.For("products.page.list.column_category");
    public static readonly ResourceKey ColumnUnit = ResourceKey.For("products.page.list.column_unit");
    public static readonly ResourceKey ColumnPrice = ResourceKey.For("products.page.list.column_price");
    public static readonly ResourceKey ColumnOnHand = ResourceKey.For("products.page.list.column_on_hand");
    public static readonly ResourceKey ColumnStatus = ResourceKey.For("products.page.list.column_status");
    public static readonly ResourceKey ColumnCreated = ResourceKey.For("products.page.list.column_created");
    public static readonly ResourceKey ColumnSelect = ResourceKey.For("products.page.list.column_select");
    /// <summary>
    /// SelectAllCapped keeps the suffix select_all_capped. It has no column_ part even though it
    /// sits in the middle of the column keys.
    /// </summary>
    public static readonly ResourceKey SelectAllCapped = ResourceKey.For("products.page.list.select_all_capped");
    public static readonly ResourceKey ColumnSku = ResourceKey.For("products.page.list.column_sku");
    public static readonly ResourceKey RowsCaption = ResourceKey.For("products.page.list.rows_caption");
    /// <summary>
    /// Four of the five empty-state keys share the empty_ suffix prefix. EmptyAction is the fifth
    /// and also starts empty_, so a search for "list.empty_" returns all five: filtered, heading,
    /// text, counter and action.
    /// </summary>
    public static readonly ResourceKey EmptyFiltered = ResourceKey.For("products.page.list.empty_filtered");
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("products.page.list.empty_heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("products.page.list.empty_text");
    public static readonly ResourceKey EmptyCounter = ResourceKey.For("products.page.list.empty_counter");
    public static readonly ResourceKey EmptyAction = ResourceKey.For("products.page.list.empty_action");
    /// <summary>
    /// ListRefused is one of the cases where the field name and suffix differ. The field carries a
    /// List prefix, but its string ends in list.refused, not list.list_refused. Anyone searching by
    /// a suffix guessed from a field name should search by the literal instead.
    /// </summary>
    public static readonly ResourceKey SearchTruncated = ResourceKey.For("products.page.list.search_truncated");
    public static readonly ResourceKey ListRefused = ResourceKey.For("products.page.list.refused");
    /// <summary>
    /// The no_ keys (sku, category, price) and the two that follow, price_range and category_path,
    /// all sit under list. The suffix category_path appears again under the pricing segment as
    /// PricingCategoryPath, and the two are separate strings.
    /// </summary>
    public static readonly ResourceKey NoSku = ResourceKey.For("products.page.list.no_sku");
    public static readonly ResourceKey NoCategory = ResourceKey.For("products.page.list.no_category");
    public static readonly ResourceKey NoPrice = ResourceKey.For("products.page.list.no_price");
    public static readonly ResourceKey PriceRange = ResourceKey.For("products.page.list.price_range");
    public static readonly ResourceKey CategoryPath = ResourceKey.For("products.page.list.category_path");
    public static readonly ResourceKey ParentDetail = ResourceKey.For("products.page.list.parent_detail");
    /// <summary>
    /// The show_ keys form one set. show_label comes first, then grouped, all_rows and main_only.
    /// ShowAllOptions, further down, also uses show_ but ends in all_options, so a search for
    /// "list.show_" finds five keys, not four.
    /// </summary>
    public static readonly ResourceKey ShowLabel = ResourceKey.For("products.page.list.show_label");
    public static readonly ResourceKey ShowGrouped = ResourceKey.For("products.page.list.show_grouped");
    public static readonly ResourceKey ShowAllRows = ResourceKey.For("products.page.list.show_all_rows");
    public static readonly ResourceKey ShowMainOnly = ResourceKey.For("products.page.list.show_main_only");
    public static readonly ResourceKey SortedBestMatch = ResourceKey.For("products.page.list.sorted_best_match");
    /// <summary>
    /// OptionsShow and OptionsHide are the only show/hide pair in the list segment. OptionsMatch
    /// shares their options_ prefix, so the options_ family has three members here.
    /// </summary>
    public static readonly ResourceKey OptionsShow = ResourceKey.For("products.page.list.options_show");
    public static readonly ResourceKey OptionsHide = ResourceKey.For("products.page.list.options_hide");
    public static readonly ResourceKey OptionsMatch = ResourceKey.For("products.page.list.options_match");
    public static readonly ResourceKey ShowAllOptions = ResourceKey.For("products.page.list.show_all_options");
    /// <summary>
    /// The status segment holds exactly nine keys, written consecutively. Each field name starts
    /// with Status, which does not appear in the string. Suffixes range from single words, such as
    /// active, archived, low and out, to compounds such as still_needs, has_options, below_zero and
    /// expired_stock.
    /// </summary>
    public static readonly ResourceKey StatusActive = ResourceKey.For("products.page.status.active");
    public static readonly ResourceKey StatusArchived = ResourceKey.For("products.page.status.archived");
    public static readonly ResourceKey StatusIncomplete = ResourceKey.For("products.page.status.incomplete");
    public static readonly ResourceKey StatusStillNeeds = ResourceKey.For("products.page.status.still_needs");
    public static readonly ResourceKey StatusHasOptions = ResourceKey.For("products.page.status.has_options");
    public static readonly ResourceKey StatusLow = ResourceKey.For("products.page.status.low");
    public static readonly ResourceKey StatusOut = ResourceKey.For("products.page.status.out");
    public static readonly ResourceKey StatusBelowZero = ResourceKey.For("products.page.status.below_zero");
    public static readonly ResourceKey StatusExpiredStock = ResourceKey.For("products.page.status.expired_stock");

    /// <summary>
    /// ExportTitle sits after the status block, but its string is in the list segment. Grouping
    /// here is visual only and does not reflect which segment a key belongs to.
    /// </summary>
    public static readonly ResourceKey ExportTitle = ResourceKey.For("products.page.list.export_title");

    /// <summary>
    /// The page-segment keys start here. Their strings all begin products.page.page., where the
    /// second "page" is the section segment, so searching for "page.page." finds exactly these keys
    /// across their three runs. BackToProducts ends in back and NewProductTitle ends in new_title.
    /// These are two more names whose suffix is not the field name in snake case.
    /// </summary>
    public static readonly ResourceKey BackToProducts = ResourceKey.For("products.page.page.back");
    public static readonly ResourceKey NewProductTitle = ResourceKey.For("products.page.page.new_title");
    public static readonly ResourceKey SaveChanges = ResourceKey.For("products.page.page.save_changes");
    public static readonly ResourceKey SaveNew = ResourceKey.For("products.page.page.save_new");
    /// <summary>
    /// KeyEscape and KeyEnter both use the key_ suffix prefix and are the only two keys that do.
    /// </summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("products.page.page.key_escape");
    public static readonly ResourceKey KeyEnter = ResourceKey.For("products.page.page.key_enter");
    public static readonly ResourceKey NewNoticeLead = ResourceKey.For("products.page.page.new_notice_lead");
    public static readonly ResourceKey NewNoticeText = ResourceKey.For("products.page.page.new_notice_text");
    /// <summary>
    /// The six tab_ keys are listed together: general, pricing, variants, stock_tracking, warranty
    /// and history. TabStockTracking is the only one with a two-word suffix.
    /// </summary>
    public static readonly ResourceKey TabGeneral = ResourceKey.For("products.page.page.tab_general");
    public static readonly ResourceKey TabPricing = ResourceKey.For("products.page.page.tab_pricing");
    public static readonly ResourceKey TabVariants = ResourceKey.For("products.page.page.tab_variants");
    public static readonly ResourceKey TabStockTracking = ResourceKey.For("products.page.page.tab_stock_tracking");
    public static readonly ResourceKey TabWarranty = ResourceKey.For("products.page.page.tab_warranty");
    public static readonly ResourceKey TabHistory = ResourceKey.For("products.page.page.tab_history");
    /// <summary>
    /// The card_ suffix prefix is spread over several places. Five card keys are here,
    /// card_selling_price and card_cost come later, and card_group_prices, card_reorder,
    /// card_tracked, card_tracked_new, card_expiry_rules, card_warranty and card_opening_stock come
    /// further down. A full list of cards needs a search for "page.card_", not a look at one block.
    /// </summary>
    public static readonly ResourceKey CardBasics = ResourceKey.For("products.page.page.card_basics");
    public static readonly ResourceKey CardBelongs = ResourceKey.For("products.page.page.card_belongs");
    public static readonly ResourceKey CardBarcodes = ResourceKey.For("products.page.page.card_barcodes");
    public static readonly ResourceKey CardDescription = ResourceKey.For("products.page.page.card_description");
    public static readonly ResourceKey CardPharmacy = ResourceKey.For("products.page.page.card_pharmacy");
    /// <summary>
    /// The medicine_ keys run from here to MedicineListSeparator. Two electronics_ keys sit among
    /// them, and ElectronicsBlockedByMedicineDetails extends its neighbour's suffix with _details.
    /// Those two are the only electronics_ keys besides ElectronicsOptionsNote further down.
    /// </summary>
    public static readonly ResourceKey MedicineNote = ResourceKey.For("products.page.page.medicine_note");
    public static readonly ResourceKey MedicineTick = ResourceKey.For("products.page.page.medicine_tick");
    public static readonly ResourceKey MedicineTickMeaning = ResourceKey.For("products.page.page.medicine_tick_meaning");
    public static readonly ResourceKey MedicineUntickRefused = ResourceKey.For("products.page.page.medicine_untick_refused");
    public static readonly ResourceKey MedicineBlockedByElectronics = ResourceKey.For("products.page.page.medicine_blocked_by_electronics");
    public static readonly ResourceKey ElectronicsBlockedByMedicine = ResourceKey.For("products.page.page.electronics_blocked_by_medicine");
    public static readonly ResourceKey ElectronicsBlockedByMedicineDetails = ResourceKey.For("products.page.page.electronics_blocked_by_medicine_details");
    public static readonly ResourceKey MedicineAndSerialWarning = ResourceKey.For("products.page.page.medicine_and_serial_warning");
    public static readonly ResourceKey MedicineAndSerialRefused = ResourceKey.For("products.page.page.medicine_and_serial_refused");
    public static readonly ResourceKey MedicineStillEmpty = ResourceKey.For("products.page.page.medicine_still_empty");
    public static readonly ResourceKey MedicineListSeparator = ResourceKey.For("products.page.page.medicine_list_separator");
    /// <summary>
    /// Optional and PictureAndColour are single keys with no shared suffix prefix. They sit between
    /// the medicine run and the price hints.
    /// </summary>
    public static readonly ResourceKey Optional = ResourceKey.For("products.page.page.optional");
    public static readonly ResourceKey PictureAndColour = ResourceKey.For("products.page.page.picture_and_colour");
    /// <summary>
    /// PriceHintIncludes and PriceHintExcludes are a matched pair that differ only in the last word
    /// of the suffix. The pricing segment has its own tax-hint pairs under other suffixes, and
    /// these two strings are not shared with them.
    /// </summary>
    public static readonly ResourceKey PriceHintIncludes = ResourceKey.For("products.page.page.price_hint_includes");
    public static readonly ResourceKey PriceHintExcludes = ResourceKey.For("products.page.page.price_hint_excludes");
    /// <summary>
    /// The barcode_ keys of the page segment are split over three places: rule and placeholder
    /// here, count and capped below, and hint, pending, added, duplicate and random_failed in the
    /// third page run. The packs segment has its own barcode_ keys, which differ because their
    /// segment is packs.
    /// </summary>
    public static readonly ResourceKey BarcodeRule = ResourceKey.For("products.page.page.barcode_rule");
    public static readonly ResourceKey BarcodePlaceholder = ResourceKey.For("products.page.page.barcode_placeholder");
    public static readonly ResourceKey SkuHint = ResourceKey.For("products.page.page.sku_hint");
    /// <summary>
    /// CardSellingPrice and CardCost rejoin the card_ family spread across the page segment.
    /// ChangePrice, TaxSplit and the valued_cost pair that follow have no card_ prefix.
    /// </summary>
    public static readonly ResourceKey CardSellingPrice = ResourceKey.For("products.page.page.card_selling_price");
    public static readonly ResourceKey CardCost = ResourceKey.For("products.page.page.card_cost");
    public static readonly ResourceKey ChangePrice = ResourceKey.For("products.page.page.change_price");
    public static readonly ResourceKey TaxSplit = ResourceKey.For("products.page.page.tax_split");
    /// <summary>
    /// ValuedCost and ValuedCostHint are a label and hint pair whose suffixes differ only by the
    /// trailing _hint. PurchaseCostHint is a separate hint with no matching label key in this
    /// class.
    /// </summary>
    public static readonly ResourceKey ValuedCost = ResourceKey.For("products.page.page.valued_cost");
    public static readonly ResourceKey ValuedCostHint = ResourceKey.For("products.page.page.valued_cost_hint");
    public static readonly ResourceKey PurchaseCostHint = ResourceKey.For("products.page.page.purchase_cost_hint");
    /// <summary>
    /// The group_ keys run through GroupNoPercentage. GroupSetForGroup is the one whose field name
    /// adds words, ForGroup, that are not in its suffix group_set. GroupHeld and GroupHeldPercent
    /// share a stem with PackGroupHeld, but that one is under the packs segment.
    /// </summary>
    public static readonly ResourceKey CardGroupPrices = ResourceKey.For("products.page.page.card_group_prices");
    public static readonly ResourceKey GroupPricesNote = ResourceKey.For("products.page.page.group_prices_note");
    public static readonly ResourceKey GroupPricesLink = ResourceKey.For("products.page.page.group_prices_link");
    public static readonly ResourceKey GroupRetailName = ResourceKey.For("products.page.page.group_retail_name");
    public static readonly ResourceKey GroupRetail = ResourceKey.For("products.page.page.group_retail");
    public static readonly ResourceKey GroupSetForGroup = ResourceKey.For("products.page.page.group_set");
    public static readonly ResourceKey GroupPercentOff = ResourceKey.For("products.page.page.group_percent_off");
    public static readonly ResourceKey GroupWithTax = ResourceKey.For("products.page.page.group_with_tax");
    public static readonly ResourceKey GroupHeld = ResourceKey.For("products.page.page.group_held");
    public static readonly ResourceKey GroupHeldPercent = ResourceKey.For("products.page.page.group_held_percent");
    public static readonly ResourceKey GroupNoPercentage = ResourceKey.For("products.page.page.group_no_percentage");
    /// <summary>
    /// CardTrackedOnCreate pairs with the suffix card_tracked_new, not card_tracked_on_create. This
    /// is one more case where the field name and string were chosen separately.
    /// </summary>
    public static readonly ResourceKey CardReorder = ResourceKey.For("products.page.page.card_reorder");
    public static readonly ResourceKey CardTracked = ResourceKey.For("products.page.page.card_tracked");
    public static readonly ResourceKey CardTrackedOnCreate = ResourceKey.For("products.page.page.card_tracked_new");
    public static readonly ResourceKey CardExpiryRules = ResourceKey.For("products.page.page.card_expiry_rules");
    public static readonly ResourceKey CardWarranty = ResourceKey.For("products.page.page.card_warranty");
    public static readonly ResourceKey CardOpeningStock = ResourceKey.For("products.page.page.card_opening_stock");
    /// <summary>
    /// SerialTracked, the three _meaning keys and ElectronicsOptionsNote sit together. The meaning
    /// keys cover expiry, batch and serial, the same three kinds that later get their own slice_
    /// arithmetic keys.
    /// </summary>
    public static readonly ResourceKey SerialTracked = ResourceKey.For("products.page.page.serial_tracked");
    public static readonly ResourceKey ExpiryMeaning = ResourceKey.For("products.page.page.expiry_meaning");
    public static readonly ResourceKey BatchMeaning = ResourceKey.For("products.page.page.batch_meaning");
    public static readonly ResourceKey SerialMeaning = ResourceKey.For("products.page.page.serial_meaning");
    public static readonly ResourceKey ElectronicsOptionsNote = ResourceKey.For("products.page.page.electronics_options_note");
    /// <summary>
    /// SerialMovedText and SerialMovedLink are a text and link pair, in the same way as
    /// GroupPricesNote and GroupPricesLink above.
    /// </summary>
    public static readonly ResourceKey SerialMovedText = ResourceKey.For("products.page.page.serial_moved_text");
    public static readonly ResourceKey SerialMovedLink = ResourceKey.For("products.page.page.serial_moved_link");
    /// <summary>
    /// BarcodeCount and BarcodeCapped are the middle run of the page-segment barcode_ keys,
    /// separated from barcode_rule by the serial and tracking keys.
    /// </summary>
    public static readonly ResourceKey BarcodeCount = ResourceKey.For("products.page.page.barcode_count");
    public static readonly ResourceKey BarcodeCapped = ResourceKey.For("products.page.page.barcode_capped");
    public static readonly ResourceKey PictureHintNone = ResourceKey.For("products.page.page.picture_hint_none");
    /// <summary>
    /// The tracked_ keys name one locked state and a lead and body pair for choose_now.
    /// </summary>
    public static readonly ResourceKey TrackedLocked = ResourceKey.For("products.page.page.tracked_locked");
    public static readonly ResourceKey TrackedChooseNowLead = ResourceKey.For("products.page.page.tracked_choose_now_lead");
    public static readonly ResourceKey TrackedChooseNow = ResourceKey.For("products.page.page.tracked_choose_now");
    /// <summary>
    /// OpeningStockText and OpeningStockNote go with CardOpeningStock above and share the
    /// opening_stock stem.
    /// </summary>
    public static readonly ResourceKey OpeningStockText = ResourceKey.For("products.page.page.opening_stock_text");
    public static readonly ResourceKey OpeningStockNote = ResourceKey.For("products.page.page.opening_stock_note");
    /// <summary>
    /// ManageOptions, the three link_ keys and the three action_ keys are listed as one group. The
    /// link_ suffixes (stock_on_hand, batches, devices) and action_ suffixes (adjust, write_off,
    /// add_serials) have three members each.
    /// </summary>
    public static readonly ResourceKey ManageOptions = ResourceKey.For("products.page.page.manage_options");
    public static readonly ResourceKey LinkStockOnHand = ResourceKey.For("products.page.page.link_stock_on_hand");
    public static readonly ResourceKey LinkBatches = ResourceKey.For("products.page.page.link_batches");
    public static readonly ResourceKey LinkDevices = ResourceKey.For("products.page.page.link_devices");
    public static readonly ResourceKey ActionAdjust = ResourceKey.For("products.page.page.action_adjust");
    public static readonly ResourceKey ActionWriteOff = ResourceKey.For("products.page.page.action_write_off");
    public static readonly ResourceKey ActionAddSerials = ResourceKey.For("products.page.page.action_add_serials");
    /// <summary>
    /// The slice_ family is the largest run in the page segment and continues through
    /// SliceSoldFirst. Its column keys use slice_column_, and a search for that prefix finds
    /// eleven: expires, batch, imei, on_hand, status, received, state, sold, warranty_until, where
    /// and one more. SliceOnHand and SliceColumnOnHand are separate keys whose suffixes differ only
    /// by column_.
    /// </summary>
    public static readonly ResourceKey SliceFootnote = ResourceKey.For("products.page.page.slice_footnote");
    public static readonly ResourceKey SliceStock = ResourceKey.For("products.page.page.slice_stock");
    public static readonly ResourceKey SliceByExpiry = ResourceKey.For("products.page.page.slice_by_expiry");
    public static readonly ResourceKey SliceByBatch = ResourceKey.For("products.page.page.slice_by_batch");
    public static readonly ResourceKey SliceUnits = ResourceKey.For("products.page.page.slice_units");
    public static readonly ResourceKey SliceOnHand = ResourceKey.For("products.page.page.slice_on_hand");
    public static readonly ResourceKey SliceColumnExpires = ResourceKey.For("products.page.page.slice_column_expires");
    public static readonly ResourceKey SliceColumnBatch = ResourceKey.For("products.page.page.slice_column_batch");
    public static readonly ResourceKey SliceColumnImei = ResourceKey.For("products.page.page.slice_column_imei");
    public static readonly ResourceKey SliceColumnOnHand = ResourceKey.For("products.page.page.slice_column_on_hand");
    public static readonly ResourceKey SliceColumnStatus = ResourceKey.For("products.page.page.slice_column_status");
    public static readonly ResourceKey SliceColumnReceived = ResourceKey.For("products.page.page.slice_column_received");
    public static readonly ResourceKey SliceColumnState = ResourceKey.For("products.page.page.slice_column_state");
    public static readonly ResourceKey SliceColumnSold = ResourceKey.For("products.page.page.slice_column_sold");
    public static readonly ResourceKey SliceColumnWarrantyUntil = ResourceKey.For("products.page.page.slice_column_warranty_until");
    /// <summary>
    /// SerialSoldOn sits between two slice_column_ keys, but its suffix is serial_sold_on. A search
    /// for "slice_column_" skips it and one for "page.serial_" includes it.
    /// </summary>
    public static readonly ResourceKey SerialSoldOn = ResourceKey.For("products.page.page.serial_sold_on");
    public static readonly ResourceKey SliceColumnWhere = ResourceKey.For("products.page.page.slice_column_where");
    /// <summary>
    /// The three _arithmetic keys match the expiry, batch and serial kinds named by the _meaning
    /// keys, one per kind. SlicePlus follows them and has its own suffix.
    /// </summary>
    public static readonly ResourceKey SliceExpiryArithmetic = ResourceKey.For("products.page.page.slice_expiry_arithmetic");
    public static readonly ResourceKey SliceBatchArithmetic = ResourceKey.For("products.page.page.slice_batch_arithmetic");
    public static readonly ResourceKey SliceSerialArithmetic = ResourceKey.For("products.page.page.slice_serial_arithmetic");
    public static readonly ResourceKey SlicePlus = ResourceKey.For("products.page.page.slice_plus");
    /// <summary>
    /// Fresh, near_expiry, expired and no_date form the four expiry states. SliceSoldFirst ends the
    /// slice_ run.
    /// </summary>
    public static readonly ResourceKey SliceFresh = ResourceKey.For("products.page.page.slice_fresh");
    public static readonly ResourceKey SliceNearExpiry = ResourceKey.For("products.page.page.slice_near_expiry");
    public static readonly ResourceKey SliceExpired = ResourceKey.For("products.page.page.slice_expired");
    public static readonly ResourceKey SliceNoDate = ResourceKey.For("products.page.page.slice_no_date");
    public static readonly ResourceKey SliceSoldFirst = ResourceKey.For("products.page.page.slice_sold_first");
    /// <summary>
    /// The serial state keys go back to the serial_ suffix prefix: in_stock, sold, to_check,
    /// no_value and written_off, five in all. Together with serial_tracked, serial_meaning,
    /// serial_moved_text, serial_moved_link and serial_sold_on above, a search for "page.serial_"
    /// returns ten strings.
    /// </summary>
    public static readonly ResourceKey SerialInStock = ResourceKey.For("products.page.page.serial_in_stock");
    public static readonly ResourceKey SerialSold = ResourceKey.For("products.page.page.serial_sold");
    public static readonly ResourceKey SerialToCheck = ResourceKey.For("products.page.page.serial_to_check");
    public static readonly ResourceKey SerialNoValue = ResourceKey.For("products.page.page.serial_no_value");
    public static readonly ResourceKey SerialWrittenOff = ResourceKey.For("products.page.page.serial_written_off");
    /// <summary>
    /// The archive segment has exactly seven keys, all written here. ArchiveStock and
    /// ArchiveStockValue differ only by the trailing _value, and ArchiveKeep and ArchiveConfirm are
    /// the two last suffixes, keep and confirm.
    /// </summary>
    public static readonly ResourceKey ArchiveTitle = ResourceKey.For("products.page.archive.title");
    public static readonly ResourceKey ArchiveStock = ResourceKey.For("products.page.archive.stock");
    public static readonly ResourceKey ArchiveStockValue = ResourceKey.For("products.page.archive.stock_value");
    public static readonly ResourceKey ArchiveOptions = ResourceKey.For("products.page.archive.options");
    public static readonly ResourceKey ArchiveConsequence = ResourceKey.For("products.page.archive.consequence");
    public static readonly ResourceKey ArchiveKeep = ResourceKey.For("products.page.archive.keep");
    public static readonly ResourceKey ArchiveConfirm = ResourceKey.For("products.page.archive.confirm");
    /// <summary>
    /// The history segment runs to HistoryRefused. HistoryPerformance is its only key with neither
    /// a tile_, chip_, column_ nor kind_ suffix prefix other than none, empty, footnote, more,
    /// price_change and the two permission or refused keys.
    /// </summary>
    public static readonly ResourceKey HistoryPerformance = ResourceKey.For("products.page.history.performance");
    /// <summary>
    /// The tile_ keys come in base and detail pairs for units_sold and revenue. tile_profit has
    /// three variants, margin, no_permission and none, and tile_last_sold has one, never, so the
    /// tile_ prefix gives nine strings.
    /// </summary>
    public static readonly ResourceKey TileUnitsSold = ResourceKey.For("products.page.history.tile_units_sold");
    public static readonly ResourceKey TileUnitsSoldDetail = ResourceKey.For("products.page.history.tile_units_sold_detail");
    public static readonly ResourceKey TileRevenue = ResourceKey.For("products.page.history.tile_revenue");
    public static readonly ResourceKey TileRevenueDetail = ResourceKey.For("products.page.history.tile_revenue_detail");
    public static readonly ResourceKey TileProfit = ResourceKey.For("products.page.history.tile_profit");
    public static readonly ResourceKey TileProfitMargin = ResourceKey.For("products.page.history.tile_profit_margin");
    public static readonly ResourceKey TileProfitNoPermission = ResourceKey.For("products.page.history.tile_profit_no_permission");
    public static readonly ResourceKey TileProfitNone = ResourceKey.For("products.page.history.tile_profit_none");
    public static readonly ResourceKey TileLastSold = ResourceKey.For("products.page.history.tile_last_sold");
    public static readonly ResourceKey TileLastSoldNever = ResourceKey.For("products.page.history.tile_last_sold_never");
    /// <summary>
    /// The history chip keys repeat the chips_name and chip_all shape of the list segment under a
    /// different segment, so they never match the list strings. price_and_cost and price are
    /// separate chips whose suffixes share the price stem.
    /// </summary>
    public static readonly ResourceKey HistoryChipsName = ResourceKey.For("products.page.history.chips_name");
    public static readonly ResourceKey HistoryChipAll = ResourceKey.For("products.page.history.chip_all");
    public static readonly ResourceKey HistoryChipSales = ResourceKey.For("products.page.history.chip_sales");
    public static readonly ResourceKey HistoryChipPurchases = ResourceKey.For("products.page.history.chip_purchases");
    public static readonly ResourceKey HistoryChipReturns = ResourceKey.For("products.page.history.chip_returns");
    public static readonly ResourceKey HistoryChipAdjustments = ResourceKey.For("products.page.history.chip_adjustments");
    public static readonly ResourceKey HistoryChipPriceAndCost = ResourceKey.For("products.page.history.chip_price_and_cost");
    public static readonly ResourceKey HistoryChipPrice = ResourceKey.For("products.page.history.chip_price");
    /// <summary>
    /// The six history column_ keys share their suffix prefix with the list columns, but the
    /// segment keeps them apart: history.column_when is not list.column_anything.
    /// </summary>
    public static readonly ResourceKey HistoryColumnWhen = ResourceKey.For("products.page.history.column_when");
    public static readonly ResourceKey HistoryColumnWhat = ResourceKey.For("products.page.history.column_what");
    public static readonly ResourceKey HistoryColumnDocument = ResourceKey.For("products.page.history.column_document");
    public static readonly ResourceKey HistoryColumnStock = ResourceKey.For("products.page.history.column_stock");
    public static readonly ResourceKey HistoryColumnBy = ResourceKey.For("products.page.history.column_by");
    public static readonly ResourceKey HistoryColumnDetail = ResourceKey.For("products.page.history.column_detail");
    /// <summary>
    /// The four kind_ keys name price, cost, minimum and mrp. HistoryPriceChange comes next and has
    /// the unrelated suffix price_change.
    /// </summary>
    public static readonly ResourceKey HistoryKindPrice = ResourceKey.For("products.page.history.kind_price");
    public static readonly ResourceKey HistoryKindCost = ResourceKey.For("products.page.history.kind_cost");
    public static readonly ResourceKey HistoryKindMinimum = ResourceKey.For("products.page.history.kind_minimum");
    public static readonly ResourceKey HistoryKindMrp = ResourceKey.For("products.page.history.kind_mrp");
    public static readonly ResourceKey HistoryPriceChange = ResourceKey.For("products.page.history.price_change");
    public static readonly ResourceKey HistoryNone = ResourceKey.For("products.page.history.none");
    /// <summary>
    /// HistoryEmpty and HistoryNone are different strings, none and empty. HistoryFootnote and
    /// HistoryFootnoteOldest differ only by the trailing _oldest.
    /// </summary>
    public static readonly ResourceKey HistoryEmpty = ResourceKey.For("products.page.history.empty");
    public static readonly ResourceKey HistoryFootnote = ResourceKey.For("products.page.history.footnote");
    public static readonly ResourceKey HistoryFootnoteOldest = ResourceKey.For("products.page.history.footnote_oldest");
    public static readonly ResourceKey HistoryMore = ResourceKey.For("products.page.history.more");
    /// <summary>
    /// The last two history keys name a missing-permission case for movements and a refused case.
    /// The list and history segments each have their own refused suffix.
    /// </summary>
    public static readonly ResourceKey HistoryNoMovementsPermission = ResourceKey.For("products.page.history.no_movements_permission");
    public static readonly ResourceKey HistoryRefused = ResourceKey.For("products.page.history.refused");

    /// <summary>
    /// The second page-segment run starts here, after the archive and history sections. LastEdited
    /// and Required use the products.page.page. prefix like the first run, so their section comes
    /// from the string, not from where the field is written.
    /// </summary>
    public static readonly ResourceKey LastEdited = ResourceKey.For("products.page.page.last_edited");
    public static readonly ResourceKey Required = ResourceKey.For("products.page.page.required");
    /// <summary>
    /// The six bar_ keys name the states unsaved, not_saved, unsaved_changes, new_product, clean
    /// and attention. The packs segment has its own bar_ keys, which differ because of the segment.
    /// </summary>
    public static readonly ResourceKey BarUnsaved = ResourceKey.For("products.page.page.bar_unsaved");
    public static readonly ResourceKey BarNotSaved = ResourceKey.For("products.page.page.bar_not_saved");
    public static readonly ResourceKey BarUnsavedChanges = ResourceKey.For("products.page.page.bar_unsaved_changes");
    public static readonly ResourceKey BarNewProduct = ResourceKey.For("products.page.page.bar_new_product");
    public static readonly ResourceKey BarClean = ResourceKey.For("products.page.page.bar_clean");
    public static readonly ResourceKey BarAttention = ResourceKey.For("products.page.page.bar_attention");
    /// <summary>
    /// ErrorsTitle heads three error_ keys (name, price, unit), and each of these has a matching
    /// field_…_required key just below. The two sets cover the same three fields with separate
    /// strings.
    /// </summary>
    public static readonly ResourceKey ErrorsTitle = ResourceKey.For("products.page.page.errors_title");
    public static readonly ResourceKey ErrorNameEmpty = ResourceKey.For("products.page.page.error_name_empty");
    public static readonly ResourceKey ErrorPriceEmpty = ResourceKey.For("products.page.page.error_price_empty");
    public static readonly ResourceKey ErrorUnitEmpty = ResourceKey.For("products.page.page.error_unit_empty");
    public static readonly ResourceKey FieldNameRequired = ResourceKey.For("products.page.page.field_name_required");
    public static readonly ResourceKey FieldPriceRequired = ResourceKey.For("products.page.page.field_price_required");
    public static readonly ResourceKey FieldUnitRequired = ResourceKey.For("products.page.page.field_unit_required");
    /// <summary>
    /// The leave_ keys include two question variants, edit and new, which differ only in their last
    /// word. The rest are title, consequence, discard and keep.
    /// </summary>
    public static readonly ResourceKey LeaveTitle = ResourceKey.For("products.page.page.leave_title");
    public static readonly ResourceKey LeaveQuestionEdit = ResourceKey.For("products.page.page.leave_question_edit");
    public static readonly ResourceKey LeaveQuestionNew = ResourceKey.For("products.page.page.leave_question_new");
    public static readonly ResourceKey LeaveConsequence = ResourceKey.For("products.page.page.leave_consequence");
    public static readonly ResourceKey LeaveDiscard = ResourceKey.For("products.page.page.leave_discard");
    public static readonly ResourceKey LeaveKeep = ResourceKey.For("products.page.page.leave_keep");
    /// <summary>
    /// The four tags_ keys close this run: bad_character, none, add and entry_name.
    /// </summary>
    public static readonly ResourceKey TagsBadCharacter = ResourceKey.For("products.page.page.tags_bad_character");
    public static readonly ResourceKey TagsNone = ResourceKey.For("products.page.page.tags_none");
    public static readonly ResourceKey TagsAdd = ResourceKey.For("products.page.page.tags_add");
    public static readonly ResourceKey TagsEntryName = ResourceKey.For("products.page.page.tags_entry_name");

    /// <summary>
    /// These two keys are the only ones under products.image. They have no page segment, so a
    /// search for "products.page." misses them even though their field names begin with Picture
    /// like PictureAndColour and PictureHintNone.
    /// </summary>
    public static readonly ResourceKey PictureWaiting = ResourceKey.For("products.image.waiting");
    public static readonly ResourceKey PictureMasterOnly = ResourceKey.For("products.image.master_only");

    /// <summary>
    /// The third and last page-segment run holds the remaining barcode_ keys and two _new keys.
    /// BarcodeDuplicate and BarcodeRandomFailed end the page-segment barcode family.
    /// </summary>
    public static readonly ResourceKey BarcodeHint = ResourceKey.For("products.page.page.barcode_hint");
    public static readonly ResourceKey BarcodePending = ResourceKey.For("products.page.page.barcode_pending");
    public static readonly ResourceKey BarcodeAdded = ResourceKey.For("products.page.page.barcode_added");
    public static readonly ResourceKey BarcodeDuplicate = ResourceKey.For("products.page.page.barcode_duplicate");
    public static readonly ResourceKey BarcodeRandomFailed = ResourceKey.For("products.page.page.barcode_random_failed");
    /// <summary>
    /// HistoryNew and VariantsNew live under the page segment, not under history. Their suffixes
    /// history_new and variants_new both end in _new.
    /// </summary>
    public static readonly ResourceKey HistoryNew = ResourceKey.For("products.page.page.history_new");
    public static readonly ResourceKey VariantsNew = ResourceKey.For("products.page.page.variants_new");

    /// <summary>
    /// The packs segment starts here and continues, apart from three unsegmented keys, through
    /// PackVerdictUnknown, then again from PackPricingTitle to PackStockFootnote. Most field names
    /// start with Pack, which does not appear in the suffix.
    /// </summary>
    public static readonly ResourceKey PackCardTitle = ResourceKey.For("products.page.packs.card_title");
    public static readonly ResourceKey PackCardPill = ResourceKey.For("products.page.packs.card_pill");
    public static readonly ResourceKey PackStartTitle = ResourceKey.For("products.page.packs.start_title");
    public static readonly ResourceKey PackStartText = ResourceKey.For("products.page.packs.start_text");
    public static readonly ResourceKey PackAdd = ResourceKey.For("products.page.packs.add");
    public static readonly ResourceKey PackNoteNew = ResourceKey.For("products.page.packs.note_new");
    public static readonly ResourceKey PackNoteLocked = ResourceKey.For("products.page.packs.note_locked");
    public static readonly ResourceKey PackNoteRule = ResourceKey.For("products.page.packs.note_rule");
    /// <summary>
    /// The six col_ keys name the pack table columns: pack, holds, barcode, price, sell and buy.
    /// The name_ keys further down have the same stems, such as name_barcode, name_price, name_sell
    /// and name_buy, as separate strings.
    /// </summary>
    public static readonly ResourceKey PackColPack = ResourceKey.For("products.page.packs.col_pack");
    public static readonly ResourceKey PackColHolds = ResourceKey.For("products.page.packs.col_holds");
    public static readonly ResourceKey PackColBarcode = ResourceKey.For("products.page.packs.col_barcode");
    public static readonly ResourceKey PackColPrice = ResourceKey.For("products.page.packs.col_price");
    public static readonly ResourceKey PackColSell = ResourceKey.For("products.page.packs.col_sell");
    public static readonly ResourceKey PackColBuy = ResourceKey.For("products.page.packs.col_buy");
    /// <summary>
    /// The three base_ keys (pill, holds, price_note) belong to the base row. The sold_as and
    /// bought_as keys each come with a _hint partner.
    /// </summary>
    public static readonly ResourceKey PackBasePill = ResourceKey.For("products.page.packs.base_pill");
    public static readonly ResourceKey PackBaseHolds = ResourceKey.For("products.page.packs.base_holds");
    public static readonly ResourceKey PackBasePriceNote = ResourceKey.For("products.page.packs.base_price_note");
    public static readonly ResourceKey PackSoldAs = ResourceKey.For("products.page.packs.sold_as");
    public static readonly ResourceKey PackSoldAsHint = ResourceKey.For("products.page.packs.sold_as_hint");
    public static readonly ResourceKey PackBoughtAs = ResourceKey.For("products.page.packs.bought_as");
    public static readonly ResourceKey PackBoughtAsHint = ResourceKey.For("products.page.packs.bought_as_hint");
    /// <summary>
    /// The two unit_ keys here are placeholder and no_results. unit_missing, unit_duplicate and
    /// unit_base come later under the same prefix, so "packs.unit_" matches five strings.
    /// </summary>
    public static readonly ResourceKey PackUnitPlaceholder = ResourceKey.For("products.page.packs.unit_placeholder");
    public static readonly ResourceKey PackUnitNoResults = ResourceKey.For("products.page.packs.unit_no_results");
    public static readonly ResourceKey PackHoldsPlaceholder = ResourceKey.For("products.page.packs.holds_placeholder");
    /// <summary>
    /// PackResult and PackResultWords differ only by the trailing _words.
    /// </summary>
    public static readonly ResourceKey PackResult = ResourceKey.For("products.page.packs.result");
    public static readonly ResourceKey PackResultWords = ResourceKey.For("products.page.packs.result_words");
    /// <summary>
    /// The five holds_ keys here are missing, not_whole, range, choose and same. Together with
    /// holds_placeholder above, "packs.holds_" matches six strings.
    /// </summary>
    public static readonly ResourceKey PackHoldsMissing = ResourceKey.For("products.page.packs.holds_missing");
    public static readonly ResourceKey PackHoldsNotWhole = ResourceKey.For("products.page.packs.holds_not_whole");
    public static readonly ResourceKey PackHoldsRange = ResourceKey.For("products.page.packs.holds_range");
    public static readonly ResourceKey PackHoldsChoose = ResourceKey.For("products.page.packs.holds_choose");
    public static readonly ResourceKey PackHoldsSame = ResourceKey.For("products.page.packs.holds_same");
    /// <summary>
    /// PackRestoreBlocked shares the restore stem with PackRestore further down. The first suffix
    /// is restore_blocked and the second is plain restore.
    /// </summary>
    public static readonly ResourceKey PackRestoreBlocked = ResourceKey.For("products.page.packs.restore_blocked");
    public static readonly ResourceKey PackUnitMissing = ResourceKey.For("products.page.packs.unit_missing");
    public static readonly ResourceKey PackUnitDuplicate = ResourceKey.For("products.page.packs.unit_duplicate");
    public static readonly ResourceKey PackUnitBase = ResourceKey.For("products.page.packs.unit_base");
    /// <summary>
    /// PriceMissing and PriceUnreadable sit under packs. The pricing segment has a separate
    /// mrp_unreadable, so "unreadable" appears in both segments with different stems.
    /// </summary>
    public static readonly ResourceKey PackPriceMissing = ResourceKey.For("products.page.packs.price_missing");
    public static readonly ResourceKey PackPriceUnreadable = ResourceKey.For("products.page.packs.price_unreadable");
    /// <summary>
    /// PackSuggested and PackUseSuggestion are followed by the four sub_ keys: under, over, same
    /// and plain.
    /// </summary>
    public static readonly ResourceKey PackSuggested = ResourceKey.For("products.page.packs.suggested");
    public static readonly ResourceKey PackUseSuggestion = ResourceKey.For("products.page.packs.use_suggestion");
    public static readonly ResourceKey PackSubUnder = ResourceKey.For("products.page.packs.sub_under");
    public static readonly ResourceKey PackSubOver = ResourceKey.For("products.page.packs.sub_over");
    public static readonly ResourceKey PackSubSame = ResourceKey.For("products.page.packs.sub_same");
    public static readonly ResourceKey PackSubPlain = ResourceKey.For("products.page.packs.sub_plain");
    /// <summary>
    /// The two warn_ keys name below_cost and dearer.
    /// </summary>
    public static readonly ResourceKey PackWarnBelowCost = ResourceKey.For("products.page.packs.warn_below_cost");
    public static readonly ResourceKey PackWarnDearer = ResourceKey.For("products.page.packs.warn_dearer");
    /// <summary>
    /// The row-level keys are remove_row, archive_row, archive_mark and undo. The archive_ stem
    /// here differs from the archived_ stem of the later summary, show and hide keys.
    /// </summary>
    public static readonly ResourceKey PackRemoveRow = ResourceKey.For("products.page.packs.remove_row");
    public static readonly ResourceKey PackArchiveRow = ResourceKey.For("products.page.packs.archive_row");
    public static readonly ResourceKey PackArchiveMark = ResourceKey.For("products.page.packs.archive_mark");
    public static readonly ResourceKey PackUndo = ResourceKey.For("products.page.packs.undo");
    /// <summary>
    /// PackLockTip and PackOpenHolder each stand alone with their own suffixes.
    /// </summary>
    public static readonly ResourceKey PackLockTip = ResourceKey.For("products.page.packs.lock_tip");
    public static readonly ResourceKey PackOpenHolder = ResourceKey.For("products.page.packs.open_holder");
    /// <summary>
    /// The five barcode_ keys of the packs segment are scan, scan_named, saved_tip, twice and
    /// unknown. They do not match any page-segment barcode_ key, because the segment differs.
    /// </summary>
    public static readonly ResourceKey PackBarcodeScan = ResourceKey.For("products.page.packs.barcode_scan");
    public static readonly ResourceKey PackBarcodeScanNamed = ResourceKey.For("products.page.packs.barcode_scan_named");
    public static readonly ResourceKey PackBarcodeSavedTip = ResourceKey.For("products.page.packs.barcode_saved_tip");
    public static readonly ResourceKey PackBarcodeTwice = ResourceKey.For("products.page.packs.barcode_twice");
    public static readonly ResourceKey PackBarcodeUnknown = ResourceKey.For("products.page.packs.barcode_unknown");
    /// <summary>
    /// PackUnnamed and the seven name_ keys that follow are listed together. name_holds and
    /// name_holds_of differ only by the trailing _of.
    /// </summary>
    public static readonly ResourceKey PackUnnamed = ResourceKey.For("products.page.packs.unnamed");
    public static readonly ResourceKey PackNameUnit = ResourceKey.For("products.page.packs.name_unit");
    public static readonly ResourceKey PackNameHolds = ResourceKey.For("products.page.packs.name_holds");
    public static readonly ResourceKey PackNameHoldsOf = ResourceKey.For("products.page.packs.name_holds_of");
    public static readonly ResourceKey PackNameBarcode = ResourceKey.For("products.page.packs.name_barcode");
    public static readonly ResourceKey PackNamePrice = ResourceKey.For("products.page.packs.name_price");
    public static readonly ResourceKey PackNameSell = ResourceKey.For("products.page.packs.name_sell");
    public static readonly ResourceKey PackNameBuy = ResourceKey.For("products.page.packs.name_buy");
    /// <summary>
    /// archived_summary, archived_show and archived_hide form a show/hide pair plus a summary.
    /// PackRestore follows.
    /// </summary>
    public static readonly ResourceKey PackArchivedSummary = ResourceKey.For("products.page.packs.archived_summary");
    public static readonly ResourceKey PackArchivedShow = ResourceKey.For("products.page.packs.archived_show");
    public static readonly ResourceKey PackArchivedHide = ResourceKey.For("products.page.packs.archived_hide");
    public static readonly ResourceKey PackRestore = ResourceKey.For("products.page.packs.restore");
    /// <summary>
    /// The two hidden_ keys are parent and serial.
    /// </summary>
    public static readonly ResourceKey PackHiddenParent = ResourceKey.For("products.page.packs.hidden_parent");
    public static readonly ResourceKey PackHiddenSerial = ResourceKey.For("products.page.packs.hidden_serial");
    /// <summary>
    /// on_hand_plain and on_hand_line share the on_hand stem with list and page keys. Only the
    /// packs segment uses these two suffixes.
    /// </summary>
    public static readonly ResourceKey PackOnHandPlain = ResourceKey.For("products.page.packs.on_hand_plain");
    public static readonly ResourceKey PackOnHandLine = ResourceKey.For("products.page.packs.on_hand_line");
    /// <summary>
    /// PluralRegular and PluralSibilant have no Pack prefix in their field names, but their strings
    /// are under the packs segment. They are found by searching for the segment, not the field
    /// name.
    /// </summary>
    public static readonly ResourceKey PluralRegular = ResourceKey.For("products.page.packs.plural_regular");
    public static readonly ResourceKey PluralSibilant = ResourceKey.For("products.page.packs.plural_sibilant");
    /// <summary>
    /// The five pack bar_ keys here (added, changed, archived, restored, fix) and the two check
    /// variants that follow are separate from the page-segment bar_ keys. bar_fix and bar_fix_check
    /// differ only by the trailing _check.
    /// </summary>
    public static readonly ResourceKey PackBarAdded = ResourceKey.For("products.page.packs.bar_added");
    public static readonly ResourceKey PackBarChanged = ResourceKey.For("products.page.packs.bar_changed");
    public static readonly ResourceKey PackBarArchived = ResourceKey.For("products.page.packs.bar_archived");
    public static readonly ResourceKey PackBarRestored = ResourceKey.For("products.page.packs.bar_restored");
    public static readonly ResourceKey PackBarFix = ResourceKey.For("products.page.packs.bar_fix");
    public static readonly ResourceKey PackBarFixCheck = ResourceKey.For("products.page.packs.bar_fix_check");
    public static readonly ResourceKey PackBarCheck = ResourceKey.For("products.page.packs.bar_check");
    /// <summary>
    /// The two toast_ keys, saved and refused, are the only ones with that prefix. PackErrorLine
    /// and PackBlocksChange follow as single keys.
    /// </summary>
    public static readonly ResourceKey PackToastSaved = ResourceKey.For("products.page.packs.toast_saved");
    public static readonly ResourceKey PackToastRefused = ResourceKey.For("products.page.packs.toast_refused");
    public static readonly ResourceKey PackErrorLine = ResourceKey.For("products.page.packs.error_line");
    public static readonly ResourceKey PackBlocksChange = ResourceKey.For("products.page.packs.blocks_change");
    /// <summary>
    /// These three strings sit directly under products.page with no section segment. Searches by
    /// section, such as "page.packs." or "page.pricing.", miss them. PriceNegative and
    /// CostNotPermitted have parallel verdict_ keys below that are different strings.
    /// </summary>
    public static readonly ResourceKey UnitLockedByStock = ResourceKey.For("products.page.unit_locked_by_stock");
    public static readonly ResourceKey PriceNegative = ResourceKey.For("products.page.price_negative");
    public static readonly ResourceKey CostNotPermitted = ResourceKey.For("products.page.cost_not_permitted");
    /// <summary>
    /// The verdict_ family has seventeen keys and ends with the suffix verdict_unknown. Three pairs
    /// share a stem with other segments or keys: verdict_price_negative, verdict_cost_not_permitted
    /// and verdict_price_below_minimum with its _plain variant. Each verdict string is distinct
    /// from those.
    /// </summary>
    public static readonly ResourceKey PackVerdictUnknownProduct = ResourceKey.For("products.page.packs.verdict_unknown_product");
    public static readonly ResourceKey PackVerdictCannotHavePacks = ResourceKey.For("products.page.packs.verdict_cannot_have_packs");
    public static readonly ResourceKey PackVerdictUnknownUnit = ResourceKey.For("products.page.packs.verdict_unknown_unit");
    public static readonly ResourceKey PackVerdictUnitIsTheBase = ResourceKey.For("products.page.packs.verdict_unit_is_the_base");
    public static readonly ResourceKey PackVerdictUnitAlreadyAPack = ResourceKey.For("products.page.packs.verdict_unit_already_a_pack");
    public static readonly ResourceKey PackVerdictOutOfRange = ResourceKey.For("products.page.packs.verdict_out_of_range");
    public static readonly ResourceKey PackVerdictFactorHeld = ResourceKey.For("products.page.packs.verdict_factor_held");
    public static readonly ResourceKey PackVerdictPriceNegative = ResourceKey.For("products.page.packs.verdict_price_negative");
    public static readonly ResourceKey PackVerdictPriceAboveMrp = ResourceKey.For("products.page.packs.verdict_price_above_mrp");
    public static readonly ResourceKey PackVerdictPriceBelowMinimum = ResourceKey.For("products.page.packs.verdict_price_below_minimum");
    public static readonly ResourceKey PackVerdictPriceBelowMinimumPlain = ResourceKey.For("products.page.packs.verdict_price_below_minimum_plain");
    public static readonly ResourceKey PackVerdictInUse = ResourceKey.For("products.page.packs.verdict_in_use");
    public static readonly ResourceKey PackVerdictUnknownPack = ResourceKey.For("products.page.packs.verdict_unknown_pack");
    public static readonly ResourceKey PackVerdictArchived = ResourceKey.For("products.page.packs.verdict_archived");
    public static readonly ResourceKey PackVerdictCostNotPermitted = ResourceKey.For("products.page.packs.verdict_cost_not_permitted");
    public static readonly ResourceKey PackVerdictDefaultNotAvailable = ResourceKey.For("products.page.packs.verdict_default_not_available");
    public static readonly ResourceKey PackVerdictUnknown = ResourceKey.For("products.page.packs.verdict_unknown");

    /// <summary>
    /// The second packs run starts here, after the verdicts. pricing_title, pricing_pill and four
    /// pricing_col_ keys (retail, piece, cost, earns) are followed by two pricing_note variants
    /// that differ only by the trailing _cost.
    /// </summary>
    public static readonly ResourceKey PackPricingTitle = ResourceKey.For("products.page.packs.pricing_title");
    public static readonly ResourceKey PackPricingPill = ResourceKey.For("products.page.packs.pricing_pill");
    public static readonly ResourceKey PackPricingColRetail = ResourceKey.For("products.page.packs.pricing_col_retail");
    public static readonly ResourceKey PackPricingColPiece = ResourceKey.For("products.page.packs.pricing_col_piece");
    public static readonly ResourceKey PackPricingColCost = ResourceKey.For("products.page.packs.pricing_col_cost");
    public static readonly ResourceKey PackPricingColEarns = ResourceKey.For("products.page.packs.pricing_col_earns");
    public static readonly ResourceKey PackPricingNote = ResourceKey.For("products.page.packs.pricing_note");
    public static readonly ResourceKey PackPricingNoteCost = ResourceKey.For("products.page.packs.pricing_note_cost");
    /// <summary>
    /// The six group_ keys under packs are off, held, held_unit, held_hidden, same and more.
    /// group_held shares its suffix with GroupHeld in the page segment, but the segment keeps them
    /// apart.
    /// </summary>
    public static readonly ResourceKey PackGroupOff = ResourceKey.For("products.page.packs.group_off");
    public static readonly ResourceKey PackGroupHeld = ResourceKey.For("products.page.packs.group_held");
    public static readonly ResourceKey PackGroupHeldUnit = ResourceKey.For("products.page.packs.group_held_unit");
    public static readonly ResourceKey PackGroupHeldHidden = ResourceKey.For("products.page.packs.group_held_hidden");
    public static readonly ResourceKey PackGroupSame = ResourceKey.For("products.page.packs.group_same");
    public static readonly ResourceKey PackGroupMore = ResourceKey.For("products.page.packs.group_more");
    /// <summary>
    /// PackMinPriceHint, PackPriceLabel and PackMinPriceLabel have twins in the pricing segment,
    /// min_price_hint and min_price_label. Those are separate strings because their segment is
    /// pricing.
    /// </summary>
    public static readonly ResourceKey PackMinPriceHint = ResourceKey.For("products.page.packs.min_price_hint");
    public static readonly ResourceKey PackPriceLabel = ResourceKey.For("products.page.packs.price_label");
    public static readonly ResourceKey PackMinPriceLabel = ResourceKey.For("products.page.packs.min_price_label");
    /// <summary>
    /// One label and two hints for tax, included and excluded. The hints differ only by their last
    /// word.
    /// </summary>
    public static readonly ResourceKey PackTaxInclusiveLabel = ResourceKey.For("products.page.packs.tax_inclusive_label");
    public static readonly ResourceKey PackTaxHintIncluded = ResourceKey.For("products.page.packs.tax_hint_included");
    public static readonly ResourceKey PackTaxHintExcluded = ResourceKey.For("products.page.packs.tax_hint_excluded");
    /// <summary>
    /// The seven stock_ keys under packs end the packs segment. They include two stock_col_ keys,
    /// as and could, and stock_footnote.
    /// </summary>
    public static readonly ResourceKey PackStockTitle = ResourceKey.For("products.page.packs.stock_title");
    public static readonly ResourceKey PackStockPill = ResourceKey.For("products.page.packs.stock_pill");
    public static readonly ResourceKey PackStockBreakdown = ResourceKey.For("products.page.packs.stock_breakdown");
    public static readonly ResourceKey PackStockColAs = ResourceKey.For("products.page.packs.stock_col_as");
    public static readonly ResourceKey PackStockColCould = ResourceKey.For("products.page.packs.stock_col_could");
    public static readonly ResourceKey PackStockOver = ResourceKey.For("products.page.packs.stock_over");
    public static readonly ResourceKey PackStockFootnote = ResourceKey.For("products.page.packs.stock_footnote");

    /// <summary>
    /// The pricing segment runs to the end of the class. Three keys have a _packed partner
    /// (price_hint, cost_label, cost_hint), so each of those stems maps to two distinct strings.
    /// </summary>
    public static readonly ResourceKey PricingPriceHint = ResourceKey.For("products.page.pricing.price_hint");
    public static readonly ResourceKey PricingPriceHintPacked = ResourceKey.For("products.page.pricing.price_hint_packed");
    /// <summary>
    /// The tax_ keys of this segment include one from_category, one changed, one use_category, one
    /// category_none and one several. The two tax_…_sentence keys come next.
    /// </summary>
    public static readonly ResourceKey PricingSalesTaxLabel = ResourceKey.For("products.page.pricing.sales_tax_label");
    public static readonly ResourceKey PricingTaxFromCategory = ResourceKey.For("products.page.pricing.tax_from_category");
    public static readonly ResourceKey PricingTaxChanged = ResourceKey.For("products.page.pricing.tax_changed");
    public static readonly ResourceKey PricingTaxUseCategory = ResourceKey.For("products.page.pricing.tax_use_category");
    public static readonly ResourceKey PricingTaxCategoryNone = ResourceKey.For("products.page.pricing.tax_category_none");
    public static readonly ResourceKey PricingTaxSeveral = ResourceKey.For("products.page.pricing.tax_several");
    public static readonly ResourceKey PricingTaxIncludedSentence = ResourceKey.For("products.page.pricing.tax_included_sentence");
    public static readonly ResourceKey PricingTaxExcludedSentence = ResourceKey.For("products.page.pricing.tax_excluded_sentence");
    /// <summary>
    /// The two notices are mrp_discount_notice and tax_owed_notice. pricing.no_tax_notice further
    /// down uses the same _notice ending.
    /// </summary>
    public static readonly ResourceKey PricingMrpDiscountNotice = ResourceKey.For("products.page.pricing.mrp_discount_notice");
    public static readonly ResourceKey PricingTaxOwedNotice = ResourceKey.For("products.page.pricing.tax_owed_notice");
    /// <summary>
    /// live_tag and the two tax_live_ titles, one for the pack case, go with the customer_pays and
    /// pack_pays amounts that follow.
    /// </summary>
    public static readonly ResourceKey PricingLiveTag = ResourceKey.For("products.page.pricing.live_tag");
    public static readonly ResourceKey PricingTaxLiveTitle = ResourceKey.For("products.page.pricing.tax_live_title");
    public static readonly ResourceKey PricingTaxLivePackTitle = ResourceKey.For("products.page.pricing.tax_live_pack_title");
    /// <summary>
    /// These row keys cover what the customer pays, the tax part, the price without tax, a price
    /// row and tax on top. The two pack_ amounts that follow use the suffixes pack_piece_pays and
    /// pack_pays.
    /// </summary>
    public static readonly ResourceKey PricingCustomerPays = ResourceKey.For("products.page.pricing.customer_pays");
    public static readonly ResourceKey PricingOfWhichTax = ResourceKey.For("products.page.pricing.of_which_tax");
    public static readonly ResourceKey PricingPriceWithoutTax = ResourceKey.For("products.page.pricing.price_without_tax");
    public static readonly ResourceKey PricingPriceRow = ResourceKey.For("products.page.pricing.price_row");
    public static readonly ResourceKey PricingTaxOnTop = ResourceKey.For("products.page.pricing.tax_on_top");
    public static readonly ResourceKey PricingPackPiecePays = ResourceKey.For("products.page.pricing.pack_piece_pays");
    public static readonly ResourceKey PricingPackPays = ResourceKey.For("products.page.pricing.pack_pays");
    /// <summary>
    /// no_tax_added and default_tax_added differ only in their first word. printed_hint and
    /// no_tax_notice follow.
    /// </summary>
    public static readonly ResourceKey PricingNoTaxAdded = ResourceKey.For("products.page.pricing.no_tax_added");
    public static readonly ResourceKey PricingDefaultTaxAdded = ResourceKey.For("products.page.pricing.default_tax_added");
    public static readonly ResourceKey PricingPrintedHint = ResourceKey.For("products.page.pricing.printed_hint");
    public static readonly ResourceKey PricingNoTaxNotice = ResourceKey.For("products.page.pricing.no_tax_notice");
    /// <summary>
    /// start_charging and start_charging_denied differ only by the trailing _denied.
    /// </summary>
    public static readonly ResourceKey PricingStartCharging = ResourceKey.For("products.page.pricing.start_charging");
    public static readonly ResourceKey PricingStartChargingDenied = ResourceKey.For("products.page.pricing.start_charging_denied");
    /// <summary>
    /// The mrp keys are label, hint and unreadable, with the general optional_prompt between them.
    /// The min_price keys that follow use label and hint only.
    /// </summary>
    public static readonly ResourceKey PricingMrpLabel = ResourceKey.For("products.page.pricing.mrp_label");
    public static readonly ResourceKey PricingMrpHint = ResourceKey.For("products.page.pricing.mrp_hint");
    public static readonly ResourceKey PricingOptionalPrompt = ResourceKey.For("products.page.pricing.optional_prompt");
    public static readonly ResourceKey PricingMrpUnreadable = ResourceKey.For("products.page.pricing.mrp_unreadable");
    public static readonly ResourceKey PricingMinPriceLabel = ResourceKey.For("products.page.pricing.min_price_label");
    public static readonly ResourceKey PricingMinPriceHint = ResourceKey.For("products.page.pricing.min_price_hint");
    /// <summary>
    /// The cost and markup keys each have a label. The cost keys have _packed variants of both
    /// label and hint, while markup has two hints, net and price.
    /// </summary>
    public static readonly ResourceKey PricingCostLabel = ResourceKey.For("products.page.pricing.cost_label");
    public static readonly ResourceKey PricingCostLabelPacked = ResourceKey.For("products.page.pricing.cost_label_packed");
    public static readonly ResourceKey PricingCostHint = ResourceKey.For("products.page.pricing.cost_hint");
    public static readonly ResourceKey PricingCostHintPacked = ResourceKey.For("products.page.pricing.cost_hint_packed");
    public static readonly ResourceKey PricingMarkupLabel = ResourceKey.For("products.page.pricing.markup_label");
    public static readonly ResourceKey PricingMarkupHintNet = ResourceKey.For("products.page.pricing.markup_hint_net");
    public static readonly ResourceKey PricingMarkupHintPrice = ResourceKey.For("products.page.pricing.markup_hint_price");
    /// <summary>
    /// worked_out, cost_prompt and markup_prompt are single keys with no partner.
    /// </summary>
    public static readonly ResourceKey PricingWorkedOut = ResourceKey.For("products.page.pricing.worked_out");
    public static readonly ResourceKey PricingCostPrompt = ResourceKey.For("products.page.pricing.cost_prompt");
    public static readonly ResourceKey PricingMarkupPrompt = ResourceKey.For("products.page.pricing.markup_prompt");
    /// <summary>
    /// The seven earn_ keys are title, cost, cost_value, result, result_plain, value and idle.
    /// result and result_plain differ only by the trailing _plain.
    /// </summary>
    public static readonly ResourceKey PricingEarnTitle = ResourceKey.For("products.page.pricing.earn_title");
    public static readonly ResourceKey PricingEarnCost = ResourceKey.For("products.page.pricing.earn_cost");
    public static readonly ResourceKey PricingEarnCostValue = ResourceKey.For("products.page.pricing.earn_cost_value");
    public static readonly ResourceKey PricingEarnResult = ResourceKey.For("products.page.pricing.earn_result");
    public static readonly ResourceKey PricingEarnResultPlain = ResourceKey.For("products.page.pricing.earn_result_plain");
    public static readonly ResourceKey PricingEarnValue = ResourceKey.For("products.page.pricing.earn_value");
    public static readonly ResourceKey PricingEarnIdle = ResourceKey.For("products.page.pricing.earn_idle");
    /// <summary>
    /// The three above-mrp keys are price_above_mrp, price_tax_above_mrp and price_above_mrp_full.
    /// The two below-minimum keys differ only by the trailing _plain, the same shape as the packs
    /// verdict pair.
    /// </summary>
    public static readonly ResourceKey PricingPriceAboveMrp = ResourceKey.For("products.page.pricing.price_above_mrp");
    public static readonly ResourceKey PricingPriceTaxAboveMrp = ResourceKey.For("products.page.pricing.price_tax_above_mrp");
    public static readonly ResourceKey PricingPriceAboveMrpFull = ResourceKey.For("products.page.pricing.price_above_mrp_full");
    public static readonly ResourceKey PricingPriceBelowMinimum = ResourceKey.For("products.page.pricing.price_below_minimum");
    public static readonly ResourceKey PricingPriceBelowMinimumPlain = ResourceKey.For("products.page.pricing.price_below_minimum_plain");
    /// <summary>
    /// The three tax error keys are not_permitted, invalid and unavailable.
    /// </summary>
    public static readonly ResourceKey PricingTaxNotPermitted = ResourceKey.For("products.page.pricing.tax_not_permitted");
    public static readonly ResourceKey PricingTaxInvalid = ResourceKey.For("products.page.pricing.tax_invalid");
    public static readonly ResourceKey PricingTaxUnavailable = ResourceKey.For("products.page.pricing.tax_unavailable");
    /// <summary>
    /// PricingCategoryPath has the same suffix as the list-segment CategoryPath, but the segment
    /// makes the two strings different.
    /// </summary>
    public static readonly ResourceKey PricingCategoryPath = ResourceKey.For("products.page.pricing.category_path");
    /// <summary>
    /// The class ends with counter_title and needs_permission.
    /// </summary>
    public static readonly ResourceKey PricingCounterTitle = ResourceKey.For("products.page.pricing.counter_title");
    public static readonly ResourceKey PricingNeedsPermission = ResourceKey.For("products.page.pricing.needs_permission");
}
