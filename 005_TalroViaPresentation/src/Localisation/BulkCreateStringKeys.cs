/*
 * Turns Bulk Create sheet column ids and column groups into localisation text or keys, and holds
 * the other bulk_create resource keys as static readonly fields. Each field is made once by
 * ResourceKey.For from a fixed dotted name during static initialisation. ColumnTitleText looks a
 * column id up in the private ColumnTitles table and hands a found key to the caller's ILocaliser,
 * returning the id itself on a miss. GroupOf returns a group heading key without translating it.
 * ColumnTitles borrows four keys from ProductsPageStringKeys, DeviceStringKeys and
 * BulkCreateBoughtStringKeys, so the wording held there also titles columns here. Apart from these
 * fields the class keeps no state and its methods change nothing, so calls need no order.
 */
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The words of Bulk Create (<c>bulk_create</c>). Read a sheet column's
/// title through <see cref="ColumnTitleText"/> so it comes in whatever
/// language the shop has chosen; <see cref="GroupOf"/> gives a column
/// group's heading.
/// </summary>
[EditionFeature(Feature.ItemMaster)]
public static class BulkCreateStringKeys
{
    /// <summary>
    /// The shop's own word for a sheet <paramref name="columnId"/>, looked up
    /// by id; a column without a key of its own answers with its id.
    /// </summary>
    public static string ColumnTitleText(ILocaliser localiser, string columnId)
    {
        // ColumnTitles compares ids ordinally, so a match must be exact and case-sensitive: "mrp"
        // finds ColumnMrp, while "MRP" or "mrp " misses and comes back exactly as typed. A miss
        // returns the raw id without calling the localiser, so a sheet column with no table entry
        // shows its id as the header. A null columnId makes the dictionary lookup throw
        // ArgumentNullException rather than return anything.
        if (!ColumnTitles.TryGetValue(columnId, out var title))
            return columnId;

        // Only a found key reaches localiser.Text. For "device_type", for example, the text comes
        // from DeviceStringKeys.TypeLabel, so the header is whatever that shared key holds rather
        // than a bulk_create resource.
        return localiser.Text(title);
    }

    /// <summary>The shop's own word for <paramref name="group"/>.</summary>
    public static ResourceKey GroupOf(BulkCreateColumnGroup group) =>
        group switch
        {
            BulkCreateColumnGroup.Basics => GroupBasics,
            BulkCreateColumnGroup.Prices => GroupPrices,
            BulkCreateColumnGroup.Stock => GroupStock,
            BulkCreateColumnGroup.Tracking => GroupTracking,
            BulkCreateColumnGroup.Medicine => GroupMedicine,
            BulkCreateColumnGroup.Codes => GroupCodes,
            _ => GroupPacks
        };

    // Columns
    public static readonly ResourceKey ColumnName = ResourceKey.For("bulk_create.column.name");

    /// <summary>
    /// Like most column keys here, the resource name is "bulk_create.column." plus the sheet column
    /// id, here "receipt_name". Nothing derives one from the other, though. A column is titled only
    /// once ColumnTitles maps its id to the field, so a new field without a table entry leaves
    /// ColumnTitleText returning the bare id.
    /// </summary>
    public static readonly ResourceKey ColumnReceiptName = ResourceKey.For("bulk_create.column.receipt_name");

    /// <summary>
    /// ColumnSku titles the "sku" column only. The SKU checks read separate rule keys
    /// (RuleSkuInShop, RuleSkuInSheetRow), so changing this header wording leaves those messages as
    /// they are.
    /// </summary>
    public static readonly ResourceKey ColumnSku = ResourceKey.For("bulk_create.column.sku");

    public static readonly ResourceKey ColumnDescription = ResourceKey.For("bulk_create.column.description");

    public static readonly ResourceKey ColumnShelfLocation =
        ResourceKey.For("bulk_create.column.shelf_location");

    /// <summary>
    /// ColumnCategory and ColumnBrand title columns only. The review and result wording about new
    /// categories and brands reads ReviewNewCategory, ReviewNewBrand, ResultNewCategories and
    /// ResultNewBrands instead.
    /// </summary>
    public static readonly ResourceKey ColumnCategory = ResourceKey.For("bulk_create.column.category");

