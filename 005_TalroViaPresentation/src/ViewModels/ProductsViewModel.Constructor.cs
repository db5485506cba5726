/*
 * Declares the state behind a product editing form and the constructor that assembles it. Typed
 * input is held in private string fields exactly as entered, most with a matching error string.
 * The many public text properties start empty and can only be set from inside the class, so the
 * view shows blank text until class code fills them. Getter-only collections exposed to the view
 * are created once and then changed in place. The constructor checks and stores its services,
 * builds collections and sub-editors, hooks change handlers and only then calls Resolve. Business
 * type and default location are read through the references field, not through the delegates the
 * caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

public sealed partial class ProductsViewModel : LocalisedViewModel
{
    /// <summary>
    /// Reorder figures are kept as the raw text typed into the form, starting empty. Nothing here
    /// converts them to numbers, so a value such as "12.5" or "abc" sits in these fields unchanged
    /// until other code in the class reads it.
    /// </summary>
    private string reorderPoint = string.Empty;
    private string reorderQuantity = string.Empty;
    private string lowStockQuantity = string.Empty;

    /// <summary>
    /// Getter-only and initialised inline, so the view binds to one collection instance for the
    /// life of the view model. Contents must be changed by adding, removing or clearing items,
    /// never by swapping in a new collection. Items use CategoryChoiceViewModel, the same choice
    /// type the constructor uses for categories and brands.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<CategoryChoiceViewModel> StockLocations { get; } = new();

    /// <summary>
    /// Auto-properties with a private setter: only this class can assign them. A compiler-generated
    /// setter raises no PropertyChanged, so code that sets one of these texts must notify the view
    /// itself. Otherwise the binding keeps showing the old value, which starts as empty.
    /// </summary>
    public string StockLocationLabel { get; private set; } = string.Empty;

    public System.Collections.ObjectModel.ObservableCollection<TalroVia.Presentation.Catalog.PackEntryOption> ReorderUnits { get; } = new();

    public string ReorderUnitLabel { get; private set; } = string.Empty;

    public string ReorderPointLabel { get; private set; } = string.Empty;

    public string ReorderPointHint { get; private set; } = string.Empty;

    public string ReorderQuantityLabel { get; private set; } = string.Empty;

    public string LowStockWarningLabel { get; private set; } = string.Empty;

    public string LowStockQuantityLabel { get; private set; } = string.Empty;

    public string ResetLevelsLabel { get; private set; } = string.Empty;

    public string StepDownLabel { get; private set; } = string.Empty;

    public string StepUpLabel { get; private set; } = string.Empty;

    public string DistributeBannerText { get; private set; } = string.Empty;

    /// <summary>
    /// Pack levels start as the shared empty array rather than null, so counts and loops over them
    /// work before anything is loaded. As an IReadOnlyList it is replaced by assigning a new list
    /// rather than edited.
    /// </summary>
    private IReadOnlyList<PackLevel> reorderLevelsHeld = Array.Empty<PackLevel>();
    private string reorderUnitRefusal = string.Empty;

    /// <summary>
    /// Rows of more than one type are held here, hence object. The field is not readonly, so the
    /// whole list can be swapped rather than edited.
    /// </summary>
    private List<object> variantGridUnfiltered = new();
    /// <summary>
    /// A set of ids, so switching the same id on twice still leaves one entry. Readonly fixes the
    /// set instance; membership changes go through Add, Remove or Clear.
    /// </summary>
    private readonly HashSet<Guid> variantFilterOn = new();
    /// <summary>
    /// Both lookups are keyed by Guid, so an entry can be found from its id without scanning
    /// VariantFilterGroups. Dictionary.Add throws on a key that already exists, while the indexer
    /// overwrites it.
    /// </summary>
    private readonly Dictionary<Guid, VariantFilterGroupViewModel> variantFilterGroups = new();
    private readonly Dictionary<Guid, VariantFilterChipViewModel> variantFilterChips = new();
    /// <summary>
    /// Maps an id to a set of ids, so each key can carry any number of distinct selections, for
    /// example one key with two member ids. Unlike the lookups above it is not readonly, so it can
    /// be replaced by a freshly built dictionary.
    /// </summary>
    private Dictionary<Guid, HashSet<Guid>> activeVariantFilter = new();
    /// <summary>
    /// Starts true, so this state counts as out of date from the first moment, before anything has
    /// built it.
    /// </summary>
    private bool variantFilterStale = true;
    /// <summary>
    /// Bulk price, minimum price and cost are held as typed text, empty until entered, like the
    /// single-product fields further down.
    /// </summary>
    private string variantBulkPrice = string.Empty;
    private string variantBulkMinPrice = string.Empty;
    private string variantBulkCost = string.Empty;

    public System.Collections.ObjectModel.ObservableCollection<VariantFilterGroupViewModel> VariantFilterGroups { get; } = new();

    public string VariantFilterSummary { get; private set; } = string.Empty;

    public string VariantFilterHiddenNote { get; private set; } = string.Empty;

    /// <summary>
    /// Maps an id to an int position. Ids with no entry are simply absent, so reads need
    /// TryGetValue or ContainsKey to avoid KeyNotFoundException.
    /// </summary>
    private Dictionary<Guid, int> variantAttributeOrder = new();
    /// <summary>
    /// Ordinal comparison matches keys on exact character codes, case-sensitive and independent of
    /// the current culture. "Red" and "red" are two different keys in both this set and the row
    /// dictionary below.
    /// </summary>
    private HashSet<string> existingVariantKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<string, VariantCombinationViewModel> variantRowsByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Both option lists start as the shared empty array, so they can be enumerated at once. They
    /// change only by assigning a new list.
    /// </summary>
    private IReadOnlyList<PickerOption> variantAttributeOptions = Array.Empty<PickerOption>();
    private IReadOnlyList<PickerOption> selectedVariantAttributes = Array.Empty<PickerOption>();
    /// <summary>
    /// Name, typed entry and the two problem texts all start empty, so no problem shows until
    /// something assigns one.
    /// </summary>
    private string newAttributeName = string.Empty;
    private string newAttributeTyped = string.Empty;
    private string newAttributeValuesProblem = string.Empty;
    private string newAttributeProblem = string.Empty;

    public string StockSplitLine
    {
        get; private set;
    } = string.Empty;

    public string VariantsHint
    {
        get; private set;
    } = string.Empty;

    public string VariantsGenerateLabel
    {
        get; private set;
    } = string.Empty;

    public string VariantsStatus
    {
        get; private set;
    } = string.Empty;

    public string VariantsCountLabel
    {
        get; private set;
    } = string.Empty;

    /// <summary>
    /// VariantAttributes and VariantCards share an item type but are separate collections. Adding
    /// to or clearing one leaves the other untouched.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<VariantAttributeViewModel> VariantAttributes { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<VariantAttributeViewModel> VariantCards { get; } = new();

    /// <summary>
    /// Three independent collections of the same row type, each observed by the view on its own. A
    /// row placed in one is not moved out of the others automatically.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<VariantCombinationViewModel> VariantCombinations { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<VariantCombinationViewModel> NewVariantRows { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<VariantCombinationViewModel> LeftOutVariants { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<NewAttributeToken> NewAttributeValues { get; } = new();

    /// <summary>
    /// Only this ObservableCollection notifies the bound grid. The plain List fields
    /// variantGridUnfiltered and variantGridAll raise no change events, so rows held only in them
    /// are not visible to the view.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<object> VariantGridLines { get; } = new();

    private List<object> variantGridAll
        = new();

    /// <summary>
    /// Starts true, so barcode issuing for variants is on unless something turns it off.
    /// </summary>
    private bool issueVariantBarcodes = true;

    /// <summary>
    /// Starts as an already-completed task. Anything awaiting it before a grid load is started
    /// continues at once instead of hitting null. Only this class can replace it.
    /// </summary>
    public Task VariantGridReady { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Readonly fixes the list instance, not its contents, which can still be added to and cleared.
    /// </summary>
    private readonly List<string> stagedBarcodes = new();
    private string barcodeNote = string.Empty;
    private string name = string.Empty;
    private string price = string.Empty;
    private string unitCode = string.Empty;
    private string sku = string.Empty;
    private string barcode = string.Empty;
    private string receiptName = string.Empty;
    private string cost = string.Empty;
    private string description = string.Empty;
    private string tagsText = string.Empty;
    private string markup = string.Empty;
    private string minPrice = string.Empty;
    /// <summary>
    /// Expiry defaults keyed by id. Readonly fixes the dictionary instance; entries can still be
    /// added, replaced or removed.
    /// </summary>
    private readonly Dictionary<Guid, CategoryExpiryDefaults> categoryExpiry = new();
    private string genericName = string.Empty;
    private string saltComposition = string.Empty;
    private string strength = string.Empty;
    private string dosageForm = string.Empty;
    private string storageConditions = string.Empty;
    private string shelfLocation = string.Empty;
    private string kitchenName = string.Empty;
    private string expiryReturnDays = string.Empty;
    private string expiryDiscountDays = string.Empty;
    private string editingName = string.Empty;
    private string subject = string.Empty;

    public string ArchiveLabel
    {
        get; private set;
    } = string.Empty;

    public string RestoreLabel
    {
        get; private set;
    } = string.Empty;

    public string FormHeading
    {
        get; private set;
    } = string.Empty;

    public string DetailsTabLabel { get; private set; } = string.Empty;

    public string PriceTabLabel { get; private set; } = string.Empty;

    public string FormTabsAccessibleName { get; private set; } = string.Empty;

    public string MandatoryNote
    {
        get; private set;
    } = string.Empty;

    public string NameLabel
    {
        get; private set;
    } = string.Empty;

    public string PriceLabel
    {
        get; private set;
    } = string.Empty;

    public string UnitLabel { get; private set; } = string.Empty;

    public string SkuLabel { get; private set; } = string.Empty;

    public string BarcodeLabel { get; private set; } = string.Empty;

    public string GenerateBarcodeLabel { get; private set; } = string.Empty;

    public string ReceiptNameLabel { get; private set; } = string.Empty;

    public string CategoryLabel { get; private set; } = string.Empty;

    public string BrandLabel { get; private set; } = string.Empty;

    public string KindLabel { get; private set; } = string.Empty;

    public string CostLabel { get; private set; } = string.Empty;

    public string CostHint { get; private set; } = string.Empty;

    public string TaxInclusiveLabel { get; private set; } = string.Empty;

    public string DescriptionLabel { get; private set; } = string.Empty;

    public string TagsLabel { get; private set; } = string.Empty;

    public string TagsHint { get; private set; } = string.Empty;

    public string MarkupLabel { get; private set; } = string.Empty;

    public string MinPriceLabel { get; private set; } = string.Empty;

    public string MinPriceHint { get; private set; } = string.Empty;

    public string PriceChangeLabel { get; private set; } = string.Empty;

    public string DiscountProhibitedLabel { get; private set; } = string.Empty;

    public string FavouriteLabel { get; private set; } = string.Empty;

    public string FavouriteHint { get; private set; } = string.Empty;

    public string PriceChangeHint { get; private set; } = string.Empty;

    public string DiscountProhibitedHint { get; private set; } = string.Empty;

    public string SaveLabel { get; private set; } = string.Empty;

    public string SaveAndAddAnotherLabel { get; private set; } = string.Empty;

    public string CancelLabel { get; private set; } = string.Empty;

    public string Status { get; private set; } = string.Empty;

    /// <summary>
    /// Unlike the text properties, this flag has a public setter and starts true. Outside code can
    /// switch it, and it reads as allowed unless something sets it to false.
    /// </summary>
    public bool PriceChangeAllowed { get; set; } = true;

    public string BarcodesHeldLabel { get; private set; } = string.Empty;

    public string RemoveBarcodeLabel { get; private set; } = string.Empty;

    public string ImageTabLabel { get; private set; } = string.Empty;

    public System.Collections.ObjectModel.ObservableCollection<TileColourChoiceViewModel> TileColours { get; } = new();

    public string TileColourLabel { get; private set; } = string.Empty;

    public string TileColourHint { get; private set; } = string.Empty;

    public string ImageHeading { get; private set; } = string.Empty;

    public string ImageNote { get; private set; } = string.Empty;

    public string ImageChooseLabel { get; private set; } = string.Empty;

    public string ImageRemoveLabel { get; private set; } = string.Empty;

    public string ImageNoneLabel { get; private set; } = string.Empty;

    public string PictureSummary { get; private set; } = string.Empty;

    public string ExpiryTabLabel { get; private set; } = string.Empty;

    public string PharmacyTabLabel { get; private set; } = string.Empty;

    public string VariantsTabLabel { get; private set; } = string.Empty;

    public string GenericNameLabel { get; private set; } = string.Empty;

    public string GenericNameHint { get; private set; } = string.Empty;

    public string SaltCompositionLabel { get; private set; } = string.Empty;

    public string StrengthLabel { get; private set; } = string.Empty;

    public string DosageFormLabel { get; private set; } = string.Empty;

    public string StorageConditionsLabel { get; private set; } = string.Empty;

    public string ShelfLocationLabel { get; private set; } = string.Empty;

    public string KitchenNameLabel { get; private set; } = string.Empty;

    public string ExpiryTrackedLabel { get; private set; } = string.Empty;

    public string BatchTrackedLabel { get; private set; } = string.Empty;

    public string TrackingImpliesHint { get; private set; } = string.Empty;

    public string TrackingLockedText { get; private set; } = string.Empty;

    public string ExpiryPendingText { get; private set; } = string.Empty;

    public string ExpiryReturnDaysLabel { get; private set; } = string.Empty;

    public string ExpiryReturnDaysHint { get; private set; } = string.Empty;

    public string ExpiryDiscountDaysLabel { get; private set; } = string.Empty;

    public string ExpiryDiscountDaysHint { get; private set; } = string.Empty;

    public string OnExpiryLabel { get; private set; } = string.Empty;

    public System.Collections.ObjectModel.ObservableCollection<ExpiryActionChoiceViewModel> ExpiryActions { get; } = new();

    public string ReturnableToSupplierLabel { get; private set; } = string.Empty;

    public string StockTabLabel { get; private set; } = string.Empty;

    public string StockAfterSaveText { get; private set; } = string.Empty;

    public string StockNotStockedText { get; private set; } = string.Empty;

    /// <summary>
    /// Starts as Solo and keeps that value until something assigns another standing.
    /// </summary>
    private CoordinatorStanding standing = CoordinatorStanding.Solo;

    public string NewCategoryLabel { get; private set; } = string.Empty;

    public string NewBrandLabel { get; private set; } = string.Empty;

    public string InlineCreateNameLabel { get; private set; } = string.Empty;

    public string InlineCreateSaveLabel { get; private set; } = string.Empty;

    public string InlineCreateCancelLabel { get; private set; } = string.Empty;

    private string lastCreatedUnitCode = string.Empty;
    /// <summary>
    /// One builder is reused for the life of the view model, since readonly fixes the instance.
    /// Anything that builds into it must clear it first, or the new text is appended after whatever
    /// was built before.
    /// </summary>
    private readonly StringBuilder signature = new();
    private string openedSignature = string.Empty;
    private string openedSansVariants = string.Empty;
    /// <summary>
    /// Each field has its own error string, starting empty. Errors for different fields are held
    /// apart, so one can be cleared without touching the others.
    /// </summary>
    private string nameError = string.Empty;
    private string priceError = string.Empty;
    private string unitError = string.Empty;
    private string skuError = string.Empty;
    private string barcodeError = string.Empty;
    private string costError = string.Empty;
    private string markupError = string.Empty;
    private string minPriceError = string.Empty;
    private string mrpSaveError = string.Empty;
    private string taxRateError = string.Empty;

    /// <summary>
    /// An ObservableCollection, so adding or removing summary lines updates the view. The per-field
    /// error strings above are plain fields and notify nothing on their own.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ProductErrorLine> ErrorSummary { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<PickerOption> CategoryOptions { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<PickerOption> BrandOptions { get; } = new();

    public string CategoryNoMatch { get; private set; } = string.Empty;

    public string BrandNoMatch { get; private set; } = string.Empty;

    /// <summary>
    /// Private auto-properties, unlike the public labels, so these two texts are not available for
    /// binding from the view.
    /// </summary>
    private string CategoryCreateLabel { get; set; } = string.Empty;

    private string BrandCreateLabel { get; set; } = string.Empty;

    private string medicineReminder = string.Empty;

    public string MedicineBlockedReason { get; private set; } = string.Empty;

    /// <summary>
    /// Two separate strings start empty, so each can be set or cleared independently of the other.
    /// </summary>
    private string electronicsBlockedByTick = string.Empty;
    private string electronicsBlockedByDetails = string.Empty;

    public string MedicineAndSerialWarning { get; private set; } = string.Empty;

    public string MedicineTickLabel { get; private set; } = string.Empty;

    public string MedicineTickMeaning { get; private set; } = string.Empty;

    public string MedicineUntickRefusal { get; private set; } = string.Empty;

    public string StrengthHint { get; private set; } = string.Empty;

    public string PickOrTypeHint { get; private set; } = string.Empty;

    /// <summary>
    /// Suggestion lists start as the shared empty array. They are replaced whole through the
    /// private setter rather than edited in place.
    /// </summary>
    public IReadOnlyList<string> DosageFormSuggestions { get; private set; } = Array.Empty<string>();

    public IReadOnlyList<string> StorageConditionSuggestions { get; private set; } = Array.Empty<string>();

    public string MedicineNote { get; private set; } = string.Empty;

    private IReadOnlyList<PackLevel> openedLevels
        = Array.Empty<PackLevel>();
    /// <summary>
    /// Barcode text per pack id. The field is not readonly, so the whole map can be replaced as
    /// well as edited.
    /// </summary>
    private Dictionary<Guid, string> packBarcodes = new();
    /// <summary>
    /// Starts completed, so awaiting it before any work has been assigned to it returns at once.
    /// </summary>
    private Task packLocksTask = Task.CompletedTask;

    private string packsRefusalToast = string.Empty;
    /// <summary>
    /// Pack pricing, sellable and group-price rows are plain lists that are not observed by the
    /// view. Changing them updates nothing on screen by itself.
    /// </summary>
    private List<PackPricingRow> packPricing
        = new();
    private List<PackSellableRow> packSellable
        = new();
    private List<ProductGroupPriceLine> packGroupLines
        = new();
    private List<string> packGroupHeadings = new();
    private string packGroupMore = string.Empty;

    /// <summary>
    /// Active and archived pack rows are kept in separate observable collections. Moving a row
    /// between them means removing it from one and adding it to the other.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<PackRowViewModel> PackRows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<PackRowViewModel> ArchivedPackRows { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<PackHoldsChoice> SoldAsChoices { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<PackHoldsChoice> BoughtAsChoices { get; } = new();

    public string PacksTitle { get; private set; } = string.Empty;
    public string PacksPill { get; private set; } = string.Empty;
    public string PacksStartTitle { get; private set; } = string.Empty;
    public string PacksStartText { get; private set; } = string.Empty;
    public string AddPackLabel { get; private set; } = string.Empty;
    public string PacksNote { get; private set; } = string.Empty;

    public string RestorePackLabel { get; private set; } = string.Empty;

    public string PackColumnPack { get; private set; } = string.Empty;
    public string PackColumnHolds { get; private set; } = string.Empty;
    public string PackColumnBarcode { get; private set; } = string.Empty;
    public string PackColumnPrice { get; private set; } = string.Empty;
    public string PackColumnSell { get; private set; } = string.Empty;
    public string PackColumnBuy { get; private set; } = string.Empty;
    public string BasePackName { get; private set; } = string.Empty;
    public string BasePackPill { get; private set; } = string.Empty;

    public string BasePackHolds { get; private set; } = string.Empty;
    public string BasePackBarcode { get; private set; } = string.Empty;
    public string BasePackPrice { get; private set; } = string.Empty;
    public string BasePackPriceNote { get; private set; } = string.Empty;
    public string SoldAsLabel { get; private set; } = string.Empty;
    public string SoldAsHint { get; private set; } = string.Empty;
    public string BoughtAsLabel { get; private set; } = string.Empty;
    public string BoughtAsHint { get; private set; } = string.Empty;
    public string PackUnitPlaceholder { get; private set; } = string.Empty;
    public string PackUnitNoResults { get; private set; } = string.Empty;

    public string PackHoldsPlaceholder { get; private set; } = string.Empty;

    public string ArchivedPacksLine { get; private set; } = string.Empty;
    public string PacksOnHandLine { get; private set; } = string.Empty;

    public string PackPricingTitle { get; private set; } = string.Empty;
    public string PackPricingPill { get; private set; } = string.Empty;
    public string PackPricingColumnRetail { get; private set; } = string.Empty;
    public string PackPricingColumnPiece { get; private set; } = string.Empty;
    public string PackPricingColumnCost { get; private set; } = string.Empty;
    public string PackPricingColumnEarns { get; private set; } = string.Empty;
    public string PackPricingNote { get; private set; } = string.Empty;
    public string MinPriceHintShown { get; private set; } = string.Empty;

    /// <summary>
    /// These Shown texts sit alongside same-named properties such as MinPriceHint and
    /// TaxInclusiveLabel. Each is a separate property with its own value, so updating one leaves
    /// the other as it was.
    /// </summary>
    public string SellingPriceLabelShown { get; private set; } = string.Empty;
    public string MinPriceLabelShown { get; private set; } = string.Empty;
    public string TaxInclusiveLabelShown { get; private set; } = string.Empty;
    public string TaxPackHint { get; private set; } = string.Empty;
    public string StockByPackTitle { get; private set; } = string.Empty;
    public string StockByPackPill { get; private set; } = string.Empty;
    public string StockByPackFigure { get; private set; } = string.Empty;
    public string StockByPackUnit { get; private set; } = string.Empty;
    public string StockByPackBreakdown { get; private set; } = string.Empty;
    public string StockByPackColumnAs { get; private set; } = string.Empty;
    public string StockByPackColumnCould { get; private set; } = string.Empty;
    public string StockByPackFootnote { get; private set; } = string.Empty;
    /// <summary>
    /// Starts as Active and keeps that value until something assigns another state.
    /// </summary>
    private ProductState openedState = ProductState.Active;
    private string deviceTypeChoicesLanguage = string.Empty;
    /// <summary>
    /// The default is a delegate returning an empty string rather than a null field, so calling
    /// country() before another source is assigned cannot throw. The field is reassignable.
    /// </summary>
    private Func<string> country = () => string.Empty;
    public string PageTitle { get; private set; } = string.Empty;

    public string BackText { get; private set; } = string.Empty;

    /// <summary>
    /// Getter-only, so the pill list is changed item by item and the view keeps the same instance.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ProductPillViewModel> Pills { get; } = new();

    public string PageSaveLabel { get; private set; } = string.Empty;
    public string CancelKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;

    public string NewNoticeLead { get; private set; } = string.Empty;

    public string NewNoticeText { get; private set; } = string.Empty;

    public string GeneralTabLabel { get; private set; } = string.Empty;
    public string PricingTabLabel { get; private set; } = string.Empty;
    public string StockTrackingTabLabel { get; private set; } = string.Empty;
    public string WarrantyTabLabel { get; private set; } = string.Empty;
    public string SuppliersTabLabel { get; private set; } = string.Empty;
    public string HistoryTabLabel { get; private set; } = string.Empty;
    public string BasicsTitle { get; private set; } = string.Empty;
    public string BelongsTitle { get; private set; } = string.Empty;
    public string BarcodesTitle { get; private set; } = string.Empty;
    public string DescriptionTitle { get; private set; } = string.Empty;
    public string PharmacyTitle { get; private set; } = string.Empty;
    public string OptionalText { get; private set; } = string.Empty;
    public string PriceHint { get; private set; } = string.Empty;
    public string PictureTitle { get; private set; } = string.Empty;

    public string PictureWaitingText { get; private set; } = string.Empty;

    public string PictureMasterOnlyText { get; private set; } = string.Empty;

    public string BarcodeRule { get; private set; } = string.Empty;

    public string BarcodePlaceholder { get; private set; } = string.Empty;

    public string SkuHint { get; private set; } = string.Empty;

    public string SellingPriceTitle { get; private set; } = string.Empty;

    public string CostTitle { get; private set; } = string.Empty;

    public string ValuedCostLabel { get; private set; } = string.Empty;

    public string ValuedCost { get; private set; } = string.Empty;

    public string ValuedCostHint { get; private set; } = string.Empty;

    public string PurchaseCostHint { get; private set; } = string.Empty;

    public string GroupPricesTitle { get; private set; } = string.Empty;

    /// <summary>
    /// Group price rows are observable, unlike the packGroupLines list, so only changes made here
    /// reach the view.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ProductGroupPriceRowViewModel> GroupPrices { get; } = new();

    public string GroupPricesNote { get; private set; } = string.Empty;

    public string GroupPricesLink { get; private set; } = string.Empty;

    public string ReorderTitle { get; private set; } = string.Empty;

    public string TrackedTitle { get; private set; } = string.Empty;

    public string ExpiryRulesTitle { get; private set; } = string.Empty;

    public string WarrantyTitle { get; private set; } = string.Empty;

    public System.Collections.ObjectModel.ObservableCollection<DeviceTypeChoiceViewModel> DeviceTypeChoices { get; } = new();

    public string ElectronicsOptionsNote { get; private set; } = string.Empty;

    public string DeviceTypeLabel { get; private set; } = string.Empty;

    public string DeviceTypePlaceholder { get; private set; } = string.Empty;

    public string DeviceTypeLockedText { get; private set; } = string.Empty;

    public string DeviceTypeMeaning { get; private set; } = string.Empty;

    public string SerialTrackedLabel { get; private set; } = string.Empty;

    public string ExpiryMeaning { get; private set; } = string.Empty;

    public string BatchMeaning { get; private set; } = string.Empty;

    public string SerialMeaning { get; private set; } = string.Empty;

    public string SerialMovedText { get; private set; } = string.Empty;

    public string SerialMovedLink { get; private set; } = string.Empty;

    public string PictureHintNone { get; private set; } = string.Empty;

    public string TrackedRule { get; private set; } = string.Empty;

    public string TrackedRuleLead { get; private set; } = string.Empty;

    public string SliceTitle { get; private set; } = string.Empty;

    public string SliceArithmetic { get; private set; } = string.Empty;

    /// <summary>
    /// Slice and serial rows are two independent observable collections, each bound by the view
    /// separately.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ProductSliceRow> SliceRows { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<ProductSerialRow> SerialRows { get; } = new();

    public string SerialColumnState { get; private set; } = string.Empty;

    public string SerialColumnReceived { get; private set; } = string.Empty;

    public string SerialColumnSold { get; private set; } = string.Empty;

    public string SerialColumnWarranty { get; private set; } = string.Empty;

    public string SliceColumnKey { get; private set; } = string.Empty;

    public string SliceColumnSecond { get; private set; } = string.Empty;

    public string SliceColumnQuantity { get; private set; } = string.Empty;

    public string SliceColumnStatus { get; private set; } = string.Empty;

    public string SliceFootnote { get; private set; } = string.Empty;

    public string StockOnHandLink { get; private set; } = string.Empty;

    public string TrackingPageLink { get; private set; } = string.Empty;

    public string SliceActionLabel { get; private set; } = string.Empty;

    public string OpeningStockTitle { get; private set; } = string.Empty;

    public string OpeningStockText { get; private set; } = string.Empty;

    public string OpeningStockNote { get; private set; } = string.Empty;

    public string ManageOptionsLabel { get; private set; } = string.Empty;

    public string ArchiveTitle { get; private set; } = string.Empty;

    public string ArchiveStock { get; private set; } = string.Empty;

    public string ArchiveOptions { get; private set; } = string.Empty;

    public string ArchiveConsequence { get; private set; } = string.Empty;

    public string ArchiveKeepLabel { get; private set; } = string.Empty;

    public string ArchiveConfirmLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Tax rate and MRP are held as entered text, starting empty. taxGroupPlain starts true until
    /// something assigns otherwise.
    /// </summary>
    private string taxRate = string.Empty;
    private bool taxGroupPlain = true;
    private string mrp = string.Empty;
    private string taxSourcePill = string.Empty;
    private string taxSourceName = string.Empty;
    private string taxUseCategory = string.Empty;
    private string taxSourceNote = string.Empty;
    /// <summary>
    /// taxLiveRows is a mutable List that can be edited in place. earnRows is an IReadOnlyList
    /// starting as the shared empty array, and is replaced rather than edited.
    /// </summary>
    private List<PricingLiveRow> taxLiveRows = new();
    private string taxLiveTitle = string.Empty;
    private string taxLiveNote = string.Empty;
    private IReadOnlyList<PricingLiveRow> earnRows
        = Array.Empty<PricingLiveRow>();
    public string LiveTag { get; private set; } = string.Empty;

    public string PrintedHint { get; private set; } = string.Empty;

    public string AtTheCounterTitle { get; private set; } = string.Empty;

    public string NeedsPermissionText { get; private set; } = string.Empty;

    public string SalesTaxLabel { get; private set; } = string.Empty;

    public string MrpLabel { get; private set; } = string.Empty;

    public string MrpHint { get; private set; } = string.Empty;

    public string OptionalPrompt { get; private set; } = string.Empty;

    public string PricingMarkupLabel { get; private set; } = string.Empty;

    public string WorkedOutTag { get; private set; } = string.Empty;

    public string CostPrompt { get; private set; } = string.Empty;

    public string MarkupPrompt { get; private set; } = string.Empty;

    public string EarnTitle { get; private set; } = string.Empty;

    public string EarnIdleText { get; private set; } = string.Empty;

    /// <summary>
    /// Starts as ProductsReferences.Empty. The businessType and defaultLocation delegates built in
    /// the constructor read this field on every call. Until it is replaced they return whatever
    /// Empty holds; after a replacement they return the new values with no rewiring.
    /// </summary>
    private ProductsReferences references = ProductsReferences.Empty;

    /// <summary>
    /// The last three parameters are optional. notifier falls back to NullNotifier.Instance, so
    /// that field is never null. writeOwnership and packLevels are stored as given, so code that
    /// uses them has to allow null. The parameters checked below throw ArgumentNullException when
    /// null; branchUid is a Guid, a value type that cannot be null.
    /// </summary>
    public ProductsViewModel(ILocaliser localiser, IValueFormatter formatter, CatalogAdministration administration, IProductStore products, IStockOnHandQuery stockOnHand, IProductMovementHistory movements, IBarcodeStore barcodes, IUnitStore units, ICategoryStore categories, IBrandStore brands, IProductTaxRates taxRates, CatalogGroupAdministration groups, IActorSource actors, IPermissionSet permissions, Currency currency, Func<string> barcodeIssuePrefix, IProductPictureRenderer pictures, InventoryQueries inventory, ILocationStore locations, ISupplierStore suppliers, Guid branchUid, Func<Guid?> defaultLocation, Func<BusinessType> businessType, IWriteOwnershipQuery? writeOwnership = null, INotifier? notifier = null, IPackLevelStore? packLevels = null)
    {
        // The optional services are stored before any check runs. A throw from a later check
        // aborts construction, so no reference to the partly built object is handed back.
        this.writeOwnership = writeOwnership;
        this.notifier = notifier ?? NullNotifier.Instance;
        this.packLevels = packLevels;
        // Checks run in the order written and stop at the first null. If both movements and
        // products were null, the exception names movements. ThrowIfNull takes the name from the
        // argument expression, so the message names the offending parameter.
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(barcodeIssuePrefix);
        ArgumentNullException.ThrowIfNull(pictures);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(defaultLocation);
        ArgumentNullException.ThrowIfNull(businessType);
        // The throw expression checks and assigns in one step. Localiser is set only when
        // localiser is non-null, and only after the eight checks above have passed.
        Localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(stockOnHand);
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(brands);
        ArgumentNullException.ThrowIfNull(taxRates);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(formatter);

        // Every check has passed by this point, so each checked service stored below is non-null.
        Formatter = formatter;
        this.administration = administration;
        this.barcodeIssuePrefix = barcodeIssuePrefix;
        this.products = products;
        this.stockOnHand = stockOnHand;
        this.movements = movements;
        // The caller's delegate is kept as businessTypeSource but is not invoked here.
        // businessType is a new lambda that reads references.BusinessType at call time. Because it
        // captures this rather than a copied value, it reflects whatever references holds when
        // invoked.
        this.businessTypeSource = businessType;
        this.businessType = () => references.BusinessType;
        this.barcodes = barcodes;
        this.units = units;
        this.categories = categories;
        this.brands = brands;
        this.taxRates = taxRates;
        this.groups = groups;
        this.actors = actors;
        this.permissions = permissions;
        this.currency = currency;
        this.pictures = pictures;
        this.inventory = inventory;
        this.locations = locations;
        this.suppliers = suppliers;
        this.branchUid = branchUid;
        // The same split applies to default location: the caller's delegate is kept as
        // defaultLocationSource, while defaultLocation reads references.DefaultLocation on each
        // call.
        this.defaultLocationSource = defaultLocation;
        this.defaultLocation = () => references.DefaultLocation;
        // These collections are created in the constructor body, after field initialisers have
        // run. They exist before the handlers below attach to them and before Resolve runs.
        Units = new ObservableCollection<string>();
        UnitChoices = new ObservableCollection<UnitChoiceViewModel>();
        Categories = new ObservableCollection<CategoryChoiceViewModel>();
        Brands = new ObservableCollection<CategoryChoiceViewModel>();
        Kinds = new ObservableCollection<ProductKindChoiceViewModel>();
        BarcodeRows = new ObservableCollection<BarcodeChipViewModel>();
        // Any change to BarcodeRows, whether add, remove, replace, move or clear, calls
        // NotifyBarcodeCount. The handler is attached to this instance only, so a different
        // collection assigned to BarcodeRows later would not carry it.
        BarcodeRows.CollectionChanged += (_, _) => NotifyBarcodeCount();
        // The gate receives a lambda rather than the localiser itself, so it reads the Localiser
        // property each time it needs one. Every PropertyChanged raised by the gate, whatever
        // property it names, triggers NotifyDialog.
        Confirm = new ConfirmationGate(() => Localiser);
        Confirm.PropertyChanged += (_, _) => NotifyDialog();
        // Each inline field is handed the method that performs its create,
        // CreateCategoryInlineAsync or CreateBrandInlineAsync, as a delegate. Nothing is created
        // during construction.
        NewCategory = new InlineCreateField(CreateCategoryInlineAsync);
        NewBrand = new InlineCreateField(CreateBrandInlineAsync);
        // The "products" page answers save, save-and-add and the variants fill-down; the shipped
        // profile has no page key for cancel or mark-defective.
        PageKeys = new PageKeys(
            localiser,
            "products",
            SalesCommand.PageSave,
            SalesCommand.PageSaveAndAdd,
            SalesCommand.VariantsFillDown);
        // The warranty covers report every edit to the form; expiry-based covers are offered only
        // where the edition has expiry, and per-device covers only on serial-tracked products.
        warrantyCovers = new WarrantyCoversEditor(localiser, NotifyEdited, () => EditionFeatures.Has(Feature.Expiry), () => SerialTracked);
        // Built after every service, collection, handler, page key and the warranty editor above
        // has been assigned. CreateTagsEditor therefore runs on an object whose earlier fields are
        // already set.
        TagsEditor = CreateTagsEditor();
        // Resolve runs last, once every service, collection, handler and sub-editor above is
        // assigned. Moving it earlier would run it while later fields such as Units or Confirm
        // still hold their default null.
        Resolve();
    }
}
