/*
 * Holds the bulk editor's text keys as static readonly ResourceKey fields, each built once from a
 * dotted string passed to ResourceKey.For. BulkEditPageStringKeys covers the bulk_edit.page,
 * choose, review, history and leave sections, and BulkEditScopeStringKeys holds the
 * bulk_edit.scope keys. Both classes carry the same EditionFeature(Feature.BulkEdit) attribute.
 * The string literal, not the field name, is what ResourceKey.For receives. Renaming a field
 * leaves its key unchanged, while editing a literal changes which key callers get. The fields are
 * readonly, so they are set once when each class initialises and cannot be reassigned.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys the bulk editor asks for.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public static class BulkEditPageStringKeys
{
    // ---------------------------------------------------------- the page

    public static readonly ResourceKey PageTitle = ResourceKey.For("bulk_edit.page.title");
    /// <summary>
    /// PageTitleReview is its own literal, bulk_edit.page.title_review, and is not built from
    /// PageTitle at run time. Each variant gets a separate field.
    /// </summary>
    public static readonly ResourceKey PageTitleReview = ResourceKey.For("bulk_edit.page.title_review");

    /// <summary>
    /// Inside the page section, the last segment uses underscores, as in menus_name, and the field
    /// name is that segment in PascalCase with a Page prefix.
    /// </summary>
    public static readonly ResourceKey PageSubtitleChoose = ResourceKey.For("bulk_edit.page.subtitle_choose");
    public static readonly ResourceKey PageMenus = ResourceKey.For("bulk_edit.page.menus");
    public static readonly ResourceKey PageMenusName = ResourceKey.For("bulk_edit.page.menus_name");

    /// <summary>
    /// PageChange and PageChangeName pair the same way as PageMenus and PageMenusName: a base key
    /// plus one ending in _name.
    /// </summary>
    public static readonly ResourceKey PageChange = ResourceKey.For("bulk_edit.page.change");
    public static readonly ResourceKey PageChangeName = ResourceKey.For("bulk_edit.page.change_name");

    /// <summary>
    /// PagePendingProducts is a separate string from PagePending, not a suffix applied to it, so
    /// editing one literal leaves the other untouched.
    /// </summary>
    public static readonly ResourceKey PageSourceChip = ResourceKey.For("bulk_edit.page.source_chip");
    public static readonly ResourceKey PagePending = ResourceKey.For("bulk_edit.page.pending");
    public static readonly ResourceKey PagePendingProducts = ResourceKey.For("bulk_edit.page.pending_products");
    public static readonly ResourceKey PageRefused = ResourceKey.For("bulk_edit.page.refused");
    public static readonly ResourceKey PageGoTo = ResourceKey.For("bulk_edit.page.go_to");
    public static readonly ResourceKey PageDiscard = ResourceKey.For("bulk_edit.page.discard");
    public static readonly ResourceKey PageReview = ResourceKey.For("bulk_edit.page.review");
    public static readonly ResourceKey PageSavedAll = ResourceKey.For("bulk_edit.page.saved_all");

    /// <summary>
    /// PageStepReview is page.step_review, distinct from PageReview's page.review and from the
    /// review section keys, which sit under bulk_edit.review.
    /// </summary>
    public static readonly ResourceKey PageBack = ResourceKey.For("bulk_edit.page.back");
    public static readonly ResourceKey PageStepReview = ResourceKey.For("bulk_edit.page.step_review");
    public static readonly ResourceKey PageSettle = ResourceKey.For("bulk_edit.page.settle");

    /// <summary>
    /// PageReading is page.reading, while ChooseReading further down is choose.reading. The two
    /// differ only by section, so the middle segment decides which key a caller gets.
    /// </summary>
    public static readonly ResourceKey PageSave = ResourceKey.For("bulk_edit.page.save");
    public static readonly ResourceKey PageReading = ResourceKey.For("bulk_edit.page.reading");
    public static readonly ResourceKey PageSaving = ResourceKey.For("bulk_edit.page.saving");
    public static readonly ResourceKey PageDialogName = ResourceKey.For("bulk_edit.page.dialog_name");
    public static readonly ResourceKey PageReadFailed = ResourceKey.For("bulk_edit.page.read_failed");
    public static readonly ResourceKey PageRefreshFailed = ResourceKey.For("bulk_edit.page.refresh_failed");
    public static readonly ResourceKey PageSavedNotRefreshed = ResourceKey.For("bulk_edit.page.saved_not_refreshed");

    /// <summary>
    /// PageNotAllowed is page.not_allowed and HistoryNotAllowed is history.not_allowed. They are
    /// separate keys, so changing one string does not move the other.
    /// </summary>
    public static readonly ResourceKey PageNothingToSave = ResourceKey.For("bulk_edit.page.nothing_to_save");
    public static readonly ResourceKey PageNotAllowed = ResourceKey.For("bulk_edit.page.not_allowed");
    public static readonly ResourceKey PageNotMain = ResourceKey.For("bulk_edit.page.not_main");

    /// <summary>
    /// PageLocked and PageSaveFailed join PageReadFailed and PageRefreshFailed above as four
    /// distinct strings in the page section.
    /// </summary>
    public static readonly ResourceKey PageLocked = ResourceKey.For("bulk_edit.page.locked");
    public static readonly ResourceKey PageSaveFailed = ResourceKey.For("bulk_edit.page.save_failed");

    /// <summary>
    /// The two tax keys differ only in their last segment, tax_not_permitted versus
    /// tax_unavailable. Both are plain ResourceKey values, so swapping them in a caller still
    /// compiles.
    /// </summary>
    public static readonly ResourceKey PageTaxNotPermitted = ResourceKey.For("bulk_edit.page.tax_not_permitted");
    public static readonly ResourceKey PageTaxUnavailable = ResourceKey.For("bulk_edit.page.tax_unavailable");

    /// <summary>
    /// The five draft keys all start their last segment with draft: draft, draft_open,
    /// draft_discard, draft_lost and draft_already_saved.
    /// </summary>
    public static readonly ResourceKey PageDraft = ResourceKey.For("bulk_edit.page.draft");
    public static readonly ResourceKey PageDraftOpen = ResourceKey.For("bulk_edit.page.draft_open");
    public static readonly ResourceKey PageDraftDiscard = ResourceKey.For("bulk_edit.page.draft_discard");
    public static readonly ResourceKey PageDraftLost = ResourceKey.For("bulk_edit.page.draft_lost");
    public static readonly ResourceKey PageDraftAlreadySaved = ResourceKey.For("bulk_edit.page.draft_already_saved");

    /// <summary>
    /// PageDiscardTitle, PageDiscardText and PageDiscardConfirm form a title, text, confirm triple,
    /// with PageKeepEditing as a fourth key. The drop group below repeats the triple without a
    /// keep-editing key.
    /// </summary>
    public static readonly ResourceKey PageDiscardTitle = ResourceKey.For("bulk_edit.page.discard_title");
    public static readonly ResourceKey PageDiscardText = ResourceKey.For("bulk_edit.page.discard_text");
    public static readonly ResourceKey PageDiscardConfirm = ResourceKey.For("bulk_edit.page.discard_confirm");
    public static readonly ResourceKey PageKeepEditing = ResourceKey.For("bulk_edit.page.keep_editing");

    /// <summary>
    /// The drop strings start with page.drop_, which keeps them apart from review.drop, held by
    /// ReviewDrop.
    /// </summary>
    public static readonly ResourceKey PageDropTitle = ResourceKey.For("bulk_edit.page.drop_title");
    public static readonly ResourceKey PageDropText = ResourceKey.For("bulk_edit.page.drop_text");
    public static readonly ResourceKey PageDropConfirm = ResourceKey.For("bulk_edit.page.drop_confirm");

    // ------------------------------------------------------------ Choose

    public static readonly ResourceKey ChooseStart = ResourceKey.For("bulk_edit.choose.start");
    /// <summary>
    /// The kind keys add a third level, bulk_edit.choose.kind.&lt;name&gt;. Each of the six kinds
    /// (all_active, filter, supplier, document, worklist and codes) has a matching key ending in
    /// _detail.
    /// </summary>
    public static readonly ResourceKey ChooseKindAllActive = ResourceKey.For("bulk_edit.choose.kind.all_active");
    public static readonly ResourceKey ChooseKindAllActiveDetail = ResourceKey.For("bulk_edit.choose.kind.all_active_detail");
    public static readonly ResourceKey ChooseKindFilter = ResourceKey.For("bulk_edit.choose.kind.filter");
    public static readonly ResourceKey ChooseKindFilterDetail = ResourceKey.For("bulk_edit.choose.kind.filter_detail");
    public static readonly ResourceKey ChooseKindSupplier = ResourceKey.For("bulk_edit.choose.kind.supplier");
    public static readonly ResourceKey ChooseKindSupplierDetail = ResourceKey.For("bulk_edit.choose.kind.supplier_detail");
    public static readonly ResourceKey ChooseKindDocument = ResourceKey.For("bulk_edit.choose.kind.document");
    public static readonly ResourceKey ChooseKindDocumentDetail = ResourceKey.For("bulk_edit.choose.kind.document_detail");
    public static readonly ResourceKey ChooseKindWorklist = ResourceKey.For("bulk_edit.choose.kind.worklist");
    public static readonly ResourceKey ChooseKindWorklistDetail = ResourceKey.For("bulk_edit.choose.kind.worklist_detail");
    public static readonly ResourceKey ChooseKindCodes = ResourceKey.For("bulk_edit.choose.kind.codes");
    public static readonly ResourceKey ChooseKindCodesDetail = ResourceKey.For("bulk_edit.choose.kind.codes_detail");

    /// <summary>
    /// The lead keys sit under choose.lead and cover five of those six kinds: filter, supplier,
    /// document, worklist and codes. all_active has no lead key.
    /// </summary>
    public static readonly ResourceKey ChooseLeadFilter = ResourceKey.For("bulk_edit.choose.lead.filter");
    public static readonly ResourceKey ChooseLeadSupplier = ResourceKey.For("bulk_edit.choose.lead.supplier");
    public static readonly ResourceKey ChooseLeadDocument = ResourceKey.For("bulk_edit.choose.lead.document");
    public static readonly ResourceKey ChooseLeadWorklist = ResourceKey.For("bulk_edit.choose.lead.worklist");
    public static readonly ResourceKey ChooseLeadCodes = ResourceKey.For("bulk_edit.choose.lead.codes");

    /// <summary>
    /// ChooseAddAll and ChooseAllNote sit directly under choose, outside the kind and lead
    /// sub-levels.
    /// </summary>
    public static readonly ResourceKey ChooseAddAll = ResourceKey.For("bulk_edit.choose.add_all");
    public static readonly ResourceKey ChooseAllNote = ResourceKey.For("bulk_edit.choose.all_note");

    /// <summary>
    /// ChoosePicksCapped here and ChooseDocumentsCapped below are two separate keys, picks_capped
    /// and documents_capped.
    /// </summary>
    public static readonly ResourceKey ChooseSearch = ResourceKey.For("bulk_edit.choose.search");
    public static readonly ResourceKey ChooseNothingMatches = ResourceKey.For("bulk_edit.choose.nothing_matches");
    public static readonly ResourceKey ChoosePicksCapped = ResourceKey.For("bulk_edit.choose.picks_capped");

    /// <summary>
    /// Two separator styles meet here. ChooseDocKind is choose.doc_kind with an underscore, while
    /// the nine document kinds that follow, from goods_received to promotion, sit under a dotted
    /// choose.doc level. A field name alone does not tell which separator its string uses, so read
    /// the literal.
    /// </summary>
    public static readonly ResourceKey ChooseDocKind = ResourceKey.For("bulk_edit.choose.doc_kind");
    public static readonly ResourceKey ChooseDocGoodsReceived = ResourceKey.For("bulk_edit.choose.doc.goods_received");
    public static readonly ResourceKey ChooseDocPurchaseOrder = ResourceKey.For("bulk_edit.choose.doc.purchase_order");
    public static readonly ResourceKey ChooseDocPurchaseBill = ResourceKey.For("bulk_edit.choose.doc.purchase_bill");
    public static readonly ResourceKey ChooseDocPurchaseReturn = ResourceKey.For("bulk_edit.choose.doc.purchase_return");
    public static readonly ResourceKey ChooseDocStockCount = ResourceKey.For("bulk_edit.choose.doc.stock_count");
    public static readonly ResourceKey ChooseDocStockAdjustment = ResourceKey.For("bulk_edit.choose.doc.stock_adjustment");
    public static readonly ResourceKey ChooseDocTransfer = ResourceKey.For("bulk_edit.choose.doc.transfer");
    public static readonly ResourceKey ChooseDocPriceList = ResourceKey.For("bulk_edit.choose.doc.price_list");
    public static readonly ResourceKey ChooseDocPromotion = ResourceKey.For("bulk_edit.choose.doc.promotion");
    /// <summary>
    /// ChooseDocSearch and ChooseDocNone return to the underscore style, choose.doc_search and
    /// choose.doc_none.
    /// </summary>
    public static readonly ResourceKey ChooseDocSearch = ResourceKey.For("bulk_edit.choose.doc_search");
    public static readonly ResourceKey ChooseDocNone = ResourceKey.For("bulk_edit.choose.doc_none");

    /// <summary>
    /// ChooseDocRow, ChooseDocAdd, ChooseDocNote and ChooseDocTick also use choose.doc_ with an
    /// underscore, like the capped key before them.
    /// </summary>
    public static readonly ResourceKey ChooseDocumentsCapped = ResourceKey.For("bulk_edit.choose.documents_capped");
    public static readonly ResourceKey ChooseDocRow = ResourceKey.For("bulk_edit.choose.doc_row");
    public static readonly ResourceKey ChooseDocAdd = ResourceKey.For("bulk_edit.choose.doc_add");
    public static readonly ResourceKey ChooseDocNote = ResourceKey.For("bulk_edit.choose.doc_note");
    public static readonly ResourceKey ChooseDocTick = ResourceKey.For("bulk_edit.choose.doc_tick");

    /// <summary>
    /// The eight worklist keys use a dotted choose.worklist level: incomplete, no_barcode,
    /// no_category, not_sold, low, out, reorder and expiring. ChooseWorklistLow and
    /// ChooseWorklistOut are different keys from ChooseFilterLow and ChooseFilterOut.
    /// </summary>
    public static readonly ResourceKey ChooseWorklistIncomplete = ResourceKey.For("bulk_edit.choose.worklist.incomplete");
    public static readonly ResourceKey ChooseWorklistNoBarcode = ResourceKey.For("bulk_edit.choose.worklist.no_barcode");
    public static readonly ResourceKey ChooseWorklistNoCategory = ResourceKey.For("bulk_edit.choose.worklist.no_category");
    public static readonly ResourceKey ChooseWorklistNotSold = ResourceKey.For("bulk_edit.choose.worklist.not_sold");
    public static readonly ResourceKey ChooseWorklistLow = ResourceKey.For("bulk_edit.choose.worklist.low");
    public static readonly ResourceKey ChooseWorklistOut = ResourceKey.For("bulk_edit.choose.worklist.out");
    public static readonly ResourceKey ChooseWorklistReorder = ResourceKey.For("bulk_edit.choose.worklist.reorder");
    public static readonly ResourceKey ChooseWorklistExpiring = ResourceKey.For("bulk_edit.choose.worklist.expiring");
    /// <summary>
    /// ChooseWorklistCount breaks that pattern with choose.worklist_count, an underscore rather
    /// than a dot. It therefore sits outside the dotted worklist level.
    /// </summary>
    public static readonly ResourceKey ChooseWorklistCount = ResourceKey.For("bulk_edit.choose.worklist_count");

    /// <summary>
    /// The four codes keys share the choose.codes_ stem: label, placeholder, add and unknown.
    /// </summary>
    public static readonly ResourceKey ChooseCodesLabel = ResourceKey.For("bulk_edit.choose.codes_label");
    public static readonly ResourceKey ChooseCodesPlaceholder = ResourceKey.For("bulk_edit.choose.codes_placeholder");
    public static readonly ResourceKey ChooseCodesAdd = ResourceKey.For("bulk_edit.choose.codes_add");
    public static readonly ResourceKey ChooseCodesUnknown = ResourceKey.For("bulk_edit.choose.codes_unknown");

    /// <summary>
    /// Every filter key uses choose.filter_. After ChooseFilterStock come any, in_stock, low, out
    /// and archived, five keys. ChooseFilterArchivedPart is a sixth, ending in archived_part.
    /// </summary>
    public static readonly ResourceKey ChooseFilterCategory = ResourceKey.For("bulk_edit.choose.filter_category");
    public static readonly ResourceKey ChooseFilterBrand = ResourceKey.For("bulk_edit.choose.filter_brand");
    public static readonly ResourceKey ChooseFilterStock = ResourceKey.For("bulk_edit.choose.filter_stock");
    public static readonly ResourceKey ChooseFilterAny = ResourceKey.For("bulk_edit.choose.filter_any");
    public static readonly ResourceKey ChooseFilterInStock = ResourceKey.For("bulk_edit.choose.filter_in_stock");
    public static readonly ResourceKey ChooseFilterLow = ResourceKey.For("bulk_edit.choose.filter_low");
    public static readonly ResourceKey ChooseFilterOut = ResourceKey.For("bulk_edit.choose.filter_out");
    public static readonly ResourceKey ChooseFilterArchived = ResourceKey.For("bulk_edit.choose.filter_archived");
    public static readonly ResourceKey ChooseFilterArchivedPart = ResourceKey.For("bulk_edit.choose.filter_archived_part");

    /// <summary>
    /// Each search key matches a filter heading: category, brand and stock above, plus attribute.
    /// The attribute heading is the plural ChooseFilterAttributes, while ChooseFilterAttributePart
    /// below is singular.
    /// </summary>
    public static readonly ResourceKey ChooseFilterCategorySearch = ResourceKey.For("bulk_edit.choose.filter_category_search");
    public static readonly ResourceKey ChooseFilterBrandSearch = ResourceKey.For("bulk_edit.choose.filter_brand_search");
    public static readonly ResourceKey ChooseFilterStockSearch = ResourceKey.For("bulk_edit.choose.filter_stock_search");
    public static readonly ResourceKey ChooseFilterAttributeSearch = ResourceKey.For("bulk_edit.choose.filter_attribute_search");
    public static readonly ResourceKey ChooseFilterAttributes = ResourceKey.For("bulk_edit.choose.filter_attributes");
    public static readonly ResourceKey ChooseFilterClear = ResourceKey.For("bulk_edit.choose.filter_clear");
    public static readonly ResourceKey ChooseFilterTotal = ResourceKey.For("bulk_edit.choose.filter_total");
    public static readonly ResourceKey ChooseFilterAddFiltered = ResourceKey.For("bulk_edit.choose.filter_add_filtered");
    public static readonly ResourceKey ChooseFilterAddOther = ResourceKey.For("bulk_edit.choose.filter_add_other");
    public static readonly ResourceKey ChooseFilterAttributePart = ResourceKey.For("bulk_edit.choose.filter_attribute_part");
    public static readonly ResourceKey ChooseFilterNamesMore = ResourceKey.For("bulk_edit.choose.filter_names_more");
    public static readonly ResourceKey ChooseFilterBack = ResourceKey.For("bulk_edit.choose.filter_back");

    /// <summary>
    /// ChooseToEdit, ChooseToEditCount and ChooseToEditEmpty share the to_edit stem, and
    /// ChooseRemove follows without it.
    /// </summary>
    public static readonly ResourceKey ChooseToEdit = ResourceKey.For("bulk_edit.choose.to_edit");
    public static readonly ResourceKey ChooseToEditCount = ResourceKey.For("bulk_edit.choose.to_edit_count");
    public static readonly ResourceKey ChooseToEditEmpty = ResourceKey.For("bulk_edit.choose.to_edit_empty");
    public static readonly ResourceKey ChooseRemove = ResourceKey.For("bulk_edit.choose.remove");

    /// <summary>
    /// The source keys track the kinds (filter, supplier, document, worklist and codes) and add
    /// products. ChooseSourceAll is source_all while its kind key is kind.all_active, so those two
    /// strings do not line up word for word.
    /// </summary>
    public static readonly ResourceKey ChooseSourceAll = ResourceKey.For("bulk_edit.choose.source_all");
    public static readonly ResourceKey ChooseSourceFilter = ResourceKey.For("bulk_edit.choose.source_filter");
    /// <summary>
    /// ChooseSourceFilterWith and ChooseSourceFilterExcluding extend source_filter with _with and
    /// _excluding, giving three filter source keys in all.
    /// </summary>
    public static readonly ResourceKey ChooseSourceFilterWith = ResourceKey.For("bulk_edit.choose.source_filter_with");
    public static readonly ResourceKey ChooseSourceFilterExcluding = ResourceKey.For("bulk_edit.choose.source_filter_excluding");
    public static readonly ResourceKey ChooseSourceSupplier = ResourceKey.For("bulk_edit.choose.source_supplier");
    public static readonly ResourceKey ChooseSourceDocument = ResourceKey.For("bulk_edit.choose.source_document");
    public static readonly ResourceKey ChooseSourceWorklist = ResourceKey.For("bulk_edit.choose.source_worklist");
    public static readonly ResourceKey ChooseSourceCodes = ResourceKey.For("bulk_edit.choose.source_codes");
    public static readonly ResourceKey ChooseSourceProducts = ResourceKey.For("bulk_edit.choose.source_products");

    /// <summary>
    /// ChooseBringOptions pairs with a _detail key as the kinds do, but under choose.bring_options,
    /// not the kind level.
    /// </summary>
    public static readonly ResourceKey ChooseBringOptions = ResourceKey.For("bulk_edit.choose.bring_options");
    public static readonly ResourceKey ChooseBringOptionsDetail = ResourceKey.For("bulk_edit.choose.bring_options_detail");
    public static readonly ResourceKey ChooseFirstOf = ResourceKey.For("bulk_edit.choose.first_of");
    public static readonly ResourceKey ChooseAndMore = ResourceKey.For("bulk_edit.choose.and_more");

    /// <summary>
    /// ChooseMenusNote and ChooseMenusKey live under choose, apart from PageMenus and PageMenusName
    /// under page.
    /// </summary>
    public static readonly ResourceKey ChooseOpen = ResourceKey.For("bulk_edit.choose.open");
    public static readonly ResourceKey ChooseMenusNote = ResourceKey.For("bulk_edit.choose.menus_note");
    public static readonly ResourceKey ChooseMenusKey = ResourceKey.For("bulk_edit.choose.menus_key");
    public static readonly ResourceKey ChooseReading = ResourceKey.For("bulk_edit.choose.reading");

    // ------------------------------------------------------------ Review

    public static readonly ResourceKey ReviewHeading = ResourceKey.For("bulk_edit.review.heading");

    /// <summary>
    /// The four review filters use review.filter_: all, prices, stock and other. ReviewFilterStock
    /// differs from ChooseFilterStock only by the section part of its string.
    /// </summary>
    public static readonly ResourceKey ReviewFilterAll = ResourceKey.For("bulk_edit.review.filter_all");
    public static readonly ResourceKey ReviewFilterPrices = ResourceKey.For("bulk_edit.review.filter_prices");
    public static readonly ResourceKey ReviewFilterStock = ResourceKey.For("bulk_edit.review.filter_stock");
    public static readonly ResourceKey ReviewFilterOther = ResourceKey.For("bulk_edit.review.filter_other");

    /// <summary>
    /// The four column keys share review.col_: product, what, was and now.
    /// </summary>
    public static readonly ResourceKey ReviewColProduct = ResourceKey.For("bulk_edit.review.col_product");
    public static readonly ResourceKey ReviewColWhat = ResourceKey.For("bulk_edit.review.col_what");
    public static readonly ResourceKey ReviewColWas = ResourceKey.For("bulk_edit.review.col_was");
    public static readonly ResourceKey ReviewColNow = ResourceKey.For("bulk_edit.review.col_now");

    /// <summary>
    /// ReviewStockNoteLot is a separate key whose string adds _lot to ReviewStockNote's stock_note.
    /// </summary>
    public static readonly ResourceKey ReviewEmpty = ResourceKey.For("bulk_edit.review.empty");
    public static readonly ResourceKey ReviewStockNote = ResourceKey.For("bulk_edit.review.stock_note");
    public static readonly ResourceKey ReviewStockNoteLot = ResourceKey.For("bulk_edit.review.stock_note_lot");

    /// <summary>
    /// ReviewSettle is review.settle and PageSettle is page.settle. ReviewSettleNone extends the
    /// review one with _none.
    /// </summary>
    public static readonly ResourceKey ReviewSettle = ResourceKey.For("bulk_edit.review.settle");
    public static readonly ResourceKey ReviewSettleNone = ResourceKey.For("bulk_edit.review.settle_none");
    public static readonly ResourceKey ReviewRefusedLine = ResourceKey.For("bulk_edit.review.refused_line");
    public static readonly ResourceKey ReviewGoToCell = ResourceKey.For("bulk_edit.review.go_to_cell");
    public static readonly ResourceKey ReviewDrop = ResourceKey.For("bulk_edit.review.drop");
    /// <summary>
    /// ReviewPutMine and ReviewKeepTheirs follow ReviewConflictLine, and ReviewMakeIt and
    /// ReviewKeepMine follow ReviewStockMovedLine. The grouping is by position only, since nothing
    /// in this class ties them.
    /// </summary>
    public static readonly ResourceKey ReviewConflictLine = ResourceKey.For("bulk_edit.review.conflict_line");
    public static readonly ResourceKey ReviewPutMine = ResourceKey.For("bulk_edit.review.put_mine");
    public static readonly ResourceKey ReviewKeepTheirs = ResourceKey.For("bulk_edit.review.keep_theirs");
    /// <summary>
    /// ReviewKeepMine (keep_mine) and ReviewKeepTheirs (keep_theirs) differ by one word, so a slip
    /// between them still yields a valid key.
    /// </summary>
    public static readonly ResourceKey ReviewStockMovedLine = ResourceKey.For("bulk_edit.review.stock_moved_line");
    public static readonly ResourceKey ReviewMakeIt = ResourceKey.For("bulk_edit.review.make_it");
    public static readonly ResourceKey ReviewKeepMine = ResourceKey.For("bulk_edit.review.keep_mine");

    /// <summary>
    /// These review keys are separate from HistoryAdjustments, which is history.adjustments. Note
    /// the singular adjustment_row and adjustment_lines against the plural adjustments and
    /// adjustments_none.
    /// </summary>
    public static readonly ResourceKey ReviewAdjustments = ResourceKey.For("bulk_edit.review.adjustments");
    public static readonly ResourceKey ReviewAdjustmentRow = ResourceKey.For("bulk_edit.review.adjustment_row");
    public static readonly ResourceKey ReviewAdjustmentLines = ResourceKey.For("bulk_edit.review.adjustment_lines");
    public static readonly ResourceKey ReviewAdjustmentsNone = ResourceKey.For("bulk_edit.review.adjustments_none");

    /// <summary>
    /// ReviewNewCategoriesNote extends new_categories with _note, while ReviewNote is a bare
    /// review.note.
    /// </summary>
    public static readonly ResourceKey ReviewNewCategories = ResourceKey.For("bulk_edit.review.new_categories");
    public static readonly ResourceKey ReviewNewCategoriesNote = ResourceKey.For("bulk_edit.review.new_categories_note");
    public static readonly ResourceKey ReviewNote = ResourceKey.For("bulk_edit.review.note");

    /// <summary>
    /// The three promise keys are promise, promise_today and promise_tomorrow. HistoryToday and
    /// HistoryYesterday further down are separate history keys.
    /// </summary>
    public static readonly ResourceKey ReviewPromise = ResourceKey.For("bulk_edit.review.promise");
    public static readonly ResourceKey ReviewPromiseToday = ResourceKey.For("bulk_edit.review.promise_today");
    public static readonly ResourceKey ReviewPromiseTomorrow = ResourceKey.For("bulk_edit.review.promise_tomorrow");

    /// <summary>
    /// ReviewSaved and ReviewSavedStock are two keys. PageSavedAll and PageSavedNotRefreshed in the
    /// page section are two more with similar stems.
    /// </summary>
    public static readonly ResourceKey ReviewReread = ResourceKey.For("bulk_edit.review.reread");
    public static readonly ResourceKey ReviewSaved = ResourceKey.For("bulk_edit.review.saved");
    public static readonly ResourceKey ReviewSavedStock = ResourceKey.For("bulk_edit.review.saved_stock");
    public static readonly ResourceKey ReviewChanges = ResourceKey.For("bulk_edit.review.changes");
    public static readonly ResourceKey ReviewApprovalDeclined = ResourceKey.For("bulk_edit.review.approval_declined");
    public static readonly ResourceKey ReviewStale = ResourceKey.For("bulk_edit.review.stale");

    // ------------------------------------------------------------ History

    public static readonly ResourceKey HistoryTitle = ResourceKey.For("bulk_edit.history.title");
    /// <summary>
    /// HistoryOpen and HistoryClose pair under bulk_edit.history. HistoryEmpty is history.empty,
    /// apart from ReviewEmpty's review.empty.
    /// </summary>
    public static readonly ResourceKey HistoryOpen = ResourceKey.For("bulk_edit.history.open");
    public static readonly ResourceKey HistoryClose = ResourceKey.For("bulk_edit.history.close");
    public static readonly ResourceKey HistoryLead = ResourceKey.For("bulk_edit.history.lead");
    public static readonly ResourceKey HistoryEmpty = ResourceKey.For("bulk_edit.history.empty");
    public static readonly ResourceKey HistoryCounts = ResourceKey.For("bulk_edit.history.counts");

    /// <summary>
    /// HistoryUndo, HistoryUndone and HistoryIsUndo are three distinct strings: undo, undone and
    /// is_undo. HistoryUndoneToast below is a fourth, undone_toast.
    /// </summary>
    public static readonly ResourceKey HistoryWho = ResourceKey.For("bulk_edit.history.who");
    public static readonly ResourceKey HistoryAdjustments = ResourceKey.For("bulk_edit.history.adjustments");
    public static readonly ResourceKey HistoryUndo = ResourceKey.For("bulk_edit.history.undo");
    public static readonly ResourceKey HistoryUntil = ResourceKey.For("bulk_edit.history.until");
    public static readonly ResourceKey HistoryUndone = ResourceKey.For("bulk_edit.history.undone");
    public static readonly ResourceKey HistoryIsUndo = ResourceKey.For("bulk_edit.history.is_undo");
    public static readonly ResourceKey HistoryTooLate = ResourceKey.For("bulk_edit.history.too_late");

    /// <summary>
    /// HistorySee and HistoryHide pair. The change keys that follow mix plural and singular stems
    /// as written: changes_end, changes_shown, change_line and change_values.
    /// </summary>
    public static readonly ResourceKey HistorySee = ResourceKey.For("bulk_edit.history.see");
    public static readonly ResourceKey HistoryHide = ResourceKey.For("bulk_edit.history.hide");
    public static readonly ResourceKey HistoryChangesEnd = ResourceKey.For("bulk_edit.history.changes_end");
    public static readonly ResourceKey HistoryChangesShown = ResourceKey.For("bulk_edit.history.changes_shown");
    public static readonly ResourceKey HistoryShowMore = ResourceKey.For("bulk_edit.history.show_more");
    public static readonly ResourceKey HistoryChangeLine = ResourceKey.For("bulk_edit.history.change_line");
    public static readonly ResourceKey HistoryChangeValues = ResourceKey.For("bulk_edit.history.change_values");

    public static readonly ResourceKey HistoryToday = ResourceKey.For("bulk_edit.history.today");
    public static readonly ResourceKey HistoryYesterday = ResourceKey.For("bulk_edit.history.yesterday");

    /// <summary>
    /// HistoryTooLateToast (too_late_toast) is separate from HistoryTooLate (too_late), just as
    /// HistoryUndoneToast is separate from HistoryUndone.
    /// </summary>
    public static readonly ResourceKey HistoryUndoneToast = ResourceKey.For("bulk_edit.history.undone_toast");
    public static readonly ResourceKey HistoryChangedSince = ResourceKey.For("bulk_edit.history.changed_since");
    public static readonly ResourceKey HistoryPutBackAnyway = ResourceKey.For("bulk_edit.history.put_back_anyway");
    public static readonly ResourceKey HistoryQuestionTitle = ResourceKey.For("bulk_edit.history.question_title");
    /// <summary>
    /// HistoryBelowZero, HistoryBelowZeroLine and HistoryStockWouldGoNegative are three independent
    /// literals, and none is derived from another.
    /// </summary>
    public static readonly ResourceKey HistoryBelowZero = ResourceKey.For("bulk_edit.history.below_zero");
    public static readonly ResourceKey HistoryBelowZeroLine = ResourceKey.For("bulk_edit.history.below_zero_line");
    public static readonly ResourceKey HistoryUndoAnyway = ResourceKey.For("bulk_edit.history.undo_anyway");
    public static readonly ResourceKey HistoryStockWouldGoNegative = ResourceKey.For("bulk_edit.history.stock_would_go_negative");
    public static readonly ResourceKey HistoryTooLateToast = ResourceKey.For("bulk_edit.history.too_late_toast");
    public static readonly ResourceKey HistoryAlreadyUndone = ResourceKey.For("bulk_edit.history.already_undone");

    /// <summary>
    /// HistoryNeedsManager, HistoryNotAllowed and HistoryUndoFailed close the history section, each
    /// under its own history.* string.
    /// </summary>
    public static readonly ResourceKey HistoryNeedsManager = ResourceKey.For("bulk_edit.history.needs_manager");
    public static readonly ResourceKey HistoryNotAllowed = ResourceKey.For("bulk_edit.history.not_allowed");
    public static readonly ResourceKey HistoryUndoFailed = ResourceKey.For("bulk_edit.history.undo_failed");

    // ------------------------------------------------------------ Leave

    public static readonly ResourceKey LeaveTitle = ResourceKey.For("bulk_edit.leave.title");
    /// <summary>
    /// The leave section uses bulk_edit.leave. LeaveDiscard and LeaveKeepEditing reuse the last
    /// segments of PageDiscard and PageKeepEditing, but the section part keeps the strings
    /// distinct.
    /// </summary>
    public static readonly ResourceKey LeaveLead = ResourceKey.For("bulk_edit.leave.lead");
    public static readonly ResourceKey LeaveShop = ResourceKey.For("bulk_edit.leave.shop");
    public static readonly ResourceKey LeaveDetail = ResourceKey.For("bulk_edit.leave.detail");
    public static readonly ResourceKey LeaveDiscard = ResourceKey.For("bulk_edit.leave.discard");
    /// <summary>
    /// LeaveLeave is bulk_edit.leave.leave. Its section and last segment are the same word, and the
    /// field name repeats it to match.
    /// </summary>
    public static readonly ResourceKey LeaveKeepEditing = ResourceKey.For("bulk_edit.leave.keep_editing");
    public static readonly ResourceKey LeaveLeave = ResourceKey.For("bulk_edit.leave.leave");
}

/// <summary>
/// The keys the scope hub and the library's banner speak. Same home and same
/// edition as <see cref="BulkEditPageStringKeys"/>.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public static class BulkEditScopeStringKeys
{
    /// <summary>
    /// Scope field names carry no section prefix, unlike the page class, yet each string still
    /// starts with bulk_edit.scope. For example, LibraryTitle maps to
    /// bulk_edit.scope.library_title.
    /// </summary>
    public static readonly ResourceKey LibraryTitle = ResourceKey.For("bulk_edit.scope.library_title");
    public static readonly ResourceKey Banner = ResourceKey.For("bulk_edit.scope.banner");
    public static readonly ResourceKey DraftTitle = ResourceKey.For("bulk_edit.scope.draft_title");

    /// <summary>
    /// The five edit_all keys are edit_all, edit_all_name, edit_all_title, edit_all_text and
    /// edit_all_confirm. Their title, text, confirm triple has the same shape as the page discard
    /// and drop groups.
    /// </summary>
    public static readonly ResourceKey EditAll = ResourceKey.For("bulk_edit.scope.edit_all");
    public static readonly ResourceKey EditAllName = ResourceKey.For("bulk_edit.scope.edit_all_name");
    public static readonly ResourceKey EditAllTitle = ResourceKey.For("bulk_edit.scope.edit_all_title");
    public static readonly ResourceKey EditAllText = ResourceKey.For("bulk_edit.scope.edit_all_text");
    public static readonly ResourceKey EditAllConfirm = ResourceKey.For("bulk_edit.scope.edit_all_confirm");

    /// <summary>
    /// UnpricedLeave extends unpriced with _leave, while ShowAll stands alone.
    /// </summary>
    public static readonly ResourceKey ShowAll = ResourceKey.For("bulk_edit.scope.show_all");
    public static readonly ResourceKey Unpriced = ResourceKey.For("bulk_edit.scope.unpriced");
    public static readonly ResourceKey UnpricedLeave = ResourceKey.For("bulk_edit.scope.unpriced_leave");

    /// <summary>
    /// Nothing and NoEdit map to bulk_edit.scope.nothing and bulk_edit.scope.no_edit. The field
    /// named Nothing is an ordinary ResourceKey, not a null or empty value.
    /// </summary>
    public static readonly ResourceKey Nothing = ResourceKey.For("bulk_edit.scope.nothing");
    public static readonly ResourceKey NoEdit = ResourceKey.For("bulk_edit.scope.no_edit");

    /// <summary>
    /// OtherDraftTitle, OtherDraftText and OtherDraftConfirm form another title, text, confirm
    /// triple, separate from the page draft keys under bulk_edit.page.
    /// </summary>
    public static readonly ResourceKey OtherDraftTitle = ResourceKey.For("bulk_edit.scope.other_draft_title");
    public static readonly ResourceKey OtherDraftText = ResourceKey.For("bulk_edit.scope.other_draft_text");
    public static readonly ResourceKey OtherDraftConfirm = ResourceKey.For("bulk_edit.scope.other_draft_confirm");

    /// <summary>
    /// OutsideBlocked is bulk_edit.scope.outside_blocked. Like every field in both classes, it is
    /// assigned once during type initialisation and is readonly afterwards.
    /// </summary>
    public static readonly ResourceKey OutsideBlocked = ResourceKey.For("bulk_edit.scope.outside_blocked");
}