    public static readonly ResourceKey ColumnBrand = ResourceKey.For("bulk_create.column.brand");

    public static readonly ResourceKey ColumnUnit = ResourceKey.For("bulk_create.column.unit");

    public static readonly ResourceKey ColumnPrice = ResourceKey.For("bulk_create.column.price");

    public static readonly ResourceKey ColumnCost = ResourceKey.For("bulk_create.column.cost");

    public static readonly ResourceKey ColumnMinSellingPrice =
        ResourceKey.For("bulk_create.column.min_selling_price");

    /// <summary>
    /// The field name spells Mrp, but the table id and the end of the key are the lower-case "mrp".
    /// Since ids are matched exactly, the sheet must use that spelling for the column to get this
    /// title.
    /// </summary>
    public static readonly ResourceKey ColumnMrp = ResourceKey.For("bulk_create.column.mrp");

    public static readonly ResourceKey ColumnPriceTaxInclusive =
        ResourceKey.For("bulk_create.column.price_tax_inclusive");

    public static readonly ResourceKey ColumnTaxGroup = ResourceKey.For("bulk_create.column.tax_group");

    public static readonly ResourceKey ColumnProfit = ResourceKey.For("bulk_create.column.profit");

    public static readonly ResourceKey ColumnDiscountProhibited =
        ResourceKey.For("bulk_create.column.discount_prohibited");

    public static readonly ResourceKey ColumnPriceChangeAllowed =
        ResourceKey.For("bulk_create.column.price_change_allowed");

    /// <summary>
    /// The sheet's "opening_qty" column is titled here. The neighbouring "bought_qty" column has no
    /// field in this class: ColumnTitles points it at BulkCreateBoughtStringKeys.ColumnBought.
    /// </summary>
    public static readonly ResourceKey ColumnOpeningQty = ResourceKey.For("bulk_create.column.opening_qty");

    public static readonly ResourceKey ColumnReorderMinimum =
        ResourceKey.For("bulk_create.column.reorder_minimum");

    public static readonly ResourceKey ColumnReorderPoint =
        ResourceKey.For("bulk_create.column.reorder_point");

    public static readonly ResourceKey ColumnReorderQuantity =
        ResourceKey.For("bulk_create.column.reorder_quantity");

    public static readonly ResourceKey ColumnBatchTracked =
        ResourceKey.For("bulk_create.column.batch_tracked");

    public static readonly ResourceKey ColumnExpiryTracked =
        ResourceKey.For("bulk_create.column.expiry_tracked");

    /// <summary>
    /// The medicine columns from generic_name to storage_conditions have keys in this class. The
    /// "medicine" tick column itself takes its title from ProductsPageStringKeys.MedicineTick
    /// through ColumnTitles.
    /// </summary>
    public static readonly ResourceKey ColumnGenericName = ResourceKey.For("bulk_create.column.generic_name");

    public static readonly ResourceKey ColumnSaltComposition =
        ResourceKey.For("bulk_create.column.salt_composition");

    public static readonly ResourceKey ColumnStrength = ResourceKey.For("bulk_create.column.strength");

    public static readonly ResourceKey ColumnDosageForm = ResourceKey.For("bulk_create.column.dosage_form");

    public static readonly ResourceKey ColumnStorageConditions =
        ResourceKey.For("bulk_create.column.storage_conditions");

    /// <summary>
    /// This is the plain "barcode" column. The box, carton and strip pack levels each have their
    /// own barcode column and key as well, so this class holds four separate barcode titles.
    /// </summary>
    public static readonly ResourceKey ColumnBarcode = ResourceKey.For("bulk_create.column.barcode");

    /// <summary>
    /// Each pack level has the same four columns: size, price, barcode and stock. For boxes their
    /// ids are "box_size", "box_price", "box_barcode" and "box_stock". A new pack column needs both
    /// a field and a ColumnTitles entry to get a title.
    /// </summary>
    public static readonly ResourceKey ColumnBoxSize = ResourceKey.For("bulk_create.column.box_size");

    public static readonly ResourceKey ColumnBoxPrice = ResourceKey.For("bulk_create.column.box_price");

    public static readonly ResourceKey ColumnBoxBarcode = ResourceKey.For("bulk_create.column.box_barcode");

