/*
 * Names the string resources of the product categories and brands page, each as a static
 * ResourceKey built by ResourceKey.For from a dotted id under products.categories. Some of these
 * keys are also published through Labels, a read-only dictionary keyed by snake_case names, so a
 * caller can fetch text by a plain string name. The other fields are not in Labels and must be
 * referenced directly. A Labels name usually mirrors the id's tail, as column_name for
 * products.categories.column.name, but not always, so any key that must be reachable by name needs
 * its own dictionary entry.
 */
using System.Collections.Generic;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Labels uses Dictionary's default string comparer, so lookups are ordinal and case-sensitive:
/// "Column_Name" finds nothing.
/// </summary>
public static class CategoriesPageStringKeys
{
    /// <summary>
    /// The find controls are in Labels as find_placeholder, find_name and find_clear, and the add
    /// buttons as add_category and add_brand.
    /// </summary>
    public static readonly ResourceKey FindPlaceholder = ResourceKey.For("products.categories.find.placeholder");
    public static readonly ResourceKey FindName = ResourceKey.For("products.categories.find.name");
    public static readonly ResourceKey FindClear = ResourceKey.For("products.categories.find.clear");
    public static readonly ResourceKey AddCategory = ResourceKey.For("products.categories.add_category");
    public static readonly ResourceKey AddBrand = ResourceKey.For("products.categories.add_brand");

    /// <summary>
    /// The titles are in Labels as categories_title and brands_title. The two captions are not, so
    /// they can only be read through their fields.
    /// </summary>
    public static readonly ResourceKey CategoriesTitle = ResourceKey.For("products.categories.categories.title");
    public static readonly ResourceKey CategoriesCaption = ResourceKey.For("products.categories.categories.caption");
    public static readonly ResourceKey BrandsTitle = ResourceKey.For("products.categories.brands.title");
    public static readonly ResourceKey BrandsCaption = ResourceKey.For("products.categories.brands.caption");

    /// <summary>
    /// The column headers share the column segment and appear in Labels with an underscore for the
    /// dot, so column.sales_tax becomes column_sales_tax.
    /// </summary>
    public static readonly ResourceKey ColumnName = ResourceKey.For("products.categories.column.name");
    public static readonly ResourceKey ColumnSalesTax = ResourceKey.For("products.categories.column.sales_tax");
    public static readonly ResourceKey ColumnProducts = ResourceKey.For("products.categories.column.products");
    public static readonly ResourceKey ColumnOrder = ResourceKey.For("products.categories.column.order");
    public static readonly ResourceKey ColumnSoldIn = ResourceKey.For("products.categories.column.sold_in");

    /// <summary>
    /// The id sold_in is separate from ColumnSoldIn's column.sold_in, and only the column header is
    /// in Labels.
    /// </summary>
    public static readonly ResourceKey SoldIn = ResourceKey.For("products.categories.sold_in");

    public static readonly ResourceKey NoCategory = ResourceKey.For("products.categories.no_category");

    /// <summary>
    /// The id archived_row is separate from ArchivedPill's plain archived, and this one is not in
    /// Labels.
    /// </summary>
    public static readonly ResourceKey ArchivedRow = ResourceKey.For("products.categories.archived_row");

    public static readonly ResourceKey TracksExpiry = ResourceKey.For("products.categories.tracks_expiry");
    /// <summary>
    /// Labels exposes this key as archived, not archived_pill. ArchivedCategory and ArchivedBrand
    /// further down are separate toast ids.
    /// </summary>
    public static readonly ResourceKey ArchivedPill = ResourceKey.For("products.categories.archived");
    public static readonly ResourceKey Restore = ResourceKey.For("products.categories.restore");
    /// <summary>
    /// The show and hide pair for subcategories has no Labels entry.
    /// </summary>
    public static readonly ResourceKey ShowSubcategories = ResourceKey.For("products.categories.show_subcategories");
    public static readonly ResourceKey HideSubcategories = ResourceKey.For("products.categories.hide_subcategories");

