/*
 * Holds the product catalogue's wording keys as static readonly ResourceKey fields, each made by
 * passing a dotted string to ResourceKey.For when the class is first used. There is no logic here.
 * Callers read a field and pass the ResourceKey on, so the string literal is what identifies the
 * wording, and the field name only labels it in code. Every literal starts with "products.", and
 * its second segment sorts it, for example form, refused, action, groups, colour or form.tab. No
 * initialiser reads another, so their order does not matter.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The catalogue's own keys, in their own class.
/// </summary>
public static class ProductsStringKeys
{
    // ── The register ────────────────────────────────────────────────────────
    public static readonly ResourceKey Title = ResourceKey.For("products.title");
    /// <summary>
    /// Title and Intro share their field names with ProductsTidyStringKeys and ProfileStringKeys,
    /// but each class uses a different literal, so a caller gets the wording of whichever class it
    /// names.
    /// </summary>
    public static readonly ResourceKey Intro = ResourceKey.For("products.intro");
    public static readonly ResourceKey SearchLabel = ResourceKey.For("products.search.label");
    /// <summary>
    /// The field name and the literal disagree here. ShowArchivedLabel holds
    /// "products.filter.include-archived", so searching for the key by the field's words will not
    /// find it.
    /// </summary>
    public static readonly ResourceKey ShowArchivedLabel = ResourceKey.For("products.filter.include-archived");
    /// <summary>
    /// Count, Empty, NoMatches and Truncated sit directly under "products." with no screen segment,
    /// unlike the column and state keys below.
    /// </summary>
    public static readonly ResourceKey Count = ResourceKey.For("products.count");
    public static readonly ResourceKey Empty = ResourceKey.For("products.empty");
    public static readonly ResourceKey NoMatches = ResourceKey.For("products.no-matches");
    public static readonly ResourceKey Truncated = ResourceKey.For("products.truncated");
    /// <summary>
    /// ColumnProduct, ColumnPrice and ColumnUnit are the only keys under "products.column.", one
    /// per register column.
    /// </summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("products.column.product");
    public static readonly ResourceKey ColumnPrice = ResourceKey.For("products.column.price");
    public static readonly ResourceKey ColumnUnit = ResourceKey.For("products.column.unit");
    /// <summary>
    /// StateArchived and StateIncomplete are the only two keys under "products.state.".
    /// </summary>
    public static readonly ResourceKey StateArchived = ResourceKey.For("products.state.archived");
    public static readonly ResourceKey StateIncomplete = ResourceKey.For("products.state.incomplete");
    /// <summary>
    /// NoPrice has no segment between "products." and its own name, so it sits beside Empty and
    /// NoMatches rather than with the column keys.
    /// </summary>
    public static readonly ResourceKey NoPrice = ResourceKey.For("products.no-price");

    // ── The form ────────────────────────────────────────────────────────────
    public static readonly ResourceKey AddHeading = ResourceKey.For("products.form.add-heading");
    /// <summary>
    /// AddHeading and EditHeading are separate keys, so each language can word the add and edit
    /// headings differently without the form choosing between them by text.
    /// </summary>
    public static readonly ResourceKey EditHeading = ResourceKey.For("products.form.edit-heading");
    public static readonly ResourceKey NameLabel = ResourceKey.For("products.form.name");
    public static readonly ResourceKey PriceLabel = ResourceKey.For("products.form.price");
    public static readonly ResourceKey UnitLabel = ResourceKey.For("products.form.unit");
    public static readonly ResourceKey SkuLabel = ResourceKey.For("products.form.sku");
    public static readonly ResourceKey BarcodeLabel = ResourceKey.For("products.form.barcode");
    public static readonly ResourceKey ReceiptNameLabel = ResourceKey.For("products.form.receipt-name");
    public static readonly ResourceKey CategoryLabel = ResourceKey.For("products.form.category");
    /// <summary>
    /// CategoryNone follows a pattern that TaxGroupNone and BrandNone repeat: a "-none" suffix on
    /// the label's own literal, under "products.form.".
    /// </summary>
    public static readonly ResourceKey CategoryNone = ResourceKey.For("products.form.category-none");
    public static readonly ResourceKey KindLabel = ResourceKey.For("products.form.kind");
    /// <summary>
    /// KindStocked, KindNonStocked and KindService are the three kind choices. Their hints further
    /// down reuse each literal with "-hint" added, so "products.form.kind-stocked" pairs with
    /// "products.form.kind-stocked-hint".
    /// </summary>
    public static readonly ResourceKey KindStocked = ResourceKey.For("products.form.kind-stocked");
    public static readonly ResourceKey KindNonStocked = ResourceKey.For("products.form.kind-non-stocked");
    public static readonly ResourceKey KindService = ResourceKey.For("products.form.kind-service");
    public static readonly ResourceKey TaxGroupLabel = ResourceKey.For("products.form.tax-group");
    public static readonly ResourceKey TaxGroupNone = ResourceKey.For("products.form.tax-group-none");
    /// <summary>
    /// TaxGroupLabel, TaxGroupNone and TaxGroupInactive all share the "products.form.tax-group"
    /// stem and differ only in their suffix.
    /// </summary>
    public static readonly ResourceKey TaxGroupInactive = ResourceKey.For("products.form.tax-group-inactive");

    // ── Brand + cost ────────────────────────────────────────────────────
    public static readonly ResourceKey BrandLabel = ResourceKey.For("products.form.brand");
    /// <summary>
    /// BrandNone pairs with BrandLabel the same way CategoryNone pairs with CategoryLabel.
    /// </summary>
    public static readonly ResourceKey BrandNone = ResourceKey.For("products.form.brand-none");
    public static readonly ResourceKey CostLabel = ResourceKey.For("products.form.cost");
    /// <summary>
    /// CostHint's literal is CostLabel's with "-hint" appended, the same label and hint pairing the
    /// later form keys use.
    /// </summary>
    public static readonly ResourceKey CostHint = ResourceKey.For("products.form.cost-hint");
    /// <summary>
    /// RefusedCostUnreadable sits with the cost keys in code, but its literal is under
    /// "products.refused." with the other refusals, so it shows up in a search by that prefix.
    /// </summary>
    public static readonly ResourceKey RefusedCostUnreadable = ResourceKey.For("products.refused.cost-unreadable");

    // ── Groups (categories + brands + expiry defaults) ──────────────────
    public static readonly ResourceKey GroupsOpen = ResourceKey.For("products.groups.open");
    public static readonly ResourceKey GroupsTitle = ResourceKey.For("products.groups.title");
    public static readonly ResourceKey GroupsCategories = ResourceKey.For("products.groups.categories");
    public static readonly ResourceKey GroupsBrands = ResourceKey.For("products.groups.brands");
    public static readonly ResourceKey GroupsName = ResourceKey.For("products.groups.name");
    /// <summary>
    /// GroupsNameUrdu is its own key beside GroupsName, so the two name fields get separate
    /// wording.
    /// </summary>
    public static readonly ResourceKey GroupsNameUrdu = ResourceKey.For("products.groups.name-urdu");
    public static readonly ResourceKey GroupsParent = ResourceKey.For("products.groups.parent");
    public static readonly ResourceKey GroupsExpiryDefaults = ResourceKey.For("products.groups.expiry-defaults");
    public static readonly ResourceKey GroupsAddCategory = ResourceKey.For("products.groups.add-category");
    public static readonly ResourceKey GroupsAddBrand = ResourceKey.For("products.groups.add-brand");
    public static readonly ResourceKey GroupsClose = ResourceKey.For("products.groups.close");
    public static readonly ResourceKey GroupsArchive = ResourceKey.For("products.groups.archive");
    public static readonly ResourceKey GroupsRestore = ResourceKey.For("products.groups.restore");
    public static readonly ResourceKey GroupsRename = ResourceKey.For("products.groups.rename");
    public static readonly ResourceKey GroupsRenaming = ResourceKey.For("products.groups.renaming");
    public static readonly ResourceKey GroupsSaveRename = ResourceKey.For("products.groups.save-rename");
    public static readonly ResourceKey GroupsCancelRename = ResourceKey.For("products.groups.cancel-rename");
    public static readonly ResourceKey GroupsEmpty = ResourceKey.For("products.groups.empty");
    /// <summary>
    /// GroupNameRequired, GroupDuplicate, GroupTooDeep and GroupInUse drop the plural "Groups" from
    /// the field name, yet their literals stay under "products.groups." rather than
    /// "products.refused.".
    /// </summary>
    public static readonly ResourceKey GroupNameRequired = ResourceKey.For("products.groups.name-required");
    public static readonly ResourceKey GroupDuplicate = ResourceKey.For("products.groups.duplicate");
    public static readonly ResourceKey GroupTooDeep = ResourceKey.For("products.groups.too-deep");
    public static readonly ResourceKey GroupInUse = ResourceKey.For("products.groups.in-use");

    // ── Inline category/brand creation ──────────────────────────────────
    public static readonly ResourceKey NewCategoryInline = ResourceKey.For("products.form.category-new");
    public static readonly ResourceKey NewBrandInline = ResourceKey.For("products.form.brand-new");
    public static readonly ResourceKey CategoryCreate = ResourceKey.For("products.form.category-create");
    public static readonly ResourceKey BrandCreate = ResourceKey.For("products.form.brand-create");
    /// <summary>
    /// CategoryNoMatch and BrandNoMatch follow the same category and brand split as the create keys
    /// above.
    /// </summary>
    public static readonly ResourceKey CategoryNoMatch = ResourceKey.For("products.form.category-no-match");
    public static readonly ResourceKey BrandNoMatch = ResourceKey.For("products.form.brand-no-match");
    /// <summary>
    /// InlineCreateName, InlineCreateSave and InlineCreateCancel name neither category nor brand.
    /// Their literals carry only "products.form.inline-", so one set of wording serves both.
    /// </summary>
    public static readonly ResourceKey InlineCreateName = ResourceKey.For("products.form.inline-name");
    public static readonly ResourceKey InlineCreateSave = ResourceKey.For("products.form.inline-save");
    public static readonly ResourceKey InlineCreateCancel = ResourceKey.For("products.form.inline-cancel");

    // ── Spinner buttons + the tax switch wording ────────────────────────
    public static readonly ResourceKey StepDown = ResourceKey.For("products.form.step-down");
    /// <summary>
    /// StepDown and StepUp are a pair under "products.form.step-", one key for each direction of
    /// the spinner buttons.
    /// </summary>
    public static readonly ResourceKey StepUp = ResourceKey.For("products.form.step-up");
    /// <summary>
    /// The field says TaxInclusiveLabel and the literal ends in "tax-inclusive". It is a
    /// "products.form." key, not part of the tax-group set.
    /// </summary>
    public static readonly ResourceKey TaxInclusiveLabel = ResourceKey.For("products.form.tax-inclusive");

    /// <summary>
    /// MandatoryNote sits under no section heading. Its literal is still under "products.form.".
    /// </summary>
    public static readonly ResourceKey MandatoryNote = ResourceKey.For("products.form.mandatory-note");

    // ── Actions, notices, and refusals ──────────────────────────────────
    public static readonly ResourceKey Save = ResourceKey.For("products.action.save");
    /// <summary>
    /// SaveAndAddAnother, Cancel, New, Edit, Archive and Restore all sit under "products.action.",
    /// as Save above does.
    /// </summary>
    public static readonly ResourceKey SaveAndAddAnother = ResourceKey.For("products.action.save-and-add-another");
    public static readonly ResourceKey Cancel = ResourceKey.For("products.action.cancel");
    public static readonly ResourceKey New = ResourceKey.For("products.action.new");
    public static readonly ResourceKey Edit = ResourceKey.For("products.action.edit");
    public static readonly ResourceKey Archive = ResourceKey.For("products.action.archive");
    public static readonly ResourceKey Restore = ResourceKey.For("products.action.restore");
    /// <summary>
    /// Saved, Archived and Restored sit directly under "products.". They are separate from the
    /// action keys Save, Archive and Restore, which share their stems.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("products.saved");
    public static readonly ResourceKey Archived = ResourceKey.For("products.archived");
    public static readonly ResourceKey Restored = ResourceKey.For("products.restored");
    /// <summary>
    /// ArchiveConfirm is the only key under "products.archive.".
    /// </summary>
    public static readonly ResourceKey ArchiveConfirm = ResourceKey.For("products.archive.confirm");
    /// <summary>
    /// Every field from RefusedMandatory to RefusedUnknown maps to a "products.refused." literal,
    /// so the catalogue's refusal wording can be listed by that prefix.
    /// </summary>
    public static readonly ResourceKey RefusedMandatory = ResourceKey.For("products.refused.mandatory");
    public static readonly ResourceKey RefusedPriceUnreadable = ResourceKey.For("products.refused.price-unreadable");
    public static readonly ResourceKey RefusedUnknownUnit = ResourceKey.For("products.refused.unknown-unit");
    public static readonly ResourceKey RefusedSkuTaken = ResourceKey.For("products.refused.sku-taken");
    public static readonly ResourceKey RefusedBarcodeTaken = ResourceKey.For("products.refused.barcode-taken");
    /// <summary>
    /// RefusedBarcodeUnencodable and RefusedBarcodeTaken differ only in their last segment, so the
    /// two refusals can be worded apart.
    /// </summary>
    public static readonly ResourceKey RefusedBarcodeUnencodable = ResourceKey.For("products.refused.barcode-unencodable");
    public static readonly ResourceKey RefusedUnknownProduct = ResourceKey.For("products.refused.unknown-product");
    public static readonly ResourceKey RefusedUnknownClassification = ResourceKey.For("products.refused.unknown-classification");
    public static readonly ResourceKey RefusedNoChange = ResourceKey.For("products.refused.no-change");
    /// <summary>
    /// RefusedVariantHasStock is listed with the general refusals, not with the variants keys near
    /// the end.
    /// </summary>
    public static readonly ResourceKey RefusedVariantHasStock = ResourceKey.For("products.refused.variant-has-stock");
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("products.refused.not-permitted");
    /// <summary>
    /// RefusedProductLimit is a refusal key like the others. How it is filled in is left to the
    /// localiser.
    /// </summary>
    public static readonly ResourceKey RefusedProductLimit = ResourceKey.For("products.refused.product-limit");
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("products.refused.unknown");

    // ── Barcode generation ──────────────────────────────────────────────
    /// <summary>The register's “make up a code” action.</summary>
    public static readonly ResourceKey GenerateBarcode = ResourceKey.For("products.action.generate-barcode");
    /// <summary>
    /// No free codes are left to generate from.
    /// </summary>
    public static readonly ResourceKey BarcodeSchemeExhausted = ResourceKey.For("products.barcode.scheme-exhausted");

    // ── The richer form ─────────────────────────────────────────────────
    public static readonly ResourceKey DetailsTab = ResourceKey.For("products.form.tab.details");
    /// <summary>
    /// The product form has eight tab keys, all under "products.form.tab.": details, price, image,
    /// stock, expiry, warranty, pharmacy and variants. Some field names end in Tab and others in
    /// TabLabel.
    /// </summary>
    public static readonly ResourceKey PriceTab = ResourceKey.For("products.form.tab.price");
    /// <summary>
    /// FormTabs sits one level up, as "products.form.tabs", so it is not one of the tab keys beside
    /// it.
    /// </summary>
    public static readonly ResourceKey FormTabs = ResourceKey.For("products.form.tabs");
    public static readonly ResourceKey DescriptionLabel = ResourceKey.For("products.form.description");
    public static readonly ResourceKey TagsLabel = ResourceKey.For("products.form.tags");
    public static readonly ResourceKey TagsHint = ResourceKey.For("products.form.tags-hint");
    /// <summary>
    /// MarkupLabel and MarkupImplied are separate keys under the "products.form.markup" stem.
    /// </summary>
    public static readonly ResourceKey MarkupLabel = ResourceKey.For("products.form.markup");
    public static readonly ResourceKey MarkupImplied = ResourceKey.For("products.form.markup-implied");
    /// <summary>
    /// MinPriceHint's literal is MinPriceLabel's with "-hint" appended.
    /// </summary>
    public static readonly ResourceKey MinPriceLabel = ResourceKey.For("products.form.min-price");
    public static readonly ResourceKey MinPriceHint = ResourceKey.For("products.form.min-price-hint");
    public static readonly ResourceKey PriceChangeLabel = ResourceKey.For("products.form.price-change");
    public static readonly ResourceKey DiscountProhibitedLabel = ResourceKey.For("products.form.discount-prohibited");
    public static readonly ResourceKey FavouriteLabel = ResourceKey.For("products.form.favourite");
    public static readonly ResourceKey FavouriteHint = ResourceKey.For("products.form.favourite-hint");
    /// <summary>
    /// PriceChangeHint and DiscountProhibitedHint come after FavouriteHint in code. Each literal
    /// still pairs with its own label by adding "-hint".
    /// </summary>
    public static readonly ResourceKey PriceChangeHint = ResourceKey.For("products.form.price-change-hint");
    public static readonly ResourceKey DiscountProhibitedHint = ResourceKey.For("products.form.discount-prohibited-hint");
    // The kind dropdown's three hints.
    public static readonly ResourceKey KindStockedHint = ResourceKey.For("products.form.kind-stocked-hint");
    public static readonly ResourceKey KindNonStockedHint = ResourceKey.For("products.form.kind-non-stocked-hint");
    public static readonly ResourceKey KindServiceHint = ResourceKey.For("products.form.kind-service-hint");
    /// <summary>
    /// RefusedMarkupUnreadable and RefusedMinPriceUnreadable use "products.refused." like the other
    /// refusals, though they are declared with the richer form's keys.
    /// </summary>
    public static readonly ResourceKey RefusedMarkupUnreadable = ResourceKey.For("products.refused.markup-unreadable");
    public static readonly ResourceKey RefusedMinPriceUnreadable = ResourceKey.For("products.refused.min-price-unreadable");

    // ── Barcodes ────────────────────────────────────────────────────────
    public static readonly ResourceKey BarcodesHeld = ResourceKey.For("products.form.barcodes-held");
    /// <summary>
    /// RemoveBarcode is under "products.action." even though it is declared with the barcode form
    /// keys.
    /// </summary>
    public static readonly ResourceKey RemoveBarcode = ResourceKey.For("products.action.remove-barcode");
    /// <summary>
    /// BarcodesHeld and BarcodeMultiplier stay under "products.form.".
    /// </summary>
    public static readonly ResourceKey BarcodeMultiplier = ResourceKey.For("products.form.barcode-multiplier");

    // ── Image + tile colour ─────────────────────────────────────────────
    public static readonly ResourceKey ImageTabLabel = ResourceKey.For("products.form.tab.image");
    /// <summary>
    /// TileColourLabel and TileColourHint are form keys. The colour names that follow are not.
    /// </summary>
    public static readonly ResourceKey TileColourLabel = ResourceKey.For("products.form.tile-colour");
    public static readonly ResourceKey TileColourHint = ResourceKey.For("products.form.tile-colour-hint");
    /// <summary>
    /// There are nine colour keys, None included, and all sit under "products.colour." instead of
    /// "products.form.".
    /// </summary>
    public static readonly ResourceKey TileColourNone = ResourceKey.For("products.colour.none");
    public static readonly ResourceKey TileColourSlate = ResourceKey.For("products.colour.slate");
    public static readonly ResourceKey TileColourRed = ResourceKey.For("products.colour.red");
    public static readonly ResourceKey TileColourAmber = ResourceKey.For("products.colour.amber");
    public static readonly ResourceKey TileColourLime = ResourceKey.For("products.colour.lime");
    public static readonly ResourceKey TileColourCyan = ResourceKey.For("products.colour.cyan");
    public static readonly ResourceKey TileColourBlue = ResourceKey.For("products.colour.blue");
    public static readonly ResourceKey TileColourViolet = ResourceKey.For("products.colour.violet");
    public static readonly ResourceKey TileColourPink = ResourceKey.For("products.colour.pink");
    /// <summary>
    /// ImageHeading ("products.form.image") is a different key from ImageTabLabel
    /// ("products.form.tab.image").
    /// </summary>
    public static readonly ResourceKey ImageHeading = ResourceKey.For("products.form.image");
    public static readonly ResourceKey ImageNote = ResourceKey.For("products.form.image-note");
    /// <summary>
    /// ImageChooseLabel and ImageRemoveLabel use "products.action.", like the other button keys.
    /// </summary>
    public static readonly ResourceKey ImageChooseLabel = ResourceKey.For("products.action.choose-image");
    public static readonly ResourceKey ImageRemoveLabel = ResourceKey.For("products.action.remove-image");
    public static readonly ResourceKey ImageNone = ResourceKey.For("products.form.image-none");
    public static readonly ResourceKey ImageSize = ResourceKey.For("products.form.image-size");
    /// <summary>
    /// RefusedImageUnreadable follows the "-unreadable" refusal naming used for cost, price, markup
    /// and minimum price.
    /// </summary>
    public static readonly ResourceKey RefusedImageUnreadable = ResourceKey.For("products.refused.image-unreadable");

    // ── Stock-keeping ───────────────────────────────────────────────────
    public static readonly ResourceKey StockTabLabel = ResourceKey.For("products.form.tab.stock");
    /// <summary>
    /// StockLocationLabel, PreferredSupplierLabel and the reorder keys below are "products.form."
    /// keys for the stock tab.
    /// </summary>
    public static readonly ResourceKey StockLocationLabel = ResourceKey.For("products.form.stock-location");
    public static readonly ResourceKey PreferredSupplierLabel = ResourceKey.For("products.form.preferred-supplier");
    /// <summary>
    /// NoSupplier pairs with PreferredSupplierLabel, and both use the "products.form." prefix.
    /// </summary>
    public static readonly ResourceKey NoSupplier = ResourceKey.For("products.form.no-supplier");
    public static readonly ResourceKey ReorderPointLabel = ResourceKey.For("products.form.reorder-point");
    public static readonly ResourceKey ReorderPointHint = ResourceKey.For("products.form.reorder-point-hint");
    /// <summary>
    /// ReorderUnitLabel, ReorderPacksHint and ReorderUnitNotWhole share the
    /// "products.form.reorder-" stem, with ReorderPointLabel and ReorderQuantityLabel beside them.
    /// </summary>
    public static readonly ResourceKey ReorderUnitLabel = ResourceKey.For("products.form.reorder-unit");
    /// <summary>
    /// The hint that the reorder quantity is counted in packs.
    /// </summary>
    public static readonly ResourceKey ReorderPacksHint = ResourceKey.For("products.form.reorder-packs-hint");
    /// <summary>
    /// ReorderUnitNotWhole's literal is under "products.form.", not "products.refused.".
    /// </summary>
    public static readonly ResourceKey ReorderUnitNotWhole = ResourceKey.For("products.form.reorder-unit-not-whole");
    public static readonly ResourceKey ReorderQuantityLabel = ResourceKey.For("products.form.reorder-quantity");
    public static readonly ResourceKey LowStockWarningLabel = ResourceKey.For("products.form.low-stock-warning");
    public static readonly ResourceKey LowStockQuantityLabel = ResourceKey.For("products.form.low-stock-quantity");
    /// <summary>
    /// ResetLevelsLabel is a "products.action." key among the stock form labels.
    /// </summary>
    public static readonly ResourceKey ResetLevelsLabel = ResourceKey.For("products.action.reset-levels");
    public static readonly ResourceKey StockTabNotStocked = ResourceKey.For("products.form.stock-not-stocked");
    public static readonly ResourceKey StockTabAfterSave = ResourceKey.For("products.form.stock-after-save");
    public static readonly ResourceKey RefusedLevelUnreadable = ResourceKey.For("products.refused.level-unreadable");
    /// <summary>
    /// LevelsSaved is the only key under "products.status.".
    /// </summary>
    public static readonly ResourceKey LevelsSaved = ResourceKey.For("products.status.levels-saved");
    /// <summary>
    /// RefusedLevelsNotPermitted is a separate key from RefusedNotPermitted, so a refusal to save
    /// levels can be worded on its own.
    /// </summary>
    public static readonly ResourceKey RefusedLevelsNotPermitted = ResourceKey.For("products.refused.levels-not-permitted");

    // ── Expiry behaviour ────────────────────────────────────────────────
    public static readonly ResourceKey ExpiryTabLabel = ResourceKey.For("products.form.tab.expiry");
    /// <summary>
    /// WarrantyTabLabel is declared in the expiry section, but its literal is a tab key like the
    /// others.
    /// </summary>
    public static readonly ResourceKey WarrantyTabLabel = ResourceKey.For("products.form.tab.warranty");
    public static readonly ResourceKey ExpiryTabPending = ResourceKey.For("products.form.expiry-pending");
    /// <summary>
    /// ExpiryReturnDaysLabel and ExpiryDiscountDaysLabel each have a hint whose literal adds
    /// "-hint".
    /// </summary>
    public static readonly ResourceKey ExpiryReturnDaysLabel = ResourceKey.For("products.form.expiry-return-days");
    public static readonly ResourceKey ExpiryReturnDaysHint = ResourceKey.For("products.form.expiry-return-days-hint");
    public static readonly ResourceKey ExpiryDiscountDaysLabel = ResourceKey.For("products.form.expiry-discount-days");
    public static readonly ResourceKey ExpiryDiscountDaysHint = ResourceKey.For("products.form.expiry-discount-days-hint");
    public static readonly ResourceKey OnExpiryLabel = ResourceKey.For("products.form.on-expiry");
    /// <summary>
    /// OnExpiryBlock, OnExpiryWarn and OnExpiryAllow add a dotted segment to
    /// "products.form.on-expiry". The other choice keys in this class use a hyphen instead.
    /// </summary>
    public static readonly ResourceKey OnExpiryBlock = ResourceKey.For("products.form.on-expiry.block");
    public static readonly ResourceKey OnExpiryWarn = ResourceKey.For("products.form.on-expiry.warn");
    public static readonly ResourceKey OnExpiryAllow = ResourceKey.For("products.form.on-expiry.allow");
    public static readonly ResourceKey ReturnableToSupplierLabel = ResourceKey.For("products.form.returnable-to-supplier");
    /// <summary>
    /// RefusedExpiryUnreadable uses the same "-unreadable" refusal naming as the other number
    /// fields.
    /// </summary>
    public static readonly ResourceKey RefusedExpiryUnreadable = ResourceKey.For("products.refused.expiry-unreadable");

    // ── Expiry and batch tracking ───────────────────────────────────────
    public static readonly ResourceKey ExpiryTrackedLabel = ResourceKey.For("products.form.expiry-tracked");
    /// <summary>
    /// ExpiryTrackedLabel and BatchTrackedLabel are two separate switches, followed by two hints
    /// and one refusal that concern tracking.
    /// </summary>
    public static readonly ResourceKey BatchTrackedLabel = ResourceKey.For("products.form.batch-tracked");
    public static readonly ResourceKey TrackingImpliesHint = ResourceKey.For("products.form.tracking-implies-hint");
    /// <summary>
    /// TrackingLockedHint and RefusedTrackingLocked share "tracking-locked" but sit under
    /// "products.form." and "products.refused." respectively.
    /// </summary>
    public static readonly ResourceKey TrackingLockedHint = ResourceKey.For("products.form.tracking-locked-hint");
    public static readonly ResourceKey RefusedTrackingLocked = ResourceKey.For("products.refused.tracking-locked");

    // ── Pharmacy classification ─────────────────────────────────────────
    public static readonly ResourceKey PharmacyTabLabel = ResourceKey.For("products.form.tab.pharmacy");

    // ── Attributes and variants ─────────────────────────────────────────
    public static readonly ResourceKey VariantsManage = ResourceKey.For("products.form.variants.manage");
    /// <summary>
    /// The attribute keys use "products.attributes.", while VariantsManage and the variant keys
    /// below use "products.form.variants.".
    /// </summary>
    public static readonly ResourceKey AttributesTitle = ResourceKey.For("products.attributes.title");
    public static readonly ResourceKey AttributeName = ResourceKey.For("products.attributes.name");
    public static readonly ResourceKey AttributeCode = ResourceKey.For("products.attributes.code");
    public static readonly ResourceKey AttributeAdd = ResourceKey.For("products.attributes.add");
    public static readonly ResourceKey AttributeAddValue = ResourceKey.For("products.attributes.add-value");
    public static readonly ResourceKey AttributesClose = ResourceKey.For("products.attributes.close");
    /// <summary>
    /// AttributeNeedsBoth and AttributeCodeTaken are refusals kept under "products.attributes."
    /// rather than "products.refused.".
    /// </summary>
    public static readonly ResourceKey AttributeNeedsBoth = ResourceKey.For("products.attributes.needs-both");
    public static readonly ResourceKey AttributeCodeTaken = ResourceKey.For("products.attributes.code-taken");
    /// <summary>
    /// VariantsTab follows the "products.form.tab." pattern, not "products.form.variants.".
    /// </summary>
    public static readonly ResourceKey VariantsTab = ResourceKey.For("products.form.tab.variants");
    public static readonly ResourceKey VariantsHint = ResourceKey.For("products.form.variants.hint");
    public static readonly ResourceKey VariantsCount = ResourceKey.For("products.form.variants.count");
    public static readonly ResourceKey VariantsGenerate = ResourceKey.For("products.form.variants.generate");
    public static readonly ResourceKey VariantsNoAttributes = ResourceKey.For("products.form.variants.no-attributes");
    public static readonly ResourceKey VariantsExisting = ResourceKey.For("products.form.variants.existing");
    public static readonly ResourceKey VariantsCreated = ResourceKey.For("products.form.variants.created");
    public static readonly ResourceKey VariantsNothingNew = ResourceKey.For("products.form.variants.nothing-new");
    /// <summary>
    /// VariantsSkuTaken is separate from RefusedSkuTaken, and its literal is under
    /// "products.form.variants.".
    /// </summary>
    public static readonly ResourceKey VariantsSkuTaken = ResourceKey.For("products.form.variants.sku-taken");

    // ── Pharmacy classification ─────────────────────────────────────────
    public static readonly ResourceKey GenericNameLabel = ResourceKey.For("products.form.generic-name");
    /// <summary>
    /// GenericNameHint pairs with GenericNameLabel, and StrengthHint pairs with StrengthLabel
    /// below.
    /// </summary>
    public static readonly ResourceKey GenericNameHint = ResourceKey.For("products.form.generic-name-hint");
    public static readonly ResourceKey SaltCompositionLabel = ResourceKey.For("products.form.salt-composition");
    public static readonly ResourceKey StrengthLabel = ResourceKey.For("products.form.strength");
    public static readonly ResourceKey DosageFormLabel = ResourceKey.For("products.form.dosage-form");
    public static readonly ResourceKey StorageConditionsLabel = ResourceKey.For("products.form.storage-conditions");
    public static readonly ResourceKey StrengthHint = ResourceKey.For("products.form.strength-hint");
    /// <summary>
    /// PickOrTypeHint names no field in its literal, so one hint text can be used beside more than
    /// one suggestion field.
    /// </summary>
    public static readonly ResourceKey PickOrTypeHint = ResourceKey.For("products.form.pick-or-type-hint");

    /// <summary>
    /// The dosage-form suggestion list's section.
    /// </summary>
    public static readonly ResourceKey DosageFormSuggestions = ResourceKey.For("products.form.dosage-form-suggestions");
    /// <summary>
    /// The storage-condition suggestion list's section.
    /// </summary>
    public static readonly ResourceKey StorageConditionSuggestions = ResourceKey.For("products.form.storage-conditions-suggestions");

    // ── Shelf location: where a product sits in the back room ──
    public static readonly ResourceKey ShelfLocationLabel = ResourceKey.For("products.form.shelf-location");

    /// <summary>
    /// A shorter name the kitchen shows instead of the sale line's name.
    /// </summary>
    public static readonly ResourceKey KitchenNameLabel = ResourceKey.For("products.form.kitchen-name");
}