    public static readonly ResourceKey ColumnBoxStock = ResourceKey.For("bulk_create.column.box_stock");

    /// <summary>
    /// The carton keys repeat the box pattern under ids beginning "carton_". The strip keys,
    /// declared further down under More columns, do the same with "strip_".
    /// </summary>
    public static readonly ResourceKey ColumnCartonSize = ResourceKey.For("bulk_create.column.carton_size");

    public static readonly ResourceKey ColumnCartonPrice = ResourceKey.For("bulk_create.column.carton_price");

    public static readonly ResourceKey ColumnCartonBarcode =
        ResourceKey.For("bulk_create.column.carton_barcode");

    public static readonly ResourceKey ColumnCartonStock = ResourceKey.For("bulk_create.column.carton_stock");

    // Group headings over the grid's columns
    public static readonly ResourceKey GroupBasics = ResourceKey.For("bulk_create.group.basics");

    /// <summary>
    /// These group keys are what GroupOf returns, one field per BulkCreateColumnGroup member named
    /// in its switch. They come back as keys, so the caller must still localise them, unlike
    /// ColumnTitleText, which returns finished text.
    /// </summary>
    public static readonly ResourceKey GroupPrices = ResourceKey.For("bulk_create.group.prices");

    public static readonly ResourceKey GroupStock = ResourceKey.For("bulk_create.group.stock");

    public static readonly ResourceKey GroupTracking = ResourceKey.For("bulk_create.group.tracking");

    public static readonly ResourceKey GroupMedicine = ResourceKey.For("bulk_create.group.medicine");

    public static readonly ResourceKey GroupCodes = ResourceKey.For("bulk_create.group.codes");

    /// <summary>
    /// GroupPacks is also the discard arm of GroupOf. Any group value without its own arm,
    /// including a number cast to BulkCreateColumnGroup that names no member, gets the packs
    /// heading rather than an exception.
    /// </summary>
    public static readonly ResourceKey GroupPacks = ResourceKey.For("bulk_create.group.packs");

    // Page
    public static readonly ResourceKey PageTitle = ResourceKey.For("bulk_create.page.title");

    public static readonly ResourceKey PageMenus = ResourceKey.For("bulk_create.page.menus");

    public static readonly ResourceKey PageMenusName = ResourceKey.For("bulk_create.page.menus_name");

    public static readonly ResourceKey PageReview = ResourceKey.For("bulk_create.page.review");

    public static readonly ResourceKey PageBack = ResourceKey.For("bulk_create.page.back");

    public static readonly ResourceKey PageGoTo = ResourceKey.For("bulk_create.page.go_to");

    public static readonly ResourceKey PageClear = ResourceKey.For("bulk_create.page.clear");

    public static readonly ResourceKey PageStepReview = ResourceKey.For("bulk_create.page.step_review");

    public static readonly ResourceKey PageLead = ResourceKey.For("bulk_create.page.lead");

    public static readonly ResourceKey PageDraftOpen = ResourceKey.For("bulk_create.page.draft_open");

    public static readonly ResourceKey PageDraftDiscard = ResourceKey.For("bulk_create.page.draft_discard");

    public static readonly ResourceKey PageDialogName = ResourceKey.For("bulk_create.page.dialog_name");

    public static readonly ResourceKey PageFilled = ResourceKey.For("bulk_create.page.filled");

    /// <summary>
    /// PageRefused reads "bulk_create.page.refused", a different resource from Refused further
    /// down, which reads "refused_generic". The two field names are close, so check the key string
    /// before swapping one for the other.
    /// </summary>
    public static readonly ResourceKey PageRefused = ResourceKey.For("bulk_create.page.refused");

    public static readonly ResourceKey PageDraft = ResourceKey.For("bulk_create.page.draft");

    public static readonly ResourceKey PageCreate = ResourceKey.For("bulk_create.page.create");

    /// <summary>
    /// KeepEditing ("keep_editing") and LeaveKeepEditing ("leave_keep_editing") are separate
    /// resources. The leave prompt and the rest of the page can therefore be given different
    /// wording for what looks like the same choice.
    /// </summary>
    public static readonly ResourceKey KeepEditing = ResourceKey.For("bulk_create.page.keep_editing");