    /// <summary>"Show these in Products" — opens the product list with the category in its filter.
    /// Reuses the founder-approved Products→locations
    /// bridge: the category is the carrier.</summary>
    public static readonly ResourceKey OpenCategoryProducts = ResourceKey.For("products.categories.open_category_products");
    /// <summary>
    /// These are siblings of OpenCategoryProducts, and none of the three is in Labels.
    /// </summary>
    public static readonly ResourceKey OpenBrandProducts = ResourceKey.For("products.categories.open_brand_products");
    public static readonly ResourceKey OpenUncategorised = ResourceKey.For("products.categories.open_uncategorised");

    /// <summary>
    /// This is in Labels as show_archived_brands. This class declares no matching key for archived
    /// categories.
    /// </summary>
    public static readonly ResourceKey ShowArchivedBrands = ResourceKey.For("products.categories.show_archived_brands");

    /// <summary>
    /// Only the generic heading and text are in Labels. The four list-specific empties, a plain and
    /// a search variant for each list, are fields only.
    /// </summary>
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("products.categories.empty.heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("products.categories.empty.text");
    public static readonly ResourceKey EmptyCategories = ResourceKey.For("products.categories.empty.categories");
    public static readonly ResourceKey EmptyBrands = ResourceKey.For("products.categories.empty.brands");
    public static readonly ResourceKey EmptyCategoriesSearch = ResourceKey.For("products.categories.empty.categories_search");
    public static readonly ResourceKey EmptyBrandsSearch = ResourceKey.For("products.categories.empty.brands_search");

    /// <summary>
    /// These two ids sit directly under products.categories, so Failed is a different key from
    /// ErrorFailed's error.failed.
    /// </summary>
    public static readonly ResourceKey Refused = ResourceKey.For("products.categories.refused");
    public static readonly ResourceKey Failed = ResourceKey.For("products.categories.failed");

    /// <summary>
    /// Of the editor ids declared here, only EditorClose is in Labels, as editor_close.
    /// </summary>
    public static readonly ResourceKey EditorNewTitle = ResourceKey.For("products.categories.editor.new_title");
    public static readonly ResourceKey EditorNewSubtitle = ResourceKey.For("products.categories.editor.new_subtitle");
    public static readonly ResourceKey EditorProducts = ResourceKey.For("products.categories.editor.products");
    public static readonly ResourceKey EditorSubcategories = ResourceKey.For("products.categories.editor.subcategories");
    /// <summary>
    /// The ids state_active and state_archived live under the editor segment even though the field
    /// names start with State.
    /// </summary>
    public static readonly ResourceKey StateActive = ResourceKey.For("products.categories.editor.state_active");
    public static readonly ResourceKey StateArchived = ResourceKey.For("products.categories.editor.state_archived");
    public static readonly ResourceKey EditorClose = ResourceKey.For("products.categories.editor.close");

    /// <summary>
    /// The field segment is kept in some Labels names and dropped in others: field.name is
    /// field_name, but field.parent_hint is parent_hint.
    /// </summary>
    public static readonly ResourceKey FieldName = ResourceKey.For("products.categories.field.name");
    public static readonly ResourceKey FieldParent = ResourceKey.For("products.categories.field.parent");
    public static readonly ResourceKey ParentHint = ResourceKey.For("products.categories.field.parent_hint");
    public static readonly ResourceKey ParentNone = ResourceKey.For("products.categories.field.parent_none");
    public static readonly ResourceKey ParentLocked = ResourceKey.For("products.categories.field.parent_locked");
    public static readonly ResourceKey ParentPlaceholder = ResourceKey.For("products.categories.field.parent_placeholder");
    /// <summary>
    /// The picker keys are in Labels as picker_no_results and picker_clear.
    /// </summary>
    public static readonly ResourceKey PickerNoResults = ResourceKey.For("products.categories.picker.no_results");
    public static readonly ResourceKey PickerClear = ResourceKey.For("products.categories.picker.clear");
    /// <summary>
    /// The Labels names are field_order and order_hint.
    /// </summary>
    public static readonly ResourceKey FieldOrder = ResourceKey.For("products.categories.field.order");
    public static readonly ResourceKey OrderHint = ResourceKey.For("products.categories.field.order_hint");
    public static readonly ResourceKey FieldSalesTax = ResourceKey.For("products.categories.field.sales_tax");
    /// <summary>
    /// The tax ids from TaxPercent to TaxHintGroup are not in Labels.
    /// </summary>
    public static readonly ResourceKey TaxPercent = ResourceKey.For("products.categories.tax.percent");
    public static readonly ResourceKey TaxListNone = ResourceKey.For("products.categories.tax.list_none");
    public static readonly ResourceKey TaxSameAs = ResourceKey.For("products.categories.tax.same_as");
    public static readonly ResourceKey TaxUnreadable = ResourceKey.For("products.categories.tax.unreadable");
    public static readonly ResourceKey TaxThisCategory = ResourceKey.For("products.categories.tax.this_category");
    public static readonly ResourceKey TaxHintSubs = ResourceKey.For("products.categories.tax.hint_subs");
    public static readonly ResourceKey TaxHintGroup = ResourceKey.For("products.categories.tax.hint_group");
    /// <summary>
    /// The three section ids are in Labels as section_basics, section_sales_tax and section_expiry.
    /// </summary>
    public static readonly ResourceKey SectionBasics = ResourceKey.For("products.categories.section.basics");
    public static readonly ResourceKey SectionSalesTax = ResourceKey.For("products.categories.section.sales_tax");
    public static readonly ResourceKey SectionExpiry = ResourceKey.For("products.categories.section.expiry");
    /// <summary>
    /// The nine tax.says ids and TaxKeep are all in Labels, with the dot turned into an underscore,
    /// as in tax_says_from_parent.
    /// </summary>
    public static readonly ResourceKey TaxSaysStart = ResourceKey.For("products.categories.tax.says_start");
    public static readonly ResourceKey TaxSaysStartGroup = ResourceKey.For("products.categories.tax.says_start_group");
    public static readonly ResourceKey TaxSaysNone = ResourceKey.For("products.categories.tax.says_none");
    public static readonly ResourceKey TaxSaysInvalid = ResourceKey.For("products.categories.tax.says_invalid");
    public static readonly ResourceKey TaxSaysOwn = ResourceKey.For("products.categories.tax.says_own");
    public static readonly ResourceKey TaxSaysFromParent = ResourceKey.For("products.categories.tax.says_from_parent");
    public static readonly ResourceKey TaxSaysNoneSet = ResourceKey.For("products.categories.tax.says_none_set");
    public static readonly ResourceKey TaxSaysGiveOwn = ResourceKey.For("products.categories.tax.says_give_own");
    public static readonly ResourceKey TaxSaysLeaveEmpty = ResourceKey.For("products.categories.tax.says_leave_empty");
    public static readonly ResourceKey TaxKeep = ResourceKey.For("products.categories.tax.keep");
    /// <summary>
    /// The id error.tax_invalid is separate from TaxSaysInvalid's tax.says_invalid, and none of the
    /// three tax errors is in Labels.
    /// </summary>
    public static readonly ResourceKey ErrorTaxNotPermitted = ResourceKey.For("products.categories.error.tax_not_permitted");
    public static readonly ResourceKey ErrorTaxInvalid = ResourceKey.For("products.categories.error.tax_invalid");
    public static readonly ResourceKey ErrorTaxUnavailable = ResourceKey.For("products.categories.error.tax_unavailable");
    /// <summary>
    /// The expiry ids from track to action are in Labels with an expiry_ prefix, as in
    /// expiry_days_hint.
    /// </summary>
    public static readonly ResourceKey ExpiryTrack = ResourceKey.For("products.categories.expiry.track");
    public static readonly ResourceKey ExpiryTrackHint = ResourceKey.For("products.categories.expiry.track_hint");
    public static readonly ResourceKey ExpiryDiscount = ResourceKey.For("products.categories.expiry.discount");
    public static readonly ResourceKey ExpiryReturn = ResourceKey.For("products.categories.expiry.return");
    public static readonly ResourceKey ExpiryDays = ResourceKey.For("products.categories.expiry.days");
    public static readonly ResourceKey ExpiryDaysHint = ResourceKey.For("products.categories.expiry.days_hint");
    public static readonly ResourceKey ExpiryAction = ResourceKey.For("products.categories.expiry.action");
    /// <summary>
    /// The four action ids also sit under the expiry segment, as in expiry.action_block, but they
    /// are not in Labels.
    /// </summary>
    public static readonly ResourceKey ActionNotSet = ResourceKey.For("products.categories.expiry.action_not_set");
    public static readonly ResourceKey ActionBlock = ResourceKey.For("products.categories.expiry.action_block");
    public static readonly ResourceKey ActionWarn = ResourceKey.For("products.categories.expiry.action_warn");
    public static readonly ResourceKey ActionAllow = ResourceKey.For("products.categories.expiry.action_allow");
    /// <summary>Lead-in for the rename caution; rendered bold by the tokens.</summary>
    public static readonly ResourceKey RenameLead = ResourceKey.For("products.categories.rename.lead");
    /// <summary>
    /// This is the body that goes with RenameLead, and both are in Labels as rename_lead and
    /// rename_text.
    /// </summary>
    public static readonly ResourceKey RenameText = ResourceKey.For("products.categories.rename.text");
    /// <summary>
    /// The id sits under editor, but the Labels name is open_in_products without that segment.
    /// </summary>
    public static readonly ResourceKey OpenInProducts = ResourceKey.For("products.categories.editor.open_in_products");
    public static readonly ResourceKey EditorSave = ResourceKey.For("products.categories.editor.save");
    public static readonly ResourceKey EditorCancel = ResourceKey.For("products.categories.editor.cancel");

    /// <summary>
    /// The id products.categories.archive is also the leading part of ArchiveTitle and every other
    /// archive.* id in this class.
    /// </summary>
    public static readonly ResourceKey Archive = ResourceKey.For("products.categories.archive");

    /// <summary>
    /// The error ids are not in Labels. ErrorSaveAction's id ends in action_failed, which is
    /// separate from ErrorFailed's error.failed.
    /// </summary>
    public static readonly ResourceKey ErrorPermission = ResourceKey.For("products.categories.error.permission");
    public static readonly ResourceKey ErrorDuplicate = ResourceKey.For("products.categories.error.duplicate");
    public static readonly ResourceKey ErrorTooDeep = ResourceKey.For("products.categories.error.too_deep");
    public static readonly ResourceKey ErrorUnknown = ResourceKey.For("products.categories.error.unknown");
    public static readonly ResourceKey ErrorFailed = ResourceKey.For("products.categories.error.failed");
    public static readonly ResourceKey ErrorSaveAction = ResourceKey.For("products.categories.error.action_failed");

    /// <summary>
    /// The save confirmations use the saved segment, while the archive and restore toasts below use
    /// toast. None of them is in Labels.
    /// </summary>
    public static readonly ResourceKey SavedCategory = ResourceKey.For("products.categories.saved.category");
    public static readonly ResourceKey SavedBrand = ResourceKey.For("products.categories.saved.brand");
    public static readonly ResourceKey ArchivedCategory = ResourceKey.For("products.categories.toast.archived_category");
    public static readonly ResourceKey ArchivedBrand = ResourceKey.For("products.categories.toast.archived_brand");
    public static readonly ResourceKey RestoredCategory = ResourceKey.For("products.categories.toast.restored_category");
    public static readonly ResourceKey RestoredBrand = ResourceKey.For("products.categories.toast.restored_brand");

    /// <summary>
    /// ArchiveTitle is a field only and has no Labels entry.
    /// </summary>
    public static readonly ResourceKey ArchiveTitle = ResourceKey.For("products.categories.archive.title");
    /// <summary>Lead and rest around the shared entity-name component marker. The lead is the
    /// ARCHIVED identity (category, then brand); the failure's reason inlines between them in the
    /// surface's own emphasis weights.</summary>
    public static readonly ResourceKey ArchiveRefusedLead = ResourceKey.For("products.categories.archive.refused_lead");
    /// <summary>
    /// This pairs with ArchiveRefusedLead. Only this text half is in Labels, as
    /// archive_refused_text.
    /// </summary>
    public static readonly ResourceKey ArchiveRefusedText = ResourceKey.For("products.categories.archive.refused_text");
    /// <summary>
    /// MoveLabel and MoveConfirm are fields only. MovePlaceholder, MoveNote and MoveRestoreNote are
    /// in Labels under move_ names that drop the archive segment.
    /// </summary>
    public static readonly ResourceKey MoveLabel = ResourceKey.For("products.categories.archive.move_label");
    public static readonly ResourceKey MovePlaceholder = ResourceKey.For("products.categories.archive.move_placeholder");
    public static readonly ResourceKey MoveNote = ResourceKey.For("products.categories.archive.move_note");
    public static readonly ResourceKey MoveRestoreNote = ResourceKey.For("products.categories.archive.move_restore_note");
    public static readonly ResourceKey MoveConfirm = ResourceKey.For("products.categories.archive.move_confirm");
    /// <summary>
    /// The id archive.cancel is in Labels as archive_cancel, while MoveNoTarget's archive.no_target
    /// is in Labels as move_no_target.
    /// </summary>
    public static readonly ResourceKey MoveCancel = ResourceKey.For("products.categories.archive.cancel");
    public static readonly ResourceKey MoveNoTarget = ResourceKey.For("products.categories.archive.no_target");
    /// <summary>
    /// This sits under toast alongside the archive and restore toasts.
    /// </summary>
    public static readonly ResourceKey Moved = ResourceKey.For("products.categories.toast.moved");

    /// <summary>
    /// These refusals use the move segment, not archive, and none of them is in Labels.
    /// </summary>
    public static readonly ResourceKey MoveRefusedNothing = ResourceKey.For("products.categories.move.nothing");
    public static readonly ResourceKey MoveRefusedUnknownCategory = ResourceKey.For("products.categories.move.unknown_category");
    public static readonly ResourceKey MoveRefusedArchived = ResourceKey.For("products.categories.move.category_archived");
    public static readonly ResourceKey MoveRefusedProducts = ResourceKey.For("products.categories.move.products_refused");
    public static readonly ResourceKey MoveStillBlocked = ResourceKey.For("products.categories.move.still_blocked");

    /// <summary>
    /// The new and edit titles are fields only. Hint, save, save_another and cancels are in Labels
    /// with a brand_ prefix.
    /// </summary>
    public static readonly ResourceKey BrandNewTitle = ResourceKey.For("products.categories.brand.new_title");
    public static readonly ResourceKey BrandEditTitle = ResourceKey.For("products.categories.brand.edit_title");
    public static readonly ResourceKey BrandHint = ResourceKey.For("products.categories.brand.hint");
    public static readonly ResourceKey BrandSave = ResourceKey.For("products.categories.brand.save");
    public static readonly ResourceKey BrandSaveAnother = ResourceKey.For("products.categories.brand.save_another");
    /// <summary>
    /// Static initialisers run in textual order, so Labels, declared below, sees every field
    /// already set; a key declared after Labels would be its default value there. Labels uses
    /// indexer syntax, so a repeated name silently overwrites rather than throwing.
    /// </summary>
    public static readonly ResourceKey BrandCancels = ResourceKey.For("products.categories.brand.cancels");

    /// <summary>No Avalonia — "no hard-coded sentences".</summary>
    public static IReadOnlyDictionary<string, ResourceKey> Labels { get; } = new Dictionary<string, ResourceKey>
    {
        ["find_placeholder"] = FindPlaceholder,
        ["find_name"] = FindName,
        ["find_clear"] = FindClear,
        ["add_category"] = AddCategory,
        ["add_brand"] = AddBrand,
        ["categories_title"] = CategoriesTitle,
        ["brands_title"] = BrandsTitle,
        ["column_name"] = ColumnName,
        ["column_sales_tax"] = ColumnSalesTax,
        ["column_products"] = ColumnProducts,
        ["column_order"] = ColumnOrder,
        ["column_sold_in"] = ColumnSoldIn,
        ["no_category"] = NoCategory,
        ["tracks_expiry"] = TracksExpiry,
        ["archived"] = ArchivedPill,
        ["restore"] = Restore,
        ["show_archived_brands"] = ShowArchivedBrands,
        ["empty_heading"] = EmptyHeading,
        ["empty_text"] = EmptyText,
        ["editor_close"] = EditorClose,
        ["field_name"] = FieldName,
        ["field_parent"] = FieldParent,
        ["parent_hint"] = ParentHint,
        ["parent_none"] = ParentNone,
        ["parent_locked"] = ParentLocked,
        ["parent_placeholder"] = ParentPlaceholder,
        ["picker_no_results"] = PickerNoResults,
        ["picker_clear"] = PickerClear,
        ["field_order"] = FieldOrder,
        ["order_hint"] = OrderHint,
        ["field_sales_tax"] = FieldSalesTax,
        ["section_basics"] = SectionBasics,
        ["section_sales_tax"] = SectionSalesTax,
        ["section_expiry"] = SectionExpiry,
        ["tax_says_start"] = TaxSaysStart,
        ["tax_says_start_group"] = TaxSaysStartGroup,
        ["tax_says_none"] = TaxSaysNone,
        ["tax_says_invalid"] = TaxSaysInvalid,
        ["tax_says_own"] = TaxSaysOwn,
        ["tax_says_from_parent"] = TaxSaysFromParent,
        ["tax_says_none_set"] = TaxSaysNoneSet,
        ["tax_says_give_own"] = TaxSaysGiveOwn,
        ["tax_says_leave_empty"] = TaxSaysLeaveEmpty,
        ["tax_keep"] = TaxKeep,
        ["expiry_track"] = ExpiryTrack,
        ["expiry_track_hint"] = ExpiryTrackHint,
        ["expiry_discount"] = ExpiryDiscount,
        ["expiry_return"] = ExpiryReturn,
        ["expiry_days"] = ExpiryDays,
        ["expiry_days_hint"] = ExpiryDaysHint,
        ["expiry_action"] = ExpiryAction,
        ["rename_lead"] = RenameLead,
        ["rename_text"] = RenameText,
        ["open_in_products"] = OpenInProducts,
        ["editor_save"] = EditorSave,
        ["editor_cancel"] = EditorCancel,
        ["archive"] = Archive,
        ["archive_refused_text"] = ArchiveRefusedText,
        ["move_placeholder"] = MovePlaceholder,
        ["move_note"] = MoveNote,
        ["move_restore_note"] = MoveRestoreNote,
        ["archive_cancel"] = MoveCancel,
        ["move_no_target"] = MoveNoTarget,
        ["brand_hint"] = BrandHint,
        ["brand_save"] = BrandSave,
        ["brand_save_another"] = BrandSaveAnother,
        ["brand_cancels"] = BrandCancels,
    };
}
