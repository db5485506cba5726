/*
 * Holds the localisation keys for the bulk-edit grid and the sheets and panels that open from it,
 * each one a static readonly ResourceKey built from a dotted string by ResourceKey.For. The class
 * is static and has no methods or mutable state: every field is set once, when the class is first
 * used, and cannot be reassigned afterwards. Callers refer to a key by its field name, but the
 * string passed to ResourceKey.For is the key itself. Renaming a field leaves the key unchanged,
 * while editing the string produces a different key. The fields are grouped by the surface that
 * displays them: grid, fill bar, refusals, hold reasons, packaging, the change, paste, formula and
 * columns sheets, the stock lot panel, the choice list and key hints.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every label the bulk-edit grid shows. Two languages, one key each, the
/// layouts carry no text of their own.
///
/// Naming: <c>bulk_edit.grid.*</c> for the surface, <c>bulk_edit.rule.*</c> for
/// the lines that would be saved and therefore travel to a headquarters
/// report, and <c>bulk_edit.lock.*</c> for why a choice is held. Refusals are
/// written to be read — what was typed, and the rule it broke — not coded, so a
/// shopkeeper never meets a bare constraint name.
/// </summary>
[EditionFeature(Feature.BulkEditGrid)]
public static class BulkEditGridStringKeys
{
    // ---- Grid surface -------------------------------------------------

    public static readonly ResourceKey GridTitleHeader =
        ResourceKey.For("bulk_edit.grid.title_header");

    /// <summary>
    /// Group header keys use bulk_edit.grid.group.* and column header keys use
    /// bulk_edit.grid.column.*. Declaration order has no effect on either, because each field is an
    /// independent static value reached by its name.
    /// </summary>
    public static readonly ResourceKey GridGroupBasics =
        ResourceKey.For("bulk_edit.grid.group.basics");

    public static readonly ResourceKey GridGroupPrices =
        ResourceKey.For("bulk_edit.grid.group.prices");

    public static readonly ResourceKey GridGroupPriceLists =
        ResourceKey.For("bulk_edit.grid.group.price_lists");

    public static readonly ResourceKey GridGroupStock =
        ResourceKey.For("bulk_edit.grid.group.stock");

    /// <summary>
    /// This key is separate from GridGroupStock (stock_at against stock), so the two group headers
    /// can be worded independently.
    /// </summary>
    public static readonly ResourceKey GridGroupStockAt =
        ResourceKey.For("bulk_edit.grid.group.stock_at");

    public static readonly ResourceKey GridGroupPacks =
        ResourceKey.For("bulk_edit.grid.group.packs");

    /// <summary>
    /// This column key is declared among the group keys, but its string still follows
    /// bulk_edit.grid.column.*. Its position in the class does not change its prefix.
    /// </summary>
    public static readonly ResourceKey GridColumnPackPrice =
        ResourceKey.For("bulk_edit.grid.column.pack_price");

    public static readonly ResourceKey GridGroupSupplier =
        ResourceKey.For("bulk_edit.grid.group.supplier");

    public static readonly ResourceKey GridGroupMedicine =
        ResourceKey.For("bulk_edit.grid.group.medicine");

    public static readonly ResourceKey GridGroupTracking =
        ResourceKey.For("bulk_edit.grid.group.tracking");

    /// <summary>
    /// This is the first of the column header keys. Each string ends in a segment matching the
    /// field name in snake case, for example ReceiptName and receipt_name.
    /// </summary>
    public static readonly ResourceKey GridColumnReceiptName =
        ResourceKey.For("bulk_edit.grid.column.receipt_name");

    public static readonly ResourceKey GridColumnSku =
        ResourceKey.For("bulk_edit.grid.column.sku");

    public static readonly ResourceKey GridColumnDescription =
        ResourceKey.For("bulk_edit.grid.column.description");

    public static readonly ResourceKey GridColumnShelf =
        ResourceKey.For("bulk_edit.grid.column.shelf");

    public static readonly ResourceKey GridColumnCategory =
        ResourceKey.For("bulk_edit.grid.column.category");

    public static readonly ResourceKey GridColumnBrand =
        ResourceKey.For("bulk_edit.grid.column.brand");

    public static readonly ResourceKey GridColumnUnit =
        ResourceKey.For("bulk_edit.grid.column.unit");

    public static readonly ResourceKey GridColumnStatus =
        ResourceKey.For("bulk_edit.grid.column.status");

    public static readonly ResourceKey GridColumnSalePrice =
        ResourceKey.For("bulk_edit.grid.column.sale_price");

    public static readonly ResourceKey GridColumnCost =
        ResourceKey.For("bulk_edit.grid.column.cost");

    public static readonly ResourceKey GridColumnMinPrice =
        ResourceKey.For("bulk_edit.grid.column.min_price");

    /// <summary>
    /// The field name and the last key segment match as Mrp and mrp. Only the string decides the
    /// key, so a field rename leaves the key column.mrp as it is.
    /// </summary>
    public static readonly ResourceKey GridColumnMrp =
        ResourceKey.For("bulk_edit.grid.column.mrp");

    public static readonly ResourceKey GridColumnPriceIncludesTax =
        ResourceKey.For("bulk_edit.grid.column.price_includes_tax");

    public static readonly ResourceKey GridColumnTaxGroup =
        ResourceKey.For("bulk_edit.grid.column.tax_group");

    public static readonly ResourceKey GridColumnNoDiscount =
        ResourceKey.For("bulk_edit.grid.column.no_discount");

    /// <summary>
    /// This header key is distinct from the ChangeOp* keys of the change-them-all sheet, which live
    /// under bulk_edit.change.op.
    /// </summary>
    public static readonly ResourceKey GridColumnPriceChange =
        ResourceKey.For("bulk_edit.grid.column.price_change");

    public static readonly ResourceKey GridColumnOnHand =
        ResourceKey.For("bulk_edit.grid.column.on_hand");

    /// <summary>
    /// This header key is one of three stock-reason keys. GridStockReasonName and StockReason are
    /// separate keys, so the column header, the grid label and the lot panel field can each carry
    /// their own wording.
    /// </summary>
    public static readonly ResourceKey GridColumnStockReason =
        ResourceKey.For("bulk_edit.grid.column.stock_reason");

    public static readonly ResourceKey GridColumnWarnAt =
        ResourceKey.For("bulk_edit.grid.column.warn_at");

    public static readonly ResourceKey GridColumnReorderAt =
        ResourceKey.For("bulk_edit.grid.column.reorder_at");

    public static readonly ResourceKey GridColumnReorderQty =
        ResourceKey.For("bulk_edit.grid.column.reorder_qty");

    /// <summary>
    /// The supplier columns (preferred_supplier, supplier_code and agreed_cost) each have their own
    /// key, even though the fill bar and column sets refer to suppliers separately.
    /// </summary>
    public static readonly ResourceKey GridColumnPreferredSupplier =
        ResourceKey.For("bulk_edit.grid.column.preferred_supplier");

    public static readonly ResourceKey GridColumnSupplierCode =
        ResourceKey.For("bulk_edit.grid.column.supplier_code");

    public static readonly ResourceKey GridColumnAgreedCost =
        ResourceKey.For("bulk_edit.grid.column.agreed_cost");

    public static readonly ResourceKey GridColumnGenericName =
        ResourceKey.For("bulk_edit.grid.column.generic_name");

    public static readonly ResourceKey GridColumnSalt =
        ResourceKey.For("bulk_edit.grid.column.salt");

    public static readonly ResourceKey GridColumnStrength =
        ResourceKey.For("bulk_edit.grid.column.strength");

    public static readonly ResourceKey GridColumnDosageForm =
        ResourceKey.For("bulk_edit.grid.column.dosage_form");

    public static readonly ResourceKey GridColumnStorage =
        ResourceKey.For("bulk_edit.grid.column.storage");

    public static readonly ResourceKey GridColumnBatchTracked =
        ResourceKey.For("bulk_edit.grid.column.batch_tracked");

    public static readonly ResourceKey GridColumnExpiryTracked =
        ResourceKey.For("bulk_edit.grid.column.expiry_tracked");

    /// <summary>
    /// This column header key is separate from ChangeOpMarkup, so the column name and the operation
    /// name on the change sheet can differ.
    /// </summary>
    public static readonly ResourceKey GridColumnMarkup =
        ResourceKey.For("bulk_edit.grid.column.markup");

    public static readonly ResourceKey GridColumnBarcode =
        ResourceKey.For("bulk_edit.grid.column.barcode");

    /// <summary>
    /// Average cost and stock value have header keys of their own next to GridColumnCost, which
    /// keeps the three cost-related headers independently worded.
    /// </summary>
    public static readonly ResourceKey GridColumnAverageCost =
        ResourceKey.For("bulk_edit.grid.column.average_cost");

    public static readonly ResourceKey GridColumnStockValue =
        ResourceKey.For("bulk_edit.grid.column.stock_value");

    /// <summary>
    /// This key sits directly under bulk_edit.grid, with no group or column segment, like the cell
    /// text keys that follow it.
    /// </summary>
    public static readonly ResourceKey GridOptions =
        ResourceKey.For("bulk_edit.grid.options");

    /// <summary>
    /// GridVaries, GridEmpty, GridRange and GridPercent are cell text keys rather than headers.
    /// None of them has a documented placeholder here, so any argument they take is set where they
    /// are used.
    /// </summary>
    public static readonly ResourceKey GridVaries =
        ResourceKey.For("bulk_edit.grid.varies");

    public static readonly ResourceKey GridEmpty =
        ResourceKey.For("bulk_edit.grid.empty");

    public static readonly ResourceKey GridRange =
        ResourceKey.For("bulk_edit.grid.range");

    public static readonly ResourceKey GridPercent =
        ResourceKey.For("bulk_edit.grid.percent");

    /// <summary>
    /// GridTrue/GridFalse and GridTicked/GridUnticked are two separate pairs with separate keys.
    /// Each two-state wording can therefore be translated on its own.
    /// </summary>
    public static readonly ResourceKey GridTrue =
        ResourceKey.For("bulk_edit.grid.true");

    public static readonly ResourceKey GridFalse =
        ResourceKey.For("bulk_edit.grid.false");

    public static readonly ResourceKey GridTicked =
        ResourceKey.For("bulk_edit.grid.ticked");

    public static readonly ResourceKey GridUnticked =
        ResourceKey.For("bulk_edit.grid.unticked");

    /// <summary>
    /// The status values use bulk_edit.grid.status.*, a segment apart from the GridColumnStatus
    /// header key, so a value and its column header never share a key.
    /// </summary>
    public static readonly ResourceKey GridStatusActive =
        ResourceKey.For("bulk_edit.grid.status.active");

    public static readonly ResourceKey GridStatusArchived =
        ResourceKey.For("bulk_edit.grid.status.archived");

    /// <summary>
    /// This key sits directly under bulk_edit.grid, not under a group or column segment.
    /// </summary>
    public static readonly ResourceKey GridSheetName =
        ResourceKey.For("bulk_edit.grid.sheet_name");

    // ---- Row and cell states ------------------------------------------

    public static readonly ResourceKey GridStateChanged =
        ResourceKey.For("bulk_edit.grid.state.changed");

    /// <summary>
    /// The four row and cell state keys share bulk_edit.grid.state.*. The locked state key here is
    /// distinct from every bulk_edit.lock.* key further down.
    /// </summary>
    public static readonly ResourceKey GridStateRefused =
        ResourceKey.For("bulk_edit.grid.state.refused");

    public static readonly ResourceKey GridStateAdvisory =
        ResourceKey.For("bulk_edit.grid.state.advisory");

    public static readonly ResourceKey GridStateLocked =
        ResourceKey.For("bulk_edit.grid.state.locked");

    // ---- Toolbar, find, fill ------------------------------------------

    public static readonly ResourceKey GridFindPlaceholder =
        ResourceKey.For("bulk_edit.grid.find.placeholder");

    /// <summary>Label on a per-row find-by-name circle; {0} is the column's name.</summary>
    public static readonly ResourceKey GridFindName =
        ResourceKey.For("bulk_edit.grid.find.name");

    /// <summary>
    /// The toolbar keys for filters, columns and column_set are three distinct strings. The columns
    /// sheet uses its own bulk_edit.columns.* keys later on.
    /// </summary>
    public static readonly ResourceKey GridFilters =
        ResourceKey.For("bulk_edit.grid.filters");

    public static readonly ResourceKey GridColumns =
        ResourceKey.For("bulk_edit.grid.columns");

    /// <summary>
    /// Its segment is the singular column_set, not columns. This keeps it apart from GridColumns
    /// and from the bulk_edit.columns.set.* keys of the columns sheet.
    /// </summary>
    public static readonly ResourceKey GridColumnSet =
        ResourceKey.For("bulk_edit.grid.column_set");

    public static readonly ResourceKey GridChangeSelected =
        ResourceKey.For("bulk_edit.grid.change_selected");

    /// <summary>
    /// GridArchiveSelected, GridArchiveToast, GridArchiveNothing and GridArchiveVariantReason share
    /// the archive prefix, but each is a separate key.
    /// </summary>
    public static readonly ResourceKey GridArchiveSelected =
        ResourceKey.For("bulk_edit.grid.archive_selected");

    /// <summary>{0} is the count archived.</summary>
    public static readonly ResourceKey GridArchiveToast =
        ResourceKey.For("bulk_edit.grid.archive_toast");

    /// <summary>
    /// Each surface has its own key for a nothing-done outcome (this one, FillNothing,
    /// FormulaNothing, PasteNothing and ChangeNoneSelected), so each can say something different.
    /// </summary>
    public static readonly ResourceKey GridArchiveNothing =
        ResourceKey.For("bulk_edit.grid.archive_nothing");

    /// <summary>
    /// This key belongs to the archive group, not to bulk_edit.rule.*. RuleVariantArchivedAlone,
    /// declared later, is a separate key.
    /// </summary>
    public static readonly ResourceKey GridArchiveVariantReason =
        ResourceKey.For("bulk_edit.grid.archive_variant_reason");

    /// <summary>
    /// The undo and redo keys sit directly under bulk_edit.grid, next to each other.
    /// </summary>
    public static readonly ResourceKey GridUndo =
        ResourceKey.For("bulk_edit.grid.undo");

    public static readonly ResourceKey GridRedo =
        ResourceKey.For("bulk_edit.grid.redo");

    /// <summary>
    /// This is the parent key bulk_edit.grid.show. Its options extend the same string with .all,
    /// .changed and .ticked, plus .no_price, which is declared much later under the change-them-all
    /// section.
    /// </summary>
    public static readonly ResourceKey GridShow =
        ResourceKey.For("bulk_edit.grid.show");

    public static readonly ResourceKey GridShowAll =
        ResourceKey.For("bulk_edit.grid.show.all");

    public static readonly ResourceKey GridShowChanged =
        ResourceKey.For("bulk_edit.grid.show.changed");

    public static readonly ResourceKey GridShowTicked =
        ResourceKey.For("bulk_edit.grid.show.ticked");

    /// <summary>
    /// The rows and sorted keys sit directly under bulk_edit.grid, with no further segment.
    /// </summary>
    public static readonly ResourceKey GridRows =
        ResourceKey.For("bulk_edit.grid.rows");

    public static readonly ResourceKey GridSorted =
        ResourceKey.For("bulk_edit.grid.sorted");

    /// <summary>{0} is the count; this count carries its own grammar.</summary>
    public static readonly ResourceKey GridCellsSelected =
        ResourceKey.For("bulk_edit.grid.cells_selected");

    /// <summary>{0} is the count of rows held back and left out.</summary>
    public static readonly ResourceKey GridStockNote =
        ResourceKey.For("bulk_edit.grid.stock_note");

    /// <summary>
    /// GridStockReasonNext and GridStockReasonName differ only in their last word. The two strings
    /// must stay distinct to remain two keys.
    /// </summary>
    public static readonly ResourceKey GridStockReasonNext =
        ResourceKey.For("bulk_edit.grid.stock_reason_next");

    public static readonly ResourceKey GridStockReasonName =
        ResourceKey.For("bulk_edit.grid.stock_reason_name");

    // ---- Fill bar -------------------------------------------------------

    public static readonly ResourceKey GridBarSelection =
        ResourceKey.For("bulk_edit.grid.bar.selection");

    /// <summary>
    /// The fill bar keys share bulk_edit.grid.bar.*. The packaging keys GridBarCartonInPieces and
    /// the box keys use bar_ with an underscore instead, so they fall outside this segment.
    /// </summary>
    public static readonly ResourceKey GridBarWas =
        ResourceKey.For("bulk_edit.grid.bar.was");

    public static readonly ResourceKey GridBarFamily =
        ResourceKey.For("bulk_edit.grid.bar.family");

    public static readonly ResourceKey GridBarLot =
        ResourceKey.For("bulk_edit.grid.bar.lot");

    /// <summary>
    /// This key is distinct from ChoiceKeepTyped under bulk_edit.choice, so the fill bar and the
    /// choice list can word the same idea differently.
    /// </summary>
    public static readonly ResourceKey GridBarKeepTyped =
        ResourceKey.For("bulk_edit.grid.bar.keep_typed");

    public static readonly ResourceKey GridBarMedicine =
        ResourceKey.For("bulk_edit.grid.bar.medicine");

    public static readonly ResourceKey GridBarValue =
        ResourceKey.For("bulk_edit.grid.bar.value");

    /// <summary>
    /// This key is declared with the fill bar, but its string has no .bar. segment.
    /// </summary>
    public static readonly ResourceKey GridHints =
        ResourceKey.For("bulk_edit.grid.hints");

    // ---- Refusal rules (BulkRuleCodes, in catalogue order) --------------

    /// <summary>The generic line; used when a rule has no sentence of its own yet.</summary>
    public static readonly ResourceKey RuleGeneric =
        ResourceKey.For("bulk_edit.rule.generic");

    /// <summary>
    /// This key pairs with LockStockMoved. One lives under bulk_edit.rule and the other under
    /// bulk_edit.lock, so the saved refusal and the held-choice reason are worded separately.
    /// </summary>
    public static readonly ResourceKey RuleStockMoved =
        ResourceKey.For("bulk_edit.rule.stock_moved");

    /// <summary>
    /// The price refusals are spread out: this one, RulePriceBelowCost, RuleZeroPrice,
    /// RulePackPriceZero and later the RuleNeeds* keys are all separate strings.
    /// </summary>
    public static readonly ResourceKey RuleAboveMrp =
        ResourceKey.For("bulk_edit.rule.above_mrp");

    /// <summary>{0} is the column name the minimum was written against.</summary>
    public static readonly ResourceKey RuleBelowMinimum =
        ResourceKey.For("bulk_edit.rule.below_minimum");

    /// <summary>
    /// SKU and barcode duplicates use separate keys, so each refusal can name the kind of code that
    /// clashed.
    /// </summary>
    public static readonly ResourceKey RuleSkuTaken =
        ResourceKey.For("bulk_edit.rule.sku_taken");

    public static readonly ResourceKey RuleBarcodeTaken =
        ResourceKey.For("bulk_edit.rule.barcode_taken");

    /// <summary>
    /// An invalid barcode and a wrong check digit are refused with two different keys.
    /// </summary>
    public static readonly ResourceKey RuleBarcodeInvalid =
        ResourceKey.For("bulk_edit.rule.barcode_invalid");

    public static readonly ResourceKey RuleBarcodeCheckDigit =
        ResourceKey.For("bulk_edit.rule.barcode_check_digit");

    public static readonly ResourceKey RuleTaxPercentInvalid =
        ResourceKey.For("bulk_edit.rule.tax_percent_invalid");

    /// <summary>
    /// This key is distinct from the GridStateLocked cell state and from every bulk_edit.lock.*
    /// reason.
    /// </summary>
    public static readonly ResourceKey RuleUnitLocked =
        ResourceKey.For("bulk_edit.rule.unit_locked");

    /// <summary>
    /// This refusal key is separate from LockPacks and from the later packaging rule keys.
    /// </summary>
    public static readonly ResourceKey RulePacksBlock =
        ResourceKey.For("bulk_edit.rule.packs_block");

    /// <summary>{0} is QuantityLocked.ResultingValue: "batch", "expiry" or "batch and expiry".</summary>
    public static readonly ResourceKey RuleTrackingLocked =
        ResourceKey.For("bulk_edit.rule.tracking_locked");

    /// <summary>
    /// This key is declared without a placeholder note, unlike RuleBelowMinimum and
    /// RuleTrackingLocked.
    /// </summary>
    public static readonly ResourceKey RuleUnknownReference =
        ResourceKey.For("bulk_edit.rule.unknown_reference");

    /// <summary>
    /// This is a general mandatory-field refusal. The RuleNeeds* keys declared later are separate
    /// keys for specific fields.
    /// </summary>
    public static readonly ResourceKey RuleMandatory =
        ResourceKey.For("bulk_edit.rule.mandatory");

    public static readonly ResourceKey RuleNegative =
        ResourceKey.For("bulk_edit.rule.negative");

    /// <summary>
    /// This refusal key under bulk_edit.rule is separate from LockNoPermission under
    /// bulk_edit.lock.
    /// </summary>
    public static readonly ResourceKey RuleNotPermitted =
        ResourceKey.For("bulk_edit.rule.not_permitted");

    /// <summary>
    /// The three new-category refusals share the new_category_ prefix inside bulk_edit.rule.
    /// ReviewNewCategoryValue, by contrast, lives under bulk_edit.review.
    /// </summary>
    public static readonly ResourceKey RuleNewCategoryNameTaken =
        ResourceKey.For("bulk_edit.rule.new_category_name_taken");

    public static readonly ResourceKey RuleNewCategoryTooDeep =
        ResourceKey.For("bulk_edit.rule.new_category_too_deep");

    public static readonly ResourceKey RuleNewCategoryArchived =
        ResourceKey.For("bulk_edit.rule.new_category_archived");

    /// <summary>What a chosen "New category" review option becomes: its name.</summary>
    public static readonly ResourceKey ReviewNewCategoryValue =
        ResourceKey.For("bulk_edit.review.new_category_value");

    /// <summary>
    /// This key is separate from RuleUnitLocked and from the lock keys.
    /// </summary>
    public static readonly ResourceKey RuleNotEditable =
        ResourceKey.For("bulk_edit.rule.not_editable");

    /// <summary>
    /// Too many decimals and not a number are two keys, so a value with too many places and a
    /// non-numeric value read differently.
    /// </summary>
    public static readonly ResourceKey RuleTooManyDecimals =
        ResourceKey.For("bulk_edit.rule.too_many_decimals");

    public static readonly ResourceKey RuleNotANumber =
        ResourceKey.For("bulk_edit.rule.not_a_number");

    /// <summary>
    /// This key is separate from RuleAboveMrp, so a price refused for being under cost and one
    /// refused for being over the ceiling each have their own sentence.
    /// </summary>
    public static readonly ResourceKey RulePriceBelowCost =
        ResourceKey.For("bulk_edit.rule.price_below_cost");

    public static readonly ResourceKey RuleArchivedWithStock =
        ResourceKey.For("bulk_edit.rule.archived_with_stock");

    /// <summary>
    /// RuleZeroPrice and RulePackPriceZero split the zero-price refusal between the base price and
    /// a pack price.
    /// </summary>
    public static readonly ResourceKey RuleZeroPrice =
        ResourceKey.For("bulk_edit.rule.zero_price");

    public static readonly ResourceKey RulePackPriceZero =
        ResourceKey.For("bulk_edit.rule.pack_price_zero");

    /// <summary>
    /// This is the last key in the original run of rule keys. More bulk_edit.rule.* keys follow in
    /// the packaging and change sections.
    /// </summary>
    public static readonly ResourceKey RuleTooLong =
        ResourceKey.For("bulk_edit.rule.too_long");

    // ---- Review sheet: why a choice is held -----------------------------

    public static readonly ResourceKey LockNoPermission =
        ResourceKey.For("bulk_edit.lock.no_permission");

    /// <summary>
    /// The lock keys share bulk_edit.lock.*. The field names drop the Rule prefix, so a LockX field
    /// and a RuleX field for the same situation are never the same key.
    /// </summary>
    public static readonly ResourceKey LockFamilySum =
        ResourceKey.For("bulk_edit.lock.family_sum");

    public static readonly ResourceKey LockEachOption =
        ResourceKey.For("bulk_edit.lock.each_option");

    /// <summary>
    /// This key pairs with RuleStockMoved, keeping the same last segment (stock_moved) under a
    /// different prefix.
    /// </summary>
    public static readonly ResourceKey LockStockMoved =
        ResourceKey.For("bulk_edit.lock.stock_moved");

    public static readonly ResourceKey LockPacks =
        ResourceKey.For("bulk_edit.lock.packs");

    /// <summary>
    /// This key is distinct from LockKindDevice and from RuleKindLockedByDevice, which are declared
    /// with the packaging keys.
    /// </summary>
    public static readonly ResourceKey LockDevice =
        ResourceKey.For("bulk_edit.lock.device");

    public static readonly ResourceKey LockNotStocked =
        ResourceKey.For("bulk_edit.lock.not_stocked");

    /// <summary>
    /// This key sits among the lock keys under bulk_edit.lock, like its neighbours.
    /// </summary>
    public static readonly ResourceKey LockDerived =
        ResourceKey.For("bulk_edit.lock.derived");

    public static readonly ResourceKey LockOutsideList =
        ResourceKey.For("bulk_edit.lock.outside_list");

    /// <summary>
    /// This key is distinct from LockPacks, LockPackInUse and the RulePack* keys.
    /// </summary>
    public static readonly ResourceKey LockNoSuchPack =
        ResourceKey.For("bulk_edit.lock.no_such_pack");

    /// <summary>
    /// This is the last of the first run of lock keys. Further bulk_edit.lock.* keys follow in the
    /// packaging section.
    /// </summary>
    public static readonly ResourceKey LockClient =
        ResourceKey.For("bulk_edit.lock.client");

    // ---- Packaging kinds: pack size, carton, price and stock (0060) ---------

    public static readonly ResourceKey GridColumnPackSize =
        ResourceKey.For("bulk_edit.grid.column.pack_size");

    /// <summary>
    /// The carton size header key sits next to GridColumnPackSize and follows the same
    /// bulk_edit.grid.column.* pattern.
    /// </summary>
    public static readonly ResourceKey GridColumnCartonSize =
        ResourceKey.For("bulk_edit.grid.column.carton_size");

    /// <summary>
    /// This refusal key is declared with the packaging columns, but its string follows the
    /// bulk_edit.rule.* pattern.
    /// </summary>
    public static readonly ResourceKey RuleCartonNotInBoxes =
        ResourceKey.For("bulk_edit.rule.carton_not_in_boxes");

    /// <summary>
    /// The key uses bar_carton_in_pieces with an underscore, not bar.carton_in_pieces. A lookup
    /// written with a dot would not match it.
    /// </summary>
    public static readonly ResourceKey GridBarCartonInPieces =
        ResourceKey.For("bulk_edit.grid.bar_carton_in_pieces");

    /// <summary>{0} is the product's strip word, lower-cased: strip(s).</summary>
    public static readonly ResourceKey GridSuffixStrips =
        ResourceKey.For("bulk_edit.grid.suffix_strips");

    /// <summary>
    /// This is the box-level counterpart of RuleCartonNotInBoxes. Its string also follows
    /// bulk_edit.rule.*.
    /// </summary>
    public static readonly ResourceKey RuleBoxNotInStrips =
        ResourceKey.For("bulk_edit.rule.box_not_in_strips");

    public static readonly ResourceKey GridBarBoxInPieces =
        ResourceKey.For("bulk_edit.grid.bar_box_in_pieces");

    /// <summary>
    /// GridBarBoxInPieces and GridBarBoxInStrips are separate keys using the same bar_ underscore
    /// form as GridBarCartonInPieces.
    /// </summary>
    public static readonly ResourceKey GridBarBoxInStrips =
        ResourceKey.For("bulk_edit.grid.bar_box_in_strips");

    /// <summary>
    /// This pack stock column key is distinct from GridColumnOnHand and from the GridPackCount and
    /// GridPackLoose cell text keys.
    /// </summary>
    public static readonly ResourceKey GridColumnPackStock =
        ResourceKey.For("bulk_edit.grid.column.pack_stock");

    // ---- Packaging kinds: profit and where a pack stands (0065) -------------

    public static readonly ResourceKey GridColumnProfit =
        ResourceKey.For("bulk_edit.grid.column.profit");

    /// <summary>
    /// The kind column key is separate from the RuleKind* refusals and from LockKindDevice.
    /// </summary>
    public static readonly ResourceKey GridColumnKind =
        ResourceKey.For("bulk_edit.grid.column.kind");

    /// <summary>
    /// This key pairs with RulePackInUse, sharing the last segment pack_in_use under the lock and
    /// rule prefixes.
    /// </summary>
    public static readonly ResourceKey LockPackInUse =
        ResourceKey.For("bulk_edit.lock.pack_in_use");

    public static readonly ResourceKey LockTrackedByLot =
        ResourceKey.For("bulk_edit.lock.tracked_by_lot");

    public static readonly ResourceKey LockVariantName =
        ResourceKey.For("bulk_edit.lock.variant_name");

    /// <summary>
    /// The field name ends in Composed, but the key string ends in rule.variant_name. Only the
    /// string is looked up, so it stays variant_name whatever the field is called.
    /// </summary>
    public static readonly ResourceKey RuleVariantNameComposed =
        ResourceKey.For("bulk_edit.rule.variant_name");

    public static readonly ResourceKey RulePackInUse =
        ResourceKey.For("bulk_edit.rule.pack_in_use");

    /// <summary>
    /// Out of range and already held are separate pack-size refusals, each with its own key.
    /// </summary>
    public static readonly ResourceKey RulePackSizeOutOfRange =
        ResourceKey.For("bulk_edit.rule.pack_size_out_of_range");

    public static readonly ResourceKey RulePackSizeAlreadyHeld =
        ResourceKey.For("bulk_edit.rule.pack_size_already_held");

    /// <summary>
    /// This key is distinct from RulePackSizeOutOfRange, so a pack stock refusal and a pack size
    /// refusal read differently.
    /// </summary>
    public static readonly ResourceKey RulePackStockTooLarge =
        ResourceKey.For("bulk_edit.rule.pack_stock_too_large");

    /// <summary>
    /// This formula-related refusal lives under bulk_edit.rule, not under the bulk_edit.formula.*
    /// keys declared later.
    /// </summary>
    public static readonly ResourceKey RuleFormulaNamesItself =
        ResourceKey.For("bulk_edit.rule.formula_names_itself");

    /// <summary>
    /// This key is the mirror of RuleReasonLowersCountAdds. Each pair of words is swapped in the
    /// other, so the two strings stay distinct.
    /// </summary>
    public static readonly ResourceKey RuleReasonAddsCountLowers =
        ResourceKey.For("bulk_edit.rule.reason_adds_count_lowers");

    public static readonly ResourceKey RuleReasonLowersCountAdds =
        ResourceKey.For("bulk_edit.rule.reason_lowers_count_adds");

    /// <summary>
    /// RuleKindLockedByStock, RuleKindHoldsStockChange, RuleKindLockedByDevice and
    /// RuleKindStillTracked are four separate refusals about the kind column.
    /// </summary>
    public static readonly ResourceKey RuleKindLockedByStock =
        ResourceKey.For("bulk_edit.rule.kind_locked_by_stock");

    public static readonly ResourceKey RuleKindHoldsStockChange =
        ResourceKey.For("bulk_edit.rule.kind_holds_stock_change");

    /// <summary>{0} is the device's name, as the shelf-label lock text speaks it.</summary>
    public static readonly ResourceKey RuleKindLockedByDevice =
        ResourceKey.For("bulk_edit.rule.kind_locked_by_device");

    /// <summary>
    /// This key is separate from LockTrackedByLot under bulk_edit.lock.
    /// </summary>
    public static readonly ResourceKey RuleKindStillTracked =
        ResourceKey.For("bulk_edit.rule.kind_still_tracked");

    /// <summary>
    /// This key is separate from GridArchiveVariantReason, which is one of the grid's archive keys.
    /// </summary>
    public static readonly ResourceKey RuleVariantArchivedAlone =
        ResourceKey.For("bulk_edit.rule.variant_archived_alone");

    /// <summary>
    /// This key is declared with the packaging keys, but its string follows the bulk_edit.rule.*
    /// pattern.
    /// </summary>
    public static readonly ResourceKey RuleMedicineAndSerial =
        ResourceKey.For("bulk_edit.rule.medicine_and_serial");

    /// <summary>
    /// This key sits under bulk_edit.lock.* and is separate from LockDevice and
    /// RuleKindLockedByDevice.
    /// </summary>
    public static readonly ResourceKey LockKindDevice =
        ResourceKey.For("bulk_edit.lock.kind_device");

    /// <summary>
    /// The two choice keys use bulk_edit.choice, the same prefix as the choice list keys at the end
    /// of the class. They mirror the RuleReason* pair.
    /// </summary>
    public static readonly ResourceKey ChoiceReasonOnlyAdds =
        ResourceKey.For("bulk_edit.choice.reason_only_adds");

    public static readonly ResourceKey ChoiceReasonOnlyLowers =
        ResourceKey.For("bulk_edit.choice.reason_only_lowers");

    // ---- Remaining grid surface (slice 0065: pack stock) --------------------

    /// <summary>{0} packs held; {1} loose. Spelled out, so a column glance does not have to parse "3+2".</summary>
    public static readonly ResourceKey GridPackCount =
        ResourceKey.For("bulk_edit.grid.pack_count");

    /// <summary>
    /// This key is separate from GridPackCount, whose placeholders are already noted.
    /// </summary>
    public static readonly ResourceKey GridPackLoose =
        ResourceKey.For("bulk_edit.grid.pack_loose");

    /// <summary>
    /// This key sits directly under bulk_edit.grid, with no segment after grid.
    /// </summary>
    public static readonly ResourceKey GridReviewPacks =
        ResourceKey.For("bulk_edit.grid.review_packs");

    /// <summary>
    /// FillDone and FillNothing use bulk_edit.fill, a prefix no other section shares.
    /// </summary>
    public static readonly ResourceKey FillDone =
        ResourceKey.For("bulk_edit.fill.done");

    public static readonly ResourceKey FillNothing =
        ResourceKey.For("bulk_edit.fill.nothing");

    // ---- Change-them-all sheet (slice 0066) ---------------------------------

    public static readonly ResourceKey ChangeTitle =
        ResourceKey.For("bulk_edit.change.title");

    /// <summary>
    /// The title, intro and what_to_do keys head the change sheet under bulk_edit.change.
    /// </summary>
    public static readonly ResourceKey ChangeIntro =
        ResourceKey.For("bulk_edit.change.intro");

    public static readonly ResourceKey ChangeWhatToDo =
        ResourceKey.For("bulk_edit.change.what_to_do");

    /// <summary>
    /// The operation keys share bulk_edit.change.op.*. Further operations are declared after the
    /// RuleNeeds* keys under the same prefix.
    /// </summary>
    public static readonly ResourceKey ChangeOpSetTo =
        ResourceKey.For("bulk_edit.change.op.set_to");

    public static readonly ResourceKey ChangeOpIncreasePercent =
        ResourceKey.For("bulk_edit.change.op.increase_percent");

    public static readonly ResourceKey ChangeOpDecreasePercent =
        ResourceKey.For("bulk_edit.change.op.decrease_percent");

    public static readonly ResourceKey ChangeOpIncreaseAmount =
        ResourceKey.For("bulk_edit.change.op.increase_amount");

    public static readonly ResourceKey ChangeOpDecreaseAmount =
        ResourceKey.For("bulk_edit.change.op.decrease_amount");

    /// <summary>
    /// This key is separate from GridColumnMarkup, so the operation and the column header are
    /// worded independently.
    /// </summary>
    public static readonly ResourceKey ChangeOpMarkup =
        ResourceKey.For("bulk_edit.change.op.markup");

    /// <summary>
    /// This operation key sits next to ChangeMrpHeading, ChangeMrpHold and ChangeMrpLeave, but the
    /// four are separate keys.
    /// </summary>
    public static readonly ResourceKey ChangeOpMrpLess =
        ResourceKey.For("bulk_edit.change.op.mrp_less");

    public static readonly ResourceKey ChangeOpCopy =
        ResourceKey.For("bulk_edit.change.op.copy");

    /// <summary>
    /// This operation key is separate from every bulk_edit.grid.* pack key.
    /// </summary>
    public static readonly ResourceKey ChangeOpSuggestPack =
        ResourceKey.For("bulk_edit.change.op.suggest_pack");

    /// <summary>
    /// This key is declared in the change section, but its string extends the grid's show.* family
    /// as show.no_price.
    /// </summary>
    public static readonly ResourceKey GridShowNoPrice =
        ResourceKey.For("bulk_edit.grid.show.no_price");

    /// <summary>
    /// The RuleNeeds* keys are separate from RuleMandatory. Price and pack price have a key each.
    /// </summary>
    public static readonly ResourceKey RuleNeedsPrice =
        ResourceKey.For("bulk_edit.rule.needs_price");

    public static readonly ResourceKey RuleNeedsPackPrice =
        ResourceKey.For("bulk_edit.rule.needs_pack_price");

    public static readonly ResourceKey RuleNeedsCategory =
        ResourceKey.For("bulk_edit.rule.needs_category");

    public static readonly ResourceKey RuleNeedsTax =
        ResourceKey.For("bulk_edit.rule.needs_tax");

    /// <summary>
    /// This is the last of the RuleNeeds* keys. It has no field-specific word after needs_.
    /// </summary>
    public static readonly ResourceKey RuleNeedsAttention =
        ResourceKey.For("bulk_edit.rule.needs_attention");

    /// <summary>
    /// Its string is bulk_edit.grid.columns.set.finish_new. That sits under bulk_edit.grid, not
    /// beside the bulk_edit.columns.set.* keys of the columns sheet.
    /// </summary>
    public static readonly ResourceKey ColumnsSetFinishNew =
        ResourceKey.For("bulk_edit.grid.columns.set.finish_new");

    /// <summary>
    /// The text operations (find_replace, add_start, add_end and capitals) continue the change.op.*
    /// family.
    /// </summary>
    public static readonly ResourceKey ChangeOpFindReplace =
        ResourceKey.For("bulk_edit.change.op.find_replace");

    public static readonly ResourceKey ChangeOpAddStart =
        ResourceKey.For("bulk_edit.change.op.add_start");

    public static readonly ResourceKey ChangeOpAddEnd =
        ResourceKey.For("bulk_edit.change.op.add_end");

    public static readonly ResourceKey ChangeOpCapitals =
        ResourceKey.For("bulk_edit.change.op.capitals");

    /// <summary>
    /// This is the last operation key under bulk_edit.change.op.*.
    /// </summary>
    public static readonly ResourceKey ChangeOpAssignBarcodes =
        ResourceKey.For("bulk_edit.change.op.assign_barcodes");

    // ---- Change sheet shared furniture (slice 0066) -------------------------

    public static readonly ResourceKey ChangeBy =
        ResourceKey.For("bulk_edit.change.by");

    /// <summary>
    /// ChangeValue and ChangeText are separate input labels, so numeric and text operations can
    /// label their field differently.
    /// </summary>
    public static readonly ResourceKey ChangeValue =
        ResourceKey.For("bulk_edit.change.value");

    public static readonly ResourceKey ChangeText =
        ResourceKey.For("bulk_edit.change.text");

    /// <summary>
    /// The rounding label sits at change.round. Its options extend it as round.none, round.one,
    /// round.five, round.ten and round.nine.
    /// </summary>
    public static readonly ResourceKey ChangeRound =
        ResourceKey.For("bulk_edit.change.round");

    public static readonly ResourceKey ChangeRoundNone =
        ResourceKey.For("bulk_edit.change.round.none");

    public static readonly ResourceKey ChangeRoundOne =
        ResourceKey.For("bulk_edit.change.round.one");

    public static readonly ResourceKey ChangeRoundFive =
        ResourceKey.For("bulk_edit.change.round.five");

    public static readonly ResourceKey ChangeRoundTen =
        ResourceKey.For("bulk_edit.change.round.ten");

    /// <summary>
    /// This key's segment is nine, kept as written, and it is separate from the other round.*
    /// options.
    /// </summary>
    public static readonly ResourceKey ChangeRoundNine =
        ResourceKey.For("bulk_edit.change.round.nine");

    /// <summary>
    /// The direction label sits at change.direction. Its options are direction.up,
    /// direction.nearest and direction.down.
    /// </summary>
    public static readonly ResourceKey ChangeDirection =
        ResourceKey.For("bulk_edit.change.direction");

    public static readonly ResourceKey ChangeDirectionUp =
        ResourceKey.For("bulk_edit.change.direction.up");

    public static readonly ResourceKey ChangeDirectionNearest =
        ResourceKey.For("bulk_edit.change.direction.nearest");

    public static readonly ResourceKey ChangeDirectionDown =
        ResourceKey.For("bulk_edit.change.direction.down");

    /// <summary>
    /// The heading and its two options, hold and leave, use mrp_ as part of one segment each, not a
    /// nested segment.
    /// </summary>
    public static readonly ResourceKey ChangeMrpHeading =
        ResourceKey.For("bulk_edit.change.mrp_heading");

    public static readonly ResourceKey ChangeMrpHold =
        ResourceKey.For("bulk_edit.change.mrp_hold");

    public static readonly ResourceKey ChangeMrpLeave =
        ResourceKey.For("bulk_edit.change.mrp_leave");

    /// <summary>
    /// This key is separate from ChangeOpCopy, so the operation name and the copy-from field label
    /// are worded independently.
    /// </summary>
    public static readonly ResourceKey ChangeCopyFrom =
        ResourceKey.For("bulk_edit.change.copy_from");

    public static readonly ResourceKey ChangeFind =
        ResourceKey.For("bulk_edit.change.find");

    public static readonly ResourceKey ChangeReplaceWith =
        ResourceKey.For("bulk_edit.change.replace_with");

    /// <summary>
    /// Whole word and match case each have a label key. ChangeOn and ChangeOff are the shared state
    /// words.
    /// </summary>
    public static readonly ResourceKey ChangeWholeWord =
        ResourceKey.For("bulk_edit.change.whole_word");

    public static readonly ResourceKey ChangeMatchCase =
        ResourceKey.For("bulk_edit.change.match_case");

    /// <summary>
    /// These are on and off words for the change sheet, separate from GridTrue, GridFalse,
    /// GridTicked and GridUnticked.
    /// </summary>
    public static readonly ResourceKey ChangeOn =
        ResourceKey.For("bulk_edit.change.on");

    public static readonly ResourceKey ChangeOff =
        ResourceKey.For("bulk_edit.change.off");

    // ---- Change sheet: preview -----------------------------------------------

    public static readonly ResourceKey ChangePreviewProduct =
        ResourceKey.For("bulk_edit.change.preview.product");

    /// <summary>
    /// The preview columns use change.preview.*: product, now, after and held.
    /// </summary>
    public static readonly ResourceKey ChangePreviewNow =
        ResourceKey.For("bulk_edit.change.preview.now");

    public static readonly ResourceKey ChangePreviewAfter =
        ResourceKey.For("bulk_edit.change.preview.after");

    /// <summary>
    /// This key is separate from ChangeSummaryHeld in the footer.
    /// </summary>
    public static readonly ResourceKey ChangePreviewHeld =
        ResourceKey.For("bulk_edit.change.preview.held");

    /// <summary>
    /// ChangePreviewMore and ChangePreviewNone are the two non-row preview lines, each with its own
    /// key.
    /// </summary>
    public static readonly ResourceKey ChangePreviewMore =
        ResourceKey.For("bulk_edit.change.preview.more");

    public static readonly ResourceKey ChangePreviewNone =
        ResourceKey.For("bulk_edit.change.preview.none");

    // ---- Change sheet: footer, toast, target prompt ----------------------------

    public static readonly ResourceKey ChangeSummary =
        ResourceKey.For("bulk_edit.change.summary");

    /// <summary>
    /// ChangeSummary and ChangeSummaryHeld are two keys, so a footer with held lines can read
    /// differently from one without.
    /// </summary>
    public static readonly ResourceKey ChangeSummaryHeld =
        ResourceKey.For("bulk_edit.change.summary_held");

    /// <summary>
    /// This key is separate from ChangeNoneSelected and from the other surfaces' nothing-done keys.
    /// </summary>
    public static readonly ResourceKey ChangeNothingSaved =
        ResourceKey.For("bulk_edit.change.nothing_saved");

    /// <summary>
    /// Each sheet has its own apply and cancel keys (change, paste and stock), so none of them
    /// share wording by default.
    /// </summary>
    public static readonly ResourceKey ChangeApply =
        ResourceKey.For("bulk_edit.change.apply");

    public static readonly ResourceKey ChangeCancel =
        ResourceKey.For("bulk_edit.change.cancel");

    /// <summary>{0} lines updated; {1} products rolled together.</summary>
    public static readonly ResourceKey ChangeToast =
        ResourceKey.For("bulk_edit.change.toast");

    /// <summary>
    /// This key belongs to the change section, which is described as covering the target prompt,
    /// and is separate from ChangeNothingSaved.
    /// </summary>
    public static readonly ResourceKey ChangeNoneSelected =
        ResourceKey.For("bulk_edit.change.none_selected");

    // ---- Paste sheet -------------------------------------------------------------

    public static readonly ResourceKey PasteTitle =
        ResourceKey.For("bulk_edit.paste.title");

    /// <summary>
    /// The paste keys share bulk_edit.paste.*, starting with the title and lead.
    /// </summary>
    public static readonly ResourceKey PasteLead =
        ResourceKey.For("bulk_edit.paste.lead");

    /// <summary>
    /// PasteByCode and PasteHere each have a separate detail key, ending in _detail, for their
    /// secondary line.
    /// </summary>
    public static readonly ResourceKey PasteByCode =
        ResourceKey.For("bulk_edit.paste.by_code");

    public static readonly ResourceKey PasteByCodeDetail =
        ResourceKey.For("bulk_edit.paste.by_code_detail");

    /// <summary>
    /// This is the second paste mode label. Its detail text is PasteHereDetail.
    /// </summary>
    public static readonly ResourceKey PasteHere =
        ResourceKey.For("bulk_edit.paste.here");

    public static readonly ResourceKey PasteHereDetail =
        ResourceKey.For("bulk_edit.paste.here_detail");

    /// <summary>
    /// This key is separate from PasteSkip and PasteColumnName, which have their own notes.
    /// </summary>
    public static readonly ResourceKey PasteFindBy =
        ResourceKey.For("bulk_edit.paste.find_by");

    /// <summary>A file column under ignore.</summary>
    public static readonly ResourceKey PasteSkip =
        ResourceKey.For("bulk_edit.paste.skip");

    /// <summary>The second column's business name — "SKUs", "Barcodes", a column's own
    /// name. It is data, not an option, so it appears beside the fixed one rather than
    /// inside the same wording. {0} is the plural.</summary>
    public static readonly ResourceKey PasteColumnName =
        ResourceKey.For("bulk_edit.paste.column_name");

    /// <summary>The blocker's explanation when none of this file's codes names a product.</summary>
    public static readonly ResourceKey PasteNotFound =
        ResourceKey.For("bulk_edit.paste.not_found");

    /// <summary>Counted against the whole file, as the shop wrote it.</summary>
    public static readonly ResourceKey PasteUnknown =
        ResourceKey.For("bulk_edit.paste.unknown");

    /// <summary>
    /// This key is separate from PasteUnknown and PasteNotFound, so each unmatched case has its own
    /// text.
    /// </summary>
    public static readonly ResourceKey PasteNotInSet =
        ResourceKey.For("bulk_edit.paste.not_in_set");

    /// <summary>
    /// This key is separate from the summary and done keys of the same sheet.
    /// </summary>
    public static readonly ResourceKey PasteMapNote =
        ResourceKey.For("bulk_edit.paste.map_note");

    /// <summary>{0} lines to change.</summary>
    public static readonly ResourceKey PasteSummary =
        ResourceKey.For("bulk_edit.paste.summary");

    /// <summary>
    /// This key is separate from PasteSummary, whose {0} is already noted.
    /// </summary>
    public static readonly ResourceKey PasteSummarySkipped =
        ResourceKey.For("bulk_edit.paste.summary_skipped");

    public static readonly ResourceKey PasteApply =
        ResourceKey.For("bulk_edit.paste.apply");

    public static readonly ResourceKey PasteCancel =
        ResourceKey.For("bulk_edit.paste.cancel");

    /// <summary>
    /// PasteDone and PasteDoneOne are two keys, so the single-line result can be worded on its own.
    /// </summary>
    public static readonly ResourceKey PasteDone =
        ResourceKey.For("bulk_edit.paste.done");

    /// <summary>
    /// This is the singular counterpart of PasteDone. Both share the done prefix inside
    /// bulk_edit.paste.
    /// </summary>
    public static readonly ResourceKey PasteDoneOne =
        ResourceKey.For("bulk_edit.paste.done_one");

    /// <summary>{0} lots whose dates froze after they had gone out.</summary>
    public static readonly ResourceKey PasteSkippedLocked =
        ResourceKey.For("bulk_edit.paste.skipped_locked");

    /// <summary>
    /// This key is separate from PasteSkippedLocked, so refused lines and locked lines are reported
    /// with different wording.
    /// </summary>
    public static readonly ResourceKey PasteRefused =
        ResourceKey.For("bulk_edit.paste.refused");

    /// <summary>{0} of {1} done.</summary>
    public static readonly ResourceKey PasteRowsLeft =
        ResourceKey.For("bulk_edit.paste.rows_left");

    /// <summary>
    /// This key is separate from PasteRowsLeft, whose placeholders are already noted.
    /// </summary>
    public static readonly ResourceKey PasteChecked =
        ResourceKey.For("bulk_edit.paste.checked");

    /// <summary>
    /// This is the paste sheet's own nothing-to-do key, separate from FillNothing and
    /// FormulaNothing.
    /// </summary>
    public static readonly ResourceKey PasteNothing =
        ResourceKey.For("bulk_edit.paste.nothing");

    // ---- Formulas ------------------------------------------------------------------

    public static readonly ResourceKey FormulaAliasSellingPrice =
        ResourceKey.For("bulk_edit.formula.alias.selling_price");

    /// <summary>
    /// The three aliases share bulk_edit.formula.alias.* and each ends in a different *_price
    /// segment.
    /// </summary>
    public static readonly ResourceKey FormulaAliasMinimumPrice =
        ResourceKey.For("bulk_edit.formula.alias.minimum_price");

    public static readonly ResourceKey FormulaAliasCostPrice =
        ResourceKey.For("bulk_edit.formula.alias.cost_price");

    /// <summary>
    /// FormulaUnknownColumn, FormulaUnreadable and FormulaNoSource are separate keys under
    /// bulk_edit.formula, apart from RuleFormulaNamesItself.
    /// </summary>
    public static readonly ResourceKey FormulaUnknownColumn =
        ResourceKey.For("bulk_edit.formula.unknown_column");

    public static readonly ResourceKey FormulaUnreadable =
        ResourceKey.For("bulk_edit.formula.unreadable");

    /// <summary>
    /// This key is separate from FormulaNothing, declared right after it.
    /// </summary>
    public static readonly ResourceKey FormulaNoSource =
        ResourceKey.For("bulk_edit.formula.no_source");

    public static readonly ResourceKey FormulaNothing =
        ResourceKey.For("bulk_edit.formula.nothing");

    // ---- Columns sheet -------------------------------------------------------------

    public static readonly ResourceKey ColumnsTitle =
        ResourceKey.For("bulk_edit.columns.title");

    /// <summary>
    /// The columns sheet keys share bulk_edit.columns.*, apart from the grid toolbar's GridColumns
    /// and GridColumnSet.
    /// </summary>
    public static readonly ResourceKey ColumnsShown =
        ResourceKey.For("bulk_edit.columns.shown");

    public static readonly ResourceKey ColumnsClose =
        ResourceKey.For("bulk_edit.columns.close");

    /// <summary>
    /// This key is separate from the grid's GridFindPlaceholder and from ChangeFind.
    /// </summary>
    public static readonly ResourceKey ColumnsFind =
        ResourceKey.For("bulk_edit.columns.find");

    public static readonly ResourceKey ColumnsSets =
        ResourceKey.For("bulk_edit.columns.sets");

    /// <summary>
    /// The preset names use columns.set.*. The finish_new preset is declared elsewhere, under a
    /// bulk_edit.grid prefix.
    /// </summary>
    public static readonly ResourceKey ColumnsSetPricesAndStock =
        ResourceKey.For("bulk_edit.columns.set.prices_and_stock");

    public static readonly ResourceKey ColumnsSetPricesOnly =
        ResourceKey.For("bulk_edit.columns.set.prices_only");

    public static readonly ResourceKey ColumnsSetStockReorder =
        ResourceKey.For("bulk_edit.columns.set.stock_reorder");

    public static readonly ResourceKey ColumnsSetSuppliers =
        ResourceKey.For("bulk_edit.columns.set.suppliers");

    public static readonly ResourceKey ColumnsSetMedicine =
        ResourceKey.For("bulk_edit.columns.set.medicine");

    public static readonly ResourceKey ColumnsSetPacks =
        ResourceKey.For("bulk_edit.columns.set.packs");

    /// <summary>
    /// This is the last preset key under bulk_edit.columns.set.*.
    /// </summary>
    public static readonly ResourceKey ColumnsSetEverything =
        ResourceKey.For("bulk_edit.columns.set.everything");

    /// <summary>
    /// ColumnsSaveSet (save_set) and ColumnsSetSave (set_save) differ only in word order. Both
    /// strings must stay as they are to remain two keys.
    /// </summary>
    public static readonly ResourceKey ColumnsSaveSet =
        ResourceKey.For("bulk_edit.columns.save_set");

    public static readonly ResourceKey ColumnsSetName =
        ResourceKey.For("bulk_edit.columns.set_name");

    public static readonly ResourceKey ColumnsSetSave =
        ResourceKey.For("bulk_edit.columns.set_save");

    public static readonly ResourceKey ColumnsSetDelete =
        ResourceKey.For("bulk_edit.columns.set_delete");

    /// <summary>
    /// ColumnsSetDeleted and ColumnsSetDeletedFallback are separate keys, so the fallback case has
    /// its own text.
    /// </summary>
    public static readonly ResourceKey ColumnsSetDeleted =
        ResourceKey.For("bulk_edit.columns.set_deleted");

    public static readonly ResourceKey ColumnsSetDeletedFallback =
        ResourceKey.For("bulk_edit.columns.set_deleted_fallback");

    public static readonly ResourceKey ColumnsHint =
        ResourceKey.For("bulk_edit.columns.hint");

    /// <summary>
    /// ColumnsAlwaysFirst and ColumnsFrozen are separate keys under bulk_edit.columns.
    /// </summary>
    public static readonly ResourceKey ColumnsAlwaysFirst =
        ResourceKey.For("bulk_edit.columns.always_first");

    public static readonly ResourceKey ColumnsFrozen =
        ResourceKey.For("bulk_edit.columns.frozen");

    /// <summary>
    /// This key is separate from ColumnsShown, so a count per group and the overall shown label are
    /// worded apart.
    /// </summary>
    public static readonly ResourceKey ColumnsGroupCount =
        ResourceKey.For("bulk_edit.columns.group_count");

    /// <summary>
    /// The row height label sits at columns.row_height. Its options use columns.height.compact,
    /// standard and roomy.
    /// </summary>
    public static readonly ResourceKey ColumnsRowHeight =
        ResourceKey.For("bulk_edit.columns.row_height");

    public static readonly ResourceKey ColumnsHeightCompact =
        ResourceKey.For("bulk_edit.columns.height.compact");

    public static readonly ResourceKey ColumnsHeightStandard =
        ResourceKey.For("bulk_edit.columns.height.standard");

    public static readonly ResourceKey ColumnsHeightRoomy =
        ResourceKey.For("bulk_edit.columns.height.roomy");

    /// <summary>
    /// The keep-in-view label has its options at columns.keep.product and columns.keep.product_sku.
    /// </summary>
    public static readonly ResourceKey ColumnsKeepInView =
        ResourceKey.For("bulk_edit.columns.keep_in_view");

    public static readonly ResourceKey ColumnsKeepProduct =
        ResourceKey.For("bulk_edit.columns.keep.product");

    public static readonly ResourceKey ColumnsKeepProductSku =
        ResourceKey.For("bulk_edit.columns.keep.product_sku");

    /// <summary>
    /// ColumnsReset, ColumnsDone and ColumnsClose are three distinct exit and reset keys on the
    /// same sheet.
    /// </summary>
    public static readonly ResourceKey ColumnsReset =
        ResourceKey.For("bulk_edit.columns.reset");

    public static readonly ResourceKey ColumnsDone =
        ResourceKey.For("bulk_edit.columns.done");

    /// <summary>
    /// This is the last columns sheet key. Its segment is move, directly under bulk_edit.columns.
    /// </summary>
    public static readonly ResourceKey ColumnsMove =
        ResourceKey.For("bulk_edit.columns.move");

    // ---- Stock lot panel -------------------------------------------------------------

    public static readonly ResourceKey StockLotTitle =
        ResourceKey.For("bulk_edit.stock.lot_title");

    /// <summary>
    /// The lot panel keys share bulk_edit.stock.*. StockLot is separate from the StockLotTitle
    /// heading.
    /// </summary>
    public static readonly ResourceKey StockLot =
        ResourceKey.For("bulk_edit.stock.lot");

    /// <summary>
    /// came_in, now and new are separate keys for the lot panel's quantities.
    /// </summary>
    public static readonly ResourceKey StockCameIn =
        ResourceKey.For("bulk_edit.stock.came_in");

    public static readonly ResourceKey StockNow =
        ResourceKey.For("bulk_edit.stock.now");

    /// <summary>
    /// This key is separate from StockNow, so the two quantity labels can differ.
    /// </summary>
    public static readonly ResourceKey StockNew =
        ResourceKey.For("bulk_edit.stock.new");

    public static readonly ResourceKey StockExpires =
        ResourceKey.For("bulk_edit.stock.expires");

    /// <summary>
    /// StockExpires and StockNoExpiry are separate keys, so a lot without a date gets its own text.
    /// </summary>
    public static readonly ResourceKey StockNoExpiry =
        ResourceKey.For("bulk_edit.stock.no_expiry");

    /// <summary>
    /// StockDaysLeft and StockExpired are two keys, so an expired lot and one with time remaining
    /// read differently.
    /// </summary>
    public static readonly ResourceKey StockDaysLeft =
        ResourceKey.For("bulk_edit.stock.days_left");

    public static readonly ResourceKey StockExpired =
        ResourceKey.For("bulk_edit.stock.expired");

    public static readonly ResourceKey StockChange =
        ResourceKey.For("bulk_edit.stock.change");

    /// <summary>
    /// This lot panel reason key is separate from GridColumnStockReason and GridStockReasonName.
    /// </summary>
    public static readonly ResourceKey StockReason =
        ResourceKey.For("bulk_edit.stock.reason");

    public static readonly ResourceKey StockApply =
        ResourceKey.For("bulk_edit.stock.apply");

    public static readonly ResourceKey StockCancel =
        ResourceKey.For("bulk_edit.stock.cancel");

    /// <summary>
    /// StockLoading and StockNone give the panel separate texts for loading and empty.
    /// </summary>
    public static readonly ResourceKey StockLoading =
        ResourceKey.For("bulk_edit.stock.loading");

    public static readonly ResourceKey StockNone =
        ResourceKey.For("bulk_edit.stock.none");

    // ---- Choice list -------------------------------------------------------------------

    public static readonly ResourceKey ChoiceHeader =
        ResourceKey.For("bulk_edit.choice.header");

    /// <summary>
    /// ChoiceHeader and ChoiceHeaderAll are two header keys for the choice list.
    /// </summary>
    public static readonly ResourceKey ChoiceHeaderAll =
        ResourceKey.For("bulk_edit.choice.header_all");

    /// <summary>
    /// This key is separate from GridBarKeepTyped in the fill bar.
    /// </summary>
    public static readonly ResourceKey ChoiceKeepTyped =
        ResourceKey.For("bulk_edit.choice.keep_typed");

    /// <summary>
    /// ChoiceNone and ChoiceEmpty are separate keys under bulk_edit.choice.
    /// </summary>
    public static readonly ResourceKey ChoiceNone =
        ResourceKey.For("bulk_edit.choice.none");

    public static readonly ResourceKey ChoiceEmpty =
        ResourceKey.For("bulk_edit.choice.empty");

    /// <summary>
    /// This key is separate from ChoiceFilter, declared right after it.
    /// </summary>
    public static readonly ResourceKey ChoiceName =
        ResourceKey.For("bulk_edit.choice.name");

    /// <summary>
    /// This is the last choice list key. ChoiceReasonOnlyAdds and ChoiceReasonOnlyLowers share its
    /// prefix but are declared earlier.
    /// </summary>
    public static readonly ResourceKey ChoiceFilter =
        ResourceKey.For("bulk_edit.choice.filter");

    // ---- Key hints -----------------------------------------------------------------------

    public static readonly ResourceKey KeysEsc =
        ResourceKey.For("bulk_edit.keys.esc");

    /// <summary>
    /// KeysEsc and KeysEnter share bulk_edit.keys.*. They are the only keys under that prefix.
    /// </summary>
    public static readonly ResourceKey KeysEnter =
        ResourceKey.For("bulk_edit.keys.enter");
}