    public static readonly ResourceKey RemoveTicked = ResourceKey.For("bulk_create.page.remove_ticked");

    public static readonly ResourceKey HintsName = ResourceKey.For("bulk_create.page.hints_name");

    public static readonly ResourceKey LeaveTitle = ResourceKey.For("bulk_create.page.leave_title");

    public static readonly ResourceKey LeaveLead = ResourceKey.For("bulk_create.page.leave_lead");

    public static readonly ResourceKey LeaveShop = ResourceKey.For("bulk_create.page.leave_shop");

    public static readonly ResourceKey LeaveDetail = ResourceKey.For("bulk_create.page.leave_detail");

    public static readonly ResourceKey LeaveDiscard = ResourceKey.For("bulk_create.page.leave_discard");

    public static readonly ResourceKey LeaveKeepEditing = ResourceKey.For("bulk_create.page.leave_keep_editing");

    public static readonly ResourceKey LeaveLeave = ResourceKey.For("bulk_create.page.leave_leave");

    /// <summary>
    /// ClearTitle, ClearText and ClearConfirm are resources of their own, apart from PageClear,
    /// which reads "bulk_create.page.clear". Editing one of them leaves the others as they were.
    /// </summary>
    public static readonly ResourceKey ClearTitle = ResourceKey.For("bulk_create.page.clear_title");

    public static readonly ResourceKey ClearText = ResourceKey.For("bulk_create.page.clear_text");

    public static readonly ResourceKey ClearConfirm = ResourceKey.For("bulk_create.page.clear_confirm");

    public static readonly ResourceKey ReadFailed = ResourceKey.For("bulk_create.page.read_failed");

    public static readonly ResourceKey NotMain = ResourceKey.For("bulk_create.page.not_main");

    public static readonly ResourceKey NotAllowed = ResourceKey.For("bulk_create.page.not_allowed");

    public static readonly ResourceKey Refused = ResourceKey.For("bulk_create.page.refused_generic");

    public static readonly ResourceKey CheckFailed = ResourceKey.For("bulk_create.page.check_failed");

    public static readonly ResourceKey NothingToCreate = ResourceKey.For("bulk_create.page.nothing_to_create");

    public static readonly ResourceKey CreateFailed = ResourceKey.For("bulk_create.page.create_failed");

    public static readonly ResourceKey UnknownAnswer = ResourceKey.For("bulk_create.page.unknown_answer");

    public static readonly ResourceKey AlreadyRunning = ResourceKey.For("bulk_create.page.already_running");

    public static readonly ResourceKey StockNeedsApproval = ResourceKey.For("bulk_create.page.stock_needs_approval");

    public static readonly ResourceKey RefusedPlan = ResourceKey.For("bulk_create.page.refused_plan");

    public static readonly ResourceKey NothingWasMade = ResourceKey.For("bulk_create.page.nothing_was_made");

    public static readonly ResourceKey DraftLost = ResourceKey.For("bulk_create.page.draft_lost");

    public static readonly ResourceKey PasteSkipped = ResourceKey.For("bulk_create.page.paste_skipped");

    public static readonly ResourceKey PasteNotOffered = ResourceKey.For("bulk_create.page.paste_not_offered");

    // Grid
    public static readonly ResourceKey SetStarting = ResourceKey.For("bulk_create.grid.set_starting");

    public static readonly ResourceKey KeepNameAndFirst = ResourceKey.For("bulk_create.grid.keep_name_and_first");

    /// <summary>
    /// WordNew ("grid.word_new") and RuleNew ("rule.new") sit under different prefixes, so they are
    /// two resources even though their names end alike.
    /// </summary>
    public static readonly ResourceKey WordNew = ResourceKey.For("bulk_create.grid.word_new");

    // Suggestions
    public static readonly ResourceKey SuggestName = ResourceKey.For("bulk_create.suggest.name");

    /// <summary>
    /// SuggestPrice and SuggestNoPrice are a pair distinct from NearPrice and NearNoPrice below.
    /// The suggestion list and the near-match list therefore read separate resources for their
    /// price wording.
    /// </summary>
    public static readonly ResourceKey SuggestPrice = ResourceKey.For("bulk_create.suggest.price");

