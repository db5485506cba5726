/*
 * Declares the Products Page's localisation keys as static readonly fields, each built once by
 * ResourceKey.For from a dotted string, and gathers some of them into Table as pairs of a short
 * option name and a key. C# runs static initializers in textual order the first time the class is
 * touched, so every field is built before Table's initializer runs and captures it. Any key can be
 * reached through its field. Keys with a Table pair can also be looked up by an option string such
 * as "filter_source_all". Keys without a pair are reachable only through their fields.
 */
namespace TalroVia.Presentation.Localisation;

using TalroVia.Domain.Catalog;
using System.Collections.Generic;

/// <summary>The Products Page's strings, one key per spoken string.</summary>
public static class CatalogueLibraryPageStringKeys
{
    /// <summary>
    /// Each key string here is "library.page." followed by a group and a name. Table's option name
    /// joins that group and name with an underscore, so "library.page.frame.loading" appears there
    /// as "frame_loading".
    /// </summary>
    public static readonly ResourceKey FrameLoading = ResourceKey.For("library.page.frame.loading");
    public static readonly ResourceKey FrameFailure = ResourceKey.For("library.page.frame.failure");
    public static readonly ResourceKey FrameClientHeading = ResourceKey.For("library.page.frame.client_heading");
    /// <summary>The page's create action on its top line.</summary>
    public static readonly ResourceKey FrameAddCatalogue = ResourceKey.For("library.page.frame.add_catalogue");
    /// <summary>
    /// This is a separate key from FrameAddCatalogue, and each has its own Table pair,
    /// "frame_add_catalogue_name" and "frame_add_catalogue".
    /// </summary>
    public static readonly ResourceKey FrameAddCatalogueName = ResourceKey.For("library.page.frame.add_catalogue_name");
    /// <summary>
    /// The empty-state group holds a heading, a text, three numbered steps with a title key and a
    /// text key each, and an import line. All nine of these keys have Table pairs.
    /// </summary>
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("library.page.empty.heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("library.page.empty.text");
    public static readonly ResourceKey EmptyStep1Title = ResourceKey.For("library.page.empty.step1_title");
    public static readonly ResourceKey EmptyStep1Text = ResourceKey.For("library.page.empty.step1_text");
    public static readonly ResourceKey EmptyStep2Title = ResourceKey.For("library.page.empty.step2_title");
    public static readonly ResourceKey EmptyStep2Text = ResourceKey.For("library.page.empty.step2_text");
    public static readonly ResourceKey EmptyStep3Title = ResourceKey.For("library.page.empty.step3_title");
    public static readonly ResourceKey EmptyStep3Text = ResourceKey.For("library.page.empty.step3_text");
    public static readonly ResourceKey EmptyImportLine = ResourceKey.For("library.page.empty.import_line");
    /// <summary>
    /// All three search keys and all four scan keys below have Table pairs, under the "search_" and
    /// "scan_" prefixes.
    /// </summary>
    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("library.page.search.placeholder");
    public static readonly ResourceKey SearchName = ResourceKey.For("library.page.search.name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("library.page.search.clear");

    // The scan box.
    public static readonly ResourceKey ScanPlaceholder = ResourceKey.For("library.page.scan.placeholder");
    public static readonly ResourceKey ScanName = ResourceKey.For("library.page.scan.name");
    public static readonly ResourceKey ScanNotFound = ResourceKey.For("library.page.scan.not_found");
    public static readonly ResourceKey ScanInShop = ResourceKey.For("library.page.scan.in_shop");

    // The Products Page's filters:
    public static readonly ResourceKey FilterSource = ResourceKey.For("library.page.filter.source");
    /// <summary>
    /// All fifteen filter keys, from FilterSource through FilterClear, have Table pairs. A name
    /// that already holds an underscore keeps the same rule, so
    /// "library.page.filter.category_search" becomes "filter_category_search".
    /// </summary>
    public static readonly ResourceKey FilterSourceAll = ResourceKey.For("library.page.filter.source_all");
    public static readonly ResourceKey FilterSourceItem = ResourceKey.For("library.page.filter.source_item");
    public static readonly ResourceKey FilterSourceMoved = ResourceKey.For("library.page.filter.source_moved");
    public static readonly ResourceKey FilterCategory = ResourceKey.For("library.page.filter.category");
    public static readonly ResourceKey FilterBrand = ResourceKey.For("library.page.filter.brand");
    public static readonly ResourceKey FilterCategorySearch = ResourceKey.For("library.page.filter.category_search");
    public static readonly ResourceKey FilterBrandSearch = ResourceKey.For("library.page.filter.brand_search");
    public static readonly ResourceKey FilterAny = ResourceKey.For("library.page.filter.any");
    public static readonly ResourceKey FilterTitle = ResourceKey.For("library.page.filter.title");
    public static readonly ResourceKey FilterSearchLabel = ResourceKey.For("library.page.filter.search_label");
    public static readonly ResourceKey FilterScanLabel = ResourceKey.For("library.page.filter.scan_label");
    public static readonly ResourceKey FilterShow = ResourceKey.For("library.page.filter.show");
    public static readonly ResourceKey FilterNoMatches = ResourceKey.For("library.page.filter.no_matches");
    public static readonly ResourceKey FilterClear = ResourceKey.For("library.page.filter.clear");

    // The table's header cells:
    public static readonly ResourceKey ColCategory = ResourceKey.For("library.page.col.category");
    public static readonly ResourceKey ColBrand = ResourceKey.For("library.page.col.brand");
    public static readonly ResourceKey ColVariants = ResourceKey.For("library.page.col.variants");
    /// <summary>
    /// ColMrp has no Table pair, unlike ColCategory, ColBrand, ColVariants and ColCode beside it,
    /// so it is reached only through this field.
    /// </summary>
    public static readonly ResourceKey ColMrp = ResourceKey.For("library.page.col.mrp");
    public static readonly ResourceKey ColCode = ResourceKey.For("library.page.col.code");
    /// <summary>
    /// This row key sits among the header cells but follows the row group's naming; its Table pair
    /// is "row_variant_unavailable".
    /// </summary>
    public static readonly ResourceKey RowVariantUnavailable = ResourceKey.For("library.page.row.variant_unavailable");
    // The row expander's state words.
    public static readonly ResourceKey RowExpand = ResourceKey.For("library.page.row.expand");
    /// <summary>
    /// Neither RowExpand nor RowCollapse has a Table pair.
    /// </summary>
    public static readonly ResourceKey RowCollapse = ResourceKey.For("library.page.row.collapse");

    // The page's selection bar.
    public static readonly ResourceKey BarSelecting = ResourceKey.For("library.page.bar.selecting");
    /// <summary>The bar's import action.</summary>
    public static readonly ResourceKey BarImport = ResourceKey.For("library.page.bar.import");
    /// <summary>
    /// From BarSelecting through BarStopping, and then BarChecked through BarSkipped, none of the
    /// bar keys has a Table pair, so each is reached only through its field.
    /// </summary>
    public static readonly ResourceKey BarAddAll = ResourceKey.For("library.page.bar.add_all");
    public static readonly ResourceKey BarImportFirst = ResourceKey.For("library.page.bar.import_first");
    public static readonly ResourceKey BarAddAllFirst = ResourceKey.For("library.page.bar.add_all_first");
    public static readonly ResourceKey BarPreparing = ResourceKey.For("library.page.bar.preparing");
    public static readonly ResourceKey BarCreating = ResourceKey.For("library.page.bar.creating");
    public static readonly ResourceKey BarFinishing = ResourceKey.For("library.page.bar.finishing");
    public static readonly ResourceKey BarStopping = ResourceKey.For("library.page.bar.stopping");

    public static readonly ResourceKey BarChecked = ResourceKey.For("library.page.bar.checked");
    public static readonly ResourceKey BarCreated = ResourceKey.For("library.page.bar.created");
    public static readonly ResourceKey BarFailed = ResourceKey.For("library.page.bar.failed");
    public static readonly ResourceKey BarSkipped = ResourceKey.For("library.page.bar.skipped");
    /// <summary>
    /// BarStop and BarNoCreate are the only bar keys in this block with Table pairs. BarDelete,
    /// just below, has none.
    /// </summary>
    public static readonly ResourceKey BarStop = ResourceKey.For("library.page.bar.stop");
    public static readonly ResourceKey BarNoCreate = ResourceKey.For("library.page.bar.no_create");
    public static readonly ResourceKey BarDelete = ResourceKey.For("library.page.bar.delete");
    /// <summary>
    /// The delete keys use the "library.delete." prefix without "page.", yet Table still forms
    /// their option names from the group and name, so "library.delete.forever" becomes
    /// "delete_forever". Only DeleteForever, DeleteShopSafe, DeleteComesBack, DeleteAcknowledge and
    /// DeleteCancel have Table pairs.
    /// </summary>
    public static readonly ResourceKey DeleteTitle = ResourceKey.For("library.delete.title");
    public static readonly ResourceKey DeleteIntro = ResourceKey.For("library.delete.intro");
    public static readonly ResourceKey DeleteIntroOptions = ResourceKey.For("library.delete.intro_options");
    public static readonly ResourceKey DeleteForever = ResourceKey.For("library.delete.forever");
    public static readonly ResourceKey DeleteShopSafe = ResourceKey.For("library.delete.shop_safe");
    public static readonly ResourceKey DeleteComesBack = ResourceKey.For("library.delete.comes_back");
    public static readonly ResourceKey DeleteAcknowledge = ResourceKey.For("library.delete.acknowledge");
    public static readonly ResourceKey DeleteConfirm = ResourceKey.For("library.delete.confirm");
    public static readonly ResourceKey DeleteCancel = ResourceKey.For("library.delete.cancel");
    public static readonly ResourceKey DeleteDone = ResourceKey.For("library.delete.done");
    public static readonly ResourceKey DeleteKeptNote = ResourceKey.For("library.delete.kept_note");
    public static readonly ResourceKey DeleteRemovedNote = ResourceKey.For("library.delete.removed_note");
    public static readonly ResourceKey DeleteNothing = ResourceKey.For("library.delete.nothing");
    public static readonly ResourceKey DeleteNotDone = ResourceKey.For("library.delete.not_done");
    /// <summary>
    /// All four chip keys have Table pairs, from "chip_all" to "chip_name".
    /// </summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("library.page.chip.all");
    public static readonly ResourceKey ChipNotInShop = ResourceKey.For("library.page.chip.not_in_shop");
    public static readonly ResourceKey ChipInShop = ResourceKey.For("library.page.chip.in_shop");
    public static readonly ResourceKey ChipName = ResourceKey.For("library.page.chip.name");
    /// <summary>
    /// BarHint is declared apart from the other bar keys and is paired in Table as "bar_hint".
    /// </summary>
    public static readonly ResourceKey BarHint = ResourceKey.For("library.page.bar.hint");
    /// <summary>
    /// ColTick, ColProduct and ColPacks have Table pairs, but ColPrice does not, so it is reached
    /// only through its field.
    /// </summary>
    public static readonly ResourceKey ColTick = ResourceKey.For("library.page.col.tick");
    public static readonly ResourceKey ColProduct = ResourceKey.For("library.page.col.product");
    public static readonly ResourceKey ColPacks = ResourceKey.For("library.page.col.packs");
    public static readonly ResourceKey ColPrice = ResourceKey.For("library.page.col.price");
    /// <summary>
    /// Every row key from here through RowTickName has a Table pair, and so does each of the four
    /// rows keys below.
    /// </summary>
    public static readonly ResourceKey RowInShop = ResourceKey.For("library.page.row.in_shop");
    public static readonly ResourceKey RowDiscontinued = ResourceKey.For("library.page.row.discontinued");

    public static readonly ResourceKey RowFamily = ResourceKey.For("library.page.row.family");
    public static readonly ResourceKey RowPriceNote = ResourceKey.For("library.page.row.price_note");
    public static readonly ResourceKey RowTickName = ResourceKey.For("library.page.row.tick_name");
    public static readonly ResourceKey RowsCaptionQuery = ResourceKey.For("library.page.rows.caption_query");
    public static readonly ResourceKey RowsCaption = ResourceKey.For("library.page.rows.caption");
    public static readonly ResourceKey RowsEmpty = ResourceKey.For("library.page.rows.empty");
    public static readonly ResourceKey RowsName = ResourceKey.For("library.page.rows.name");
    /// <summary>
    /// ChangesLine has no Table pair. Every other changes key after it does, from "changes_see" to
    /// "changes_none_value".
    /// </summary>
    public static readonly ResourceKey ChangesLine = ResourceKey.For("library.page.changes.line");
    public static readonly ResourceKey ChangesSee = ResourceKey.For("library.page.changes.see");
    public static readonly ResourceKey ChangesHide = ResourceKey.For("library.page.changes.hide");
    public static readonly ResourceKey ChangesTitle = ResourceKey.For("library.page.changes.title");
    public static readonly ResourceKey ChangesNote = ResourceKey.For("library.page.changes.note");
    public static readonly ResourceKey ChangesColProduct = ResourceKey.For("library.page.changes.col_product");
    public static readonly ResourceKey ChangesColOldHint = ResourceKey.For("library.page.changes.col_old_hint");
    public static readonly ResourceKey ChangesColNewHint = ResourceKey.For("library.page.changes.col_new_hint");
    public static readonly ResourceKey ChangesColOldMrp = ResourceKey.For("library.page.changes.col_old_mrp");
    public static readonly ResourceKey ChangesColNewMrp = ResourceKey.For("library.page.changes.col_new_mrp");
    public static readonly ResourceKey ChangesColShop = ResourceKey.For("library.page.changes.col_shop");
    public static readonly ResourceKey ChangesNoneValue = ResourceKey.For("library.page.changes.none_value");

    public static readonly ResourceKey FamilyOptionLabel = ResourceKey.For("library.page.family.option_label");

    /// <summary>
    /// Of the result keys in this block, ResultShowProducts, ResultEditInBulk, ResultStoppedNote
    /// and ResultStoppedNone have Table pairs. The added, skipped and failed keys between them,
    /// from ResultAddedBulk to ResultFailedNames, do not.
    /// </summary>
    public static readonly ResourceKey ResultShowProducts = ResourceKey.For("library.page.result.show_products");
    public static readonly ResourceKey ResultEditInBulk = ResourceKey.For("library.page.result.edit_in_bulk");
    public static readonly ResourceKey ResultAddedBulk = ResourceKey.For("library.page.result.added_bulk");
    public static readonly ResourceKey ResultAddedLater = ResourceKey.For("library.page.result.added_later");
    public static readonly ResourceKey ResultAddedNoEdit = ResourceKey.For("library.page.result.added_no_edit");
    public static readonly ResourceKey ResultSkippedNote = ResourceKey.For("library.page.result.skipped_note");
    public static readonly ResourceKey ResultFailedNote = ResourceKey.For("library.page.result.failed_note");
    public static readonly ResourceKey ResultFailedNames = ResourceKey.For("library.page.result.failed_names");
    public static readonly ResourceKey ResultStoppedNote = ResourceKey.For("library.page.result.stopped_note");
    public static readonly ResourceKey ResultStoppedNone = ResourceKey.For("library.page.result.stopped_none");

    /// <summary>
    /// All five keys from ResultDismiss to ResultNotDone have Table pairs.
    /// </summary>
    public static readonly ResourceKey ResultDismiss = ResourceKey.For("library.page.result.dismiss");
    public static readonly ResourceKey ResultRefused = ResourceKey.For("library.page.result.refused");
    public static readonly ResourceKey ResultNothingAdded = ResourceKey.For("library.page.result.nothing_added");
    public static readonly ResourceKey ResultDenied = ResourceKey.For("library.page.result.denied");
    public static readonly ResourceKey ResultNotDone = ResourceKey.For("library.page.result.not_done");

    /// <summary>
    /// None of the four keys from ResultNothingMade to ResultTooMany has a Table pair, and neither
    /// does ResultVariantsNote below.
    /// </summary>
    public static readonly ResourceKey ResultNothingMade = ResourceKey.For("library.page.result.nothing_made");
    public static readonly ResourceKey ResultMoreTicked = ResourceKey.For("library.page.result.more_ticked");
    public static readonly ResourceKey ResultMoreMatches = ResourceKey.For("library.page.result.more_matches");
    public static readonly ResourceKey ResultTooMany = ResourceKey.For("library.page.result.too_many");

    public static readonly ResourceKey ResultVariantsNote = ResourceKey.For("library.page.result.variants_note");

    /// <summary>
    /// AddallTitle and every key from AddallIntro to AddallNothing have Table pairs. The three
    /// first-add forms declared between them do not, so those are reached only through their
    /// fields.
    /// </summary>
    public static readonly ResourceKey AddallTitle = ResourceKey.For("library.page.addall.title");
    /// <summary>The first-add title form (when no product was previously filed).</summary>
    public static readonly ResourceKey AddallTitleFirst = ResourceKey.For("library.page.addall.title_first");
    /// <summary>The first-add intro form (when no product was previously filed).</summary>
    public static readonly ResourceKey AddallIntroFirst = ResourceKey.For("library.page.addall.intro_first");
    /// <summary>The first-add confirmation question (when no product was previously filed).</summary>
    public static readonly ResourceKey AddallConfirmFirst = ResourceKey.For("library.page.addall.confirm_first");
    public static readonly ResourceKey AddallIntro = ResourceKey.For("library.page.addall.intro");
    public static readonly ResourceKey AddallReadFirst = ResourceKey.For("library.page.addall.read_first");
    public static readonly ResourceKey AddallPrices = ResourceKey.For("library.page.addall.prices");
    public static readonly ResourceKey AddallNoStock = ResourceKey.For("library.page.addall.no_stock");
    public static readonly ResourceKey AddallLongLists = ResourceKey.For("library.page.addall.long_lists");
    public static readonly ResourceKey AddallUndo = ResourceKey.For("library.page.addall.undo");
    public static readonly ResourceKey AddallAcknowledge = ResourceKey.For("library.page.addall.acknowledge");
    public static readonly ResourceKey AddallConfirm = ResourceKey.For("library.page.addall.confirm");
    public static readonly ResourceKey AddallCancel = ResourceKey.For("library.page.addall.cancel");
    public static readonly ResourceKey AddallNothing = ResourceKey.For("library.page.addall.nothing");

    /// <summary>
    /// This initializer runs after every field above because static initializers run in textual
    /// order. Moving this property above a field would capture that field's default value instead
    /// of its key. Each option string is the key string with "library." and any "page." dropped and
    /// the remaining dots turned into underscores, so "library.page.changes.col_old_mrp" becomes
    /// "changes_col_old_mrp". The property is get-only and typed as IReadOnlyList, and it holds
    /// pairs for only some of the fields. A new key gets a pair only when a pair is written here as
    /// well.
    /// </summary>
    public static IReadOnlyList<(string Option, ResourceKey Key)> Table { get; } =
    [
        ("frame_loading", FrameLoading), ("frame_failure", FrameFailure),
        ("frame_client_heading", FrameClientHeading),
        ("frame_add_catalogue", FrameAddCatalogue),
        ("frame_add_catalogue_name", FrameAddCatalogueName),
        ("empty_heading", EmptyHeading), ("empty_text", EmptyText),
        ("empty_step1_title", EmptyStep1Title),
        ("empty_step1_text", EmptyStep1Text),
        ("empty_step2_title", EmptyStep2Title), ("empty_step2_text", EmptyStep2Text),
        ("empty_step3_title", EmptyStep3Title), ("empty_step3_text", EmptyStep3Text),
        ("empty_import_line", EmptyImportLine),
        ("search_placeholder", SearchPlaceholder), ("search_name", SearchName),
        ("search_clear", SearchClear),
        ("scan_placeholder", ScanPlaceholder), ("scan_name", ScanName),
        ("scan_not_found", ScanNotFound),
        ("scan_in_shop", ScanInShop),
        ("filter_source", FilterSource), ("filter_source_all", FilterSourceAll),
        ("filter_source_item", FilterSourceItem), ("filter_source_moved", FilterSourceMoved),
        ("filter_category", FilterCategory), ("filter_brand", FilterBrand),
        ("filter_category_search", FilterCategorySearch),
        ("filter_brand_search", FilterBrandSearch),
        ("filter_any", FilterAny), ("filter_title", FilterTitle),
        ("filter_search_label", FilterSearchLabel), ("filter_scan_label", FilterScanLabel),
        ("filter_show", FilterShow), ("filter_no_matches", FilterNoMatches),
        ("filter_clear", FilterClear),
        ("col_category", ColCategory), ("col_brand", ColBrand),
        ("col_variants", ColVariants), ("col_code", ColCode),
        ("row_variant_unavailable", RowVariantUnavailable),
        ("delete_forever", DeleteForever),
        ("delete_shop_safe", DeleteShopSafe),
        ("delete_comes_back", DeleteComesBack),
        ("delete_acknowledge", DeleteAcknowledge),
        ("delete_cancel", DeleteCancel),
        ("chip_all", ChipAll), ("chip_not_in_shop", ChipNotInShop),
        ("chip_in_shop", ChipInShop), ("chip_name", ChipName),
        ("bar_hint", BarHint),
        ("bar_stop", BarStop), ("bar_no_create", BarNoCreate),
        ("col_tick", ColTick), ("col_product", ColProduct), ("col_packs", ColPacks),
        ("row_in_shop", RowInShop), ("row_discontinued", RowDiscontinued),
        ("row_family", RowFamily), ("row_price_note", RowPriceNote),
        ("row_tick_name", RowTickName),
        ("rows_caption_query", RowsCaptionQuery), ("rows_caption", RowsCaption),
        ("rows_empty", RowsEmpty), ("rows_name", RowsName),
        ("changes_see", ChangesSee),
        ("changes_hide", ChangesHide), ("changes_title", ChangesTitle),
        ("changes_note", ChangesNote), ("changes_col_product", ChangesColProduct),
        ("changes_col_old_hint", ChangesColOldHint),
        ("changes_col_new_hint", ChangesColNewHint),
        ("changes_col_old_mrp", ChangesColOldMrp),
        ("changes_col_new_mrp", ChangesColNewMrp),
        ("changes_col_shop", ChangesColShop), ("changes_none_value", ChangesNoneValue),
        ("family_option_label", FamilyOptionLabel),
        ("result_show_products", ResultShowProducts),
        ("result_edit_in_bulk", ResultEditInBulk), ("result_stopped_note", ResultStoppedNote),
        ("result_stopped_none", ResultStoppedNone),
        ("result_dismiss", ResultDismiss),
        ("result_refused", ResultRefused),
        ("result_nothing_added", ResultNothingAdded),
        ("result_denied", ResultDenied), ("result_not_done", ResultNotDone),
        ("addall_title", AddallTitle), ("addall_intro", AddallIntro),
        ("addall_read_first", AddallReadFirst), ("addall_prices", AddallPrices),
        ("addall_no_stock", AddallNoStock),
        ("addall_long_lists", AddallLongLists), ("addall_undo", AddallUndo),
        ("addall_acknowledge", AddallAcknowledge), ("addall_confirm", AddallConfirm),
        ("addall_cancel", AddallCancel), ("addall_nothing", AddallNothing),
    ];
}