    public static readonly ResourceKey SuggestNoPrice = ResourceKey.For("bulk_create.suggest.no_price");

    public static readonly ResourceKey SuggestHint = ResourceKey.For("bulk_create.suggest.hint");

    public static readonly ResourceKey SuggestAlreadyOnRow =
        ResourceKey.For("bulk_create.suggest.already_on_row");

    public static readonly ResourceKey SuggestFamilyOptionsNotAdded =
        ResourceKey.For("bulk_create.suggest.family_options_not_added");

    public static readonly ResourceKey SuggestOptionsLeftOut =
        ResourceKey.For("bulk_create.suggest.options_left_out");

    public static readonly ResourceKey SuggestExistingHeading =
        ResourceKey.For("bulk_create.suggest.existing_heading");

    public static readonly ResourceKey SuggestLibraryHeading =
        ResourceKey.For("bulk_create.suggest.library_heading");

    public static readonly ResourceKey SuggestExistingRefused =
        ResourceKey.For("bulk_create.suggest.existing_refused");

    public static readonly ResourceKey SuggestExistingAccessible =
        ResourceKey.For("bulk_create.suggest.existing_accessible");

    // Near matches
    public static readonly ResourceKey NearSku = ResourceKey.For("bulk_create.near.sku");

    public static readonly ResourceKey NearPrice = ResourceKey.For("bulk_create.near.price");

    public static readonly ResourceKey NearNoPrice = ResourceKey.For("bulk_create.near.no_price");

    public static readonly ResourceKey NearStock = ResourceKey.For("bulk_create.near.stock");

    // Rules
    public static readonly ResourceKey RuleNearInShop = ResourceKey.For("bulk_create.rule.near_in_shop");

    public static readonly ResourceKey RuleNearSkipped = ResourceKey.For("bulk_create.rule.near_skipped");

    /// <summary>
    /// NearChoiceSame, NearChoiceDifferent and NearChoicesName sit under the Rules heading, but
    /// their keys use the "bulk_create.near." prefix. The string passed to ResourceKey.For, not the
    /// heading above a field, chooses the resource.
    /// </summary>
    public static readonly ResourceKey NearChoiceSame = ResourceKey.For("bulk_create.near.choice_same");

    public static readonly ResourceKey NearChoiceDifferent =
        ResourceKey.For("bulk_create.near.choice_different");

    public static readonly ResourceKey NearChoicesName = ResourceKey.For("bulk_create.near.choices_name");

    // Review
    public static readonly ResourceKey ReviewNear = ResourceKey.For("bulk_create.review.near");

    public static readonly ResourceKey ReviewNearLimited = ResourceKey.For("bulk_create.review.near_limited");

    /// <summary>
    /// Likewise, RuleNoPrice and the rule keys after it sit under the Review heading yet read
    /// "bulk_create.rule." resources. The same goes for the Word keys, which read
    /// "bulk_create.grid.".
    /// </summary>
    public static readonly ResourceKey RuleNoPrice = ResourceKey.For("bulk_create.rule.no_price");

    public static readonly ResourceKey RuleNotStocked = ResourceKey.For("bulk_create.rule.not_stocked");

    public static readonly ResourceKey RuleKindNotListed = ResourceKey.For("bulk_create.rule.kind_not_listed");

    /// <summary>
    /// The sheet's "serial_capture" and "device_type" columns are not titled by keys in this class.
    /// ColumnTitles points them at ProductsPageStringKeys.SerialTracked and
    /// DeviceStringKeys.TypeLabel.
    /// </summary>
    public static readonly ResourceKey RuleDeviceTypeNeedsSerial =
        ResourceKey.For("bulk_create.rule.device_type_needs_serial");

    public static readonly ResourceKey RuleDeviceTypeNotListed =
        ResourceKey.For("bulk_create.rule.device_type_not_listed");

    public static readonly ResourceKey WordKindStocked = ResourceKey.For("bulk_create.grid.word_kind_stocked");

    /// <summary>
    /// The field is named NotStocked, but its resource ends in "word_kind_non_stocked". Renaming
    /// the field changes nothing that the localiser reads; only the string does.
    /// </summary>
    public static readonly ResourceKey WordKindNotStocked =
        ResourceKey.For("bulk_create.grid.word_kind_non_stocked");

    public static readonly ResourceKey WordKindService = ResourceKey.For("bulk_create.grid.word_kind_service");

    // More columns
    public static readonly ResourceKey ColumnType = ResourceKey.For("bulk_create.column.type");

    /// <summary>
    /// ColumnType and the strip keys are declared after the other column keys. They still come
    /// before ColumnTitles, so the table finds them already set when it is built.
    /// </summary>
    public static readonly ResourceKey ColumnStripSize = ResourceKey.For("bulk_create.column.strip_size");

    public static readonly ResourceKey ColumnStripPrice = ResourceKey.For("bulk_create.column.strip_price");

    public static readonly ResourceKey ColumnStripBarcode = ResourceKey.For("bulk_create.column.strip_barcode");

    public static readonly ResourceKey ColumnStripStock = ResourceKey.For("bulk_create.column.strip_stock");

    public static readonly ResourceKey FormulaNoSource = ResourceKey.For("bulk_create.grid.formula_no_source");

    // Rows and rules
    public static readonly ResourceKey FooterRows = ResourceKey.For("bulk_create.grid.footer_rows");

    public static readonly ResourceKey RowNumber = ResourceKey.For("bulk_create.grid.row_number");

    public static readonly ResourceKey NoName = ResourceKey.For("bulk_create.grid.no_name");

    public static readonly ResourceKey LeftOutRow = ResourceKey.For("bulk_create.grid.left_out_row");

    public static readonly ResourceKey RuleNameInShop = ResourceKey.For("bulk_create.rule.name_in_shop");

    public static readonly ResourceKey RuleNameInSheet = ResourceKey.For("bulk_create.rule.name_in_sheet");

    /// <summary>
    /// RuleNameInSheet and RuleNameInSheetRow are two resources. The SKU rules have only the row
    /// form (RuleSkuInSheetRow), and barcodes only the in-shop form (RuleBarcodeInShop).
    /// </summary>
    public static readonly ResourceKey RuleNameInSheetRow =
        ResourceKey.For("bulk_create.rule.name_in_sheet_row");

    public static readonly ResourceKey RuleSkuInShop = ResourceKey.For("bulk_create.rule.sku_in_shop");

    public static readonly ResourceKey RuleSkuInSheetRow =
        ResourceKey.For("bulk_create.rule.sku_in_sheet_row");

    public static readonly ResourceKey RuleBarcodeInShop =
        ResourceKey.For("bulk_create.rule.barcode_in_shop");

    public static readonly ResourceKey RuleTaxRateNotMade =
        ResourceKey.For("bulk_create.rule.tax_rate_not_made");

    public static readonly ResourceKey RulePackLadder = ResourceKey.For("bulk_create.rule.pack_ladder");

    public static readonly ResourceKey RulePackLadderGreyed =
        ResourceKey.For("bulk_create.rule.pack_ladder_greyed");

    /// <summary>
    /// The pack rule keys run from carton to box: RuleCartonNeedsBox and RuleCartonOutOfRange, then
    /// RuleBoxNeedsStrip, RuleBoxOutOfRange and RuleBoxInStrips. No rule key in this class starts
    /// with Strip.
    /// </summary>
    public static readonly ResourceKey RuleCartonNeedsBox =
        ResourceKey.For("bulk_create.rule.carton_needs_box");

    public static readonly ResourceKey RuleCartonOutOfRange =
        ResourceKey.For("bulk_create.rule.carton_out_of_range");

    public static readonly ResourceKey RuleBoxNeedsStrip =
        ResourceKey.For("bulk_create.rule.box_needs_strip");

    public static readonly ResourceKey RuleBoxOutOfRange =
        ResourceKey.For("bulk_create.rule.box_out_of_range");

    public static readonly ResourceKey RuleBoxInStrips = ResourceKey.For("bulk_create.rule.box_in_strips");

    public static readonly ResourceKey RuleNew = ResourceKey.For("bulk_create.rule.new");

    public static readonly ResourceKey RuleFilled = ResourceKey.For("bulk_create.rule.filled");

    // Review summary
    public static readonly ResourceKey ReviewHeading = ResourceKey.For("bulk_create.review.heading");

    public static readonly ResourceKey ReviewReady = ResourceKey.For("bulk_create.review.ready");

    public static readonly ResourceKey ReviewAttention = ResourceKey.For("bulk_create.review.attention");

    public static readonly ResourceKey ReviewDuplicates = ResourceKey.For("bulk_create.review.duplicates");

    public static readonly ResourceKey ReviewNewCategory = ResourceKey.For("bulk_create.review.new_category");

    public static readonly ResourceKey ReviewNewBrand = ResourceKey.For("bulk_create.review.new_brand");

    public static readonly ResourceKey ReviewStock = ResourceKey.For("bulk_create.review.stock");

    public static readonly ResourceKey ReviewPacks = ResourceKey.For("bulk_create.review.packs");

    public static readonly ResourceKey ReviewLeftOutHeading =
        ResourceKey.For("bulk_create.review.left_out_heading");

    public static readonly ResourceKey ReviewLeftOutMore = ResourceKey.For("bulk_create.review.left_out_more");

    public static readonly ResourceKey ReviewNothing = ResourceKey.For("bulk_create.review.nothing");

    // Review cards
    public static readonly ResourceKey ReviewCardCreateLabel = ResourceKey.For("bulk_create.review.card_create_label");

    /// <summary>
    /// The review cards have a create set (label, ready, options, none) and a fix set (label, left
    /// out, none, none name). Each is its own key under "bulk_create.review.card_".
    /// </summary>
    public static readonly ResourceKey ReviewCardCreateReady = ResourceKey.For("bulk_create.review.card_create_ready");

    public static readonly ResourceKey ReviewCardCreateOptions = ResourceKey.For("bulk_create.review.card_create_options");

    public static readonly ResourceKey ReviewCardCreateNone = ResourceKey.For("bulk_create.review.card_create_none");

    public static readonly ResourceKey ReviewCardFixLabel = ResourceKey.For("bulk_create.review.card_fix_label");

    public static readonly ResourceKey ReviewCardFixLeftOut = ResourceKey.For("bulk_create.review.card_fix_left_out");

    public static readonly ResourceKey ReviewCardFixNone = ResourceKey.For("bulk_create.review.card_fix_none");

    public static readonly ResourceKey ReviewCardFixNoneName = ResourceKey.For("bulk_create.review.card_fix_none_name");

    public static readonly ResourceKey ReviewChecking = ResourceKey.For("bulk_create.review.checking");

    public static readonly ResourceKey ReviewPromise = ResourceKey.For("bulk_create.review.promise");

    // Creating
    public static readonly ResourceKey Creating = ResourceKey.For("bulk_create.creating.label");

    public static readonly ResourceKey CreatingProgress =
        ResourceKey.For("bulk_create.creating.progress");

    /// <summary>
    /// Stop ("creating.stop") is a different resource from ResultStopped ("result.stopped"). The
    /// button and the closing result can therefore be worded independently.
    /// </summary>
    public static readonly ResourceKey Stop = ResourceKey.For("bulk_create.creating.stop");

    public static readonly ResourceKey StopName = ResourceKey.For("bulk_create.creating.stop_name");

    // Result
    public static readonly ResourceKey ResultDone = ResourceKey.For("bulk_create.result.done");

    public static readonly ResourceKey ResultStopped = ResourceKey.For("bulk_create.result.stopped");

    /// <summary>
    /// The result keys each read their own resource under "bulk_create.result.", and none is shared
    /// with the review keys. Review wording and result wording stay apart even where their names
    /// match, as with ReviewStock and ResultStock.
    /// </summary>
    public static readonly ResourceKey ResultMade = ResourceKey.For("bulk_create.result.made");

    public static readonly ResourceKey ResultMissing = ResourceKey.For("bulk_create.result.missing");

    public static readonly ResourceKey ResultLeftOut = ResourceKey.For("bulk_create.result.left_out");

    public static readonly ResourceKey ResultDuplicate = ResourceKey.For("bulk_create.result.duplicate");

    public static readonly ResourceKey ResultFailed = ResourceKey.For("bulk_create.result.failed");

    public static readonly ResourceKey ResultNotReached = ResourceKey.For("bulk_create.result.not_reached");

    public static readonly ResourceKey ResultNewCategories = ResourceKey.For("bulk_create.result.new_categories");

    public static readonly ResourceKey ResultNewBrands = ResourceKey.For("bulk_create.result.new_brands");

    public static readonly ResourceKey ResultPacks = ResourceKey.For("bulk_create.result.packs");

    public static readonly ResourceKey ResultStock = ResourceKey.For("bulk_create.result.stock");

    public static readonly ResourceKey ResultRecord = ResourceKey.For("bulk_create.result.record");

    public static readonly ResourceKey ResultStays = ResourceKey.For("bulk_create.result.stays");

    public static readonly ResourceKey ResultKeptHeading = ResourceKey.For("bulk_create.result.kept_heading");

    public static readonly ResourceKey ResultShow = ResourceKey.For("bulk_create.result.show");

    public static readonly ResourceKey ResultEdit = ResourceKey.For("bulk_create.result.edit");

    public static readonly ResourceKey ResultPrint = ResourceKey.For("bulk_create.result.print");

    /// <summary>
    /// ColumnTitles, declared below, reads these fields when it is built. Static initialisers run
    /// in text order, so the table must stay after every field of this class that it names.
    /// Otherwise it would store those fields' unset default values, and ColumnTitleText would pass
    /// them on to the localiser.
    /// </summary>
    public static readonly ResourceKey ResultAddMore = ResourceKey.For("bulk_create.result.add_more");

    /// <summary>The sheet column ids that have a key of their own.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, ResourceKey> ColumnTitles =
        new(System.StringComparer.Ordinal)
        {
            ["name"] = ColumnName,
            ["receipt_name"] = ColumnReceiptName,
            ["sku"] = ColumnSku,
            ["description"] = ColumnDescription,
            ["shelf_location"] = ColumnShelfLocation,
            ["category"] = ColumnCategory,
            ["brand"] = ColumnBrand,
            ["unit"] = ColumnUnit,
            ["type"] = ColumnType,
            ["serial_capture"] = ProductsPageStringKeys.SerialTracked,
            ["device_type"] = DeviceStringKeys.TypeLabel,
            ["price"] = ColumnPrice,
            ["cost"] = ColumnCost,
            ["min_selling_price"] = ColumnMinSellingPrice,
            ["mrp"] = ColumnMrp,
            ["price_tax_inclusive"] = ColumnPriceTaxInclusive,
            ["tax_group"] = ColumnTaxGroup,
            ["profit"] = ColumnProfit,
            ["discount_prohibited"] = ColumnDiscountProhibited,
            ["price_change_allowed"] = ColumnPriceChangeAllowed,
            ["opening_qty"] = ColumnOpeningQty,
            ["bought_qty"] = BulkCreateBoughtStringKeys.ColumnBought,
            ["reorder_minimum"] = ColumnReorderMinimum,
            ["reorder_point"] = ColumnReorderPoint,
            ["reorder_quantity"] = ColumnReorderQuantity,
            ["batch_tracked"] = ColumnBatchTracked,
            ["expiry_tracked"] = ColumnExpiryTracked,
            ["medicine"] = ProductsPageStringKeys.MedicineTick,
            ["generic_name"] = ColumnGenericName,
            ["salt_composition"] = ColumnSaltComposition,
            ["strength"] = ColumnStrength,
            ["dosage_form"] = ColumnDosageForm,
            ["storage_conditions"] = ColumnStorageConditions,
            ["barcode"] = ColumnBarcode,
            ["box_size"] = ColumnBoxSize,
            ["box_price"] = ColumnBoxPrice,
            ["box_barcode"] = ColumnBoxBarcode,
            ["box_stock"] = ColumnBoxStock,
            ["carton_size"] = ColumnCartonSize,
            ["carton_price"] = ColumnCartonPrice,
            ["carton_barcode"] = ColumnCartonBarcode,
            ["carton_stock"] = ColumnCartonStock,
            ["strip_size"] = ColumnStripSize,
            ["strip_price"] = ColumnStripPrice,
            ["strip_barcode"] = ColumnStripBarcode,
            ["strip_stock"] = ColumnStripStock
        };
}
