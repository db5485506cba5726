/*
 * Keeps the replenishment part of the product form and wires the suppliers tab and supplier
 * editor. The form has three text boxes: reorder point, reorder quantity and low stock quantity,
 * for the chosen stock location. FillLevels empties the boxes, reloads the pack entries and reads
 * the location's stored row, remembering it in levelsAsRead. SaveLevelsAsync reads the boxes in
 * the chosen entry, converts them to the base unit and skips the write when the result matches
 * levelsAsRead; it records refusal and success in flags that ClearLevelsConfirmedAsync checks
 * afterwards. LoadReorderUnits must run before the boxes are read, because ReadLevel and the unit
 * suffixes depend on the reorderUnit and reorderProductUnit it sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Devices;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Add one product or save a correction to one.</summary>
public sealed partial class ProductsViewModel : LocalisedViewModel
{
    // What the levels row held when it was last put on screen, kept as the
    // domain value so a later Save can tell whether anything was changed.
    // Null when no levels were read.
    private ReplenishmentLevels? levelsAsRead;

    // The pack the level inputs are read in, chosen by LoadReorderUnits.
    // Null when no pack applies.
    private PackEntryOption? reorderUnit;

    /// <summary>
    /// The product's own unit, set by LoadReorderUnits only when at least one live pack exists.
    /// ReadLevel, SuffixFor and LevelSignature convert through it. While it is null, the boxes are
    /// read straight in the unit passed in.
    /// </summary>
    private Unit? reorderProductUnit;

    /// <summary>
    /// Set by SaveLevelsAsync when the store refuses the levels for a licence lock or a missing
    /// permission; levelsLocked tells the two apart. Both are cleared at the start of each save,
    /// and ClearLevelsConfirmedAsync reads levelsRefused to decide whether to retake the baseline.
    /// </summary>
    private bool levelsRefused;
    private bool levelsLocked;

    // Whether the last SaveLevelsAsync wrote the levels. Cleared at the start
    // of every SaveLevelsAsync.
    private bool levelsWritten;

    // While true the stock location choices are being rebuilt, so
    // StockLocationChanged does not fill the levels from a half-built list.
    private bool reconcilingStockPickers;

    /// <summary>
    /// When false, SaveLevelsAsync sends a zero minimum whatever the low stock box holds.
    /// </summary>
    private bool lowStockWarning;

    private int bannerVersion;

    private Guid variantFilterProduct;

    private int variantFilterHiddenEdits;

    private bool suppressVariantRowChanged;

    private IVariantStore? variants;

    private GenerateVariantsOperation? variantGeneration;

    private Func<string>? variantSkuPattern;

    private SaveAttributeOperation? saveVariantAttribute;

    private SaveAttributeValueOperation? saveVariantAttributeValue;

    private VariantValueMaker variantValueMaker;

    private bool syncingVariantPicker;

    private bool batchingVariantTicks;

    private bool variantsTooMany;

    private bool isMakingAttribute;

    private const int VariantGridPageSize = 25;

    private int variantGridPage;

    private const int VariantListCap = 200;

    internal const long VariantEnumerationLimit = 5_000;

    private bool isGivingBarcodes;

    private int variantLoadVersion;

    private const string InStorePrefix = "29";

    private const int RandomBarcodeAttempts = 30;

    public const int BarcodeRowsShown = 5;
    /// <summary>
    /// Leading and trailing spaces, a decimal point and group separators are accepted. No sign flag
    /// is set, so text with a minus sign does not parse under these styles.
    /// </summary>
    private const NumberStyles PriceStyles =
        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
        NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;

    private readonly CatalogAdministration administration;
    private readonly IWriteOwnershipQuery writeOwnership;
    private readonly INotifier notifier;
    private readonly Func<string> barcodeIssuePrefix;

    private readonly IProductStore products;

    private readonly IProductMovementHistory movements;

    private readonly Func<BusinessType> businessType;

    private readonly IBarcodeStore barcodes;
    private readonly IUnitStore units;
    private readonly ICategoryStore categories;
    private readonly IBrandStore brands;
    private readonly IProductTaxRates taxRates;
    private readonly CatalogGroupAdministration groups;
    /// <summary>
    /// Every levels read and save starts its action through BeginActionAs.
    /// </summary>
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly Currency currency;

    private byte[]? pendingPicture;
    private readonly IProductPictureRenderer pictures;
    /// <summary>
    /// Supplies both the Levels read used by FillLevels and the SetLevels write used by
    /// SaveLevelsAsync.
    /// </summary>
    private readonly InventoryQueries inventory;

    private readonly ILocationStore locations;
    private readonly ISupplierStore suppliers;
    private readonly Guid branchUid;
    /// <summary>
    /// Consulted by ReconcileStockPickers only when no location is chosen yet.
    /// </summary>
    private readonly Func<Guid?> defaultLocation;

    private ProductKindChoiceViewModel kind;

    private bool expiryTracked;

    private bool batchTracked;

    private bool hasMovedStock;

    private CategoryChoiceViewModel category;

    private WarrantyCoversEditor warrantyCovers;

    private bool pictureRefused;

    private bool pictureWaiting;

    private ProductFormTab tab;
    private bool priceIncludesTax;

    // Null while a fresh product is being added.
    private Guid? editing;
    private bool editingIsVariant;
    private CatalogEditVerdict? lastVerdict;

    private GuardVerdict? lastGuardVerdict;

    private CatalogEditOutcome lastOutcome;
    private ProductsAction lastAction;
    private bool stagedVariantsFailed;

    private const char FieldSeparator = '\u001F';
    private const string NameField = "ProductName";
    private const string PriceField = "ProductPrice";
    private const string UnitField = "ProductUnit";
    private const string SkuField = "ProductSku";
    private const string BarcodeField = "ProductBarcode";
    private const string CategoryField = "ProductCategory";
    private const string CostField = "ProductCost";
    private const string MarkupField = "ProductMarkup";
    private const string MinPriceField = "ProductMinPrice";
    private const string MrpField = "ProductMrp";
    private const string TaxRateField = "ProductTaxRate";
    private const string TrackedField = "ProductExpiryTracked";
    private const string MedicineTickField = "ProductMedicine";
    private const string ExpiryDiscountField = "ProductExpiryDiscountDays";
    private const string ExpiryReturnField = "ProductExpiryReturnDays";
    private const string WarrantyCoversField = "ProductWarrantyCovers";
    private const char TagSeparator = ',';

    private bool baselineAwaitsVariants;

    private bool leaveOpen;
    private Action? leaveContinuation;

    private bool syncingTags;
    private LanguageTag tagsLanguage;

    private Func<CategoriesPageViewModel?>? createGroupEditor;

    private bool isMedicine;

    private bool medicineUntickRefused;
    private const string PackRowsField = "ProductPackRows";
    private const string PackSeparator = " · ";
    /// <summary>
    /// Optional. When null, LoadReorderUnits offers no pack entries, so the level boxes are read
    /// directly in the base unit.
    /// </summary>
    private readonly IPackLevelStore? packLevels;

    private Guid openedSoldAs;
    private Guid openedBoughtAs;
    private Guid soldAsKey;

    private Guid boughtAsKey;
    private bool packsChecked;

    private int packFixCount;
    private int packCheckCount;
    private bool archivedPacksOpen;
    private bool recomputingPacks;
    private bool refreshingPacks;
    private int packLockGeneration;

    private int packsSaved;
    private const int MaxPackGroupColumns = 3;

    private const RoundingMode PackGroupRounding = RoundingMode.AwayFromZero;

    private Money? packFloorPerUnit;
    private readonly IStockOnHandQuery stockOnHand;

    private Func<ProductsIntent, bool>? routeProducts;
    private Func<StockIntent, bool>? routeStock;
    private Func<NavigationDestination, bool>? canReach;

    private Func<Guid?, Guid?, Money, TaxComponents?>? splitPrice;

    private Func<Guid, IReadOnlyList<ProductGroupPriceLine>>? groupPrices;
    private Func<Guid, UserActor, CancellationToken, Task<ProductStockSlice?>>? batchSlice;
    private Func<Guid, UserActor, CancellationToken, Task<ProductStockSlice?>>? serialSlice;

    private bool openedIncomplete;
    private bool openedIsParent;

    private int openedOptions;
    private StockOnHand? held;

    private ProductStockSlice slice;
    private SerialCaptureMode serialCapture;
    private DeviceType deviceType;

    private DeviceType deviceTypeOpened;

    private bool archiveOpen;

    private Guid archiving;

    private StockOnHand? archivePreview;
    private int archiveOptions;

    private bool opening;
    private bool deriving;
    private bool taxTouched;
    private bool taxDirty;
    private Guid? storedTaxGroup;
    private WorkedOut workedOut;
    private bool packedPricing;
    private TaxRefusal taxRefusal;
    private decimal taxRefusalPercent;
    private bool showsEarnIdle;

    private readonly Func<BusinessType> businessTypeSource;
    private readonly Func<Guid?> defaultLocationSource;

    private int referenceGeneration;

    /// <summary>
    /// Null until AttachProductSuppliers is called. The supplier editor handlers reach it through
    /// ?., so a supplier created or chosen while no tab is attached is not added anywhere.
    /// </summary>
    public ProductSuppliersTabViewModel? SuppliersTab { get; private set; }

    /// <summary>Hands the form its suppliers tab, which names products
    /// through the product store and marks the form edited when it changes.</summary>
    public void AttachProductSuppliers(ProductSuppliersTabViewModel tab)
    {
        ArgumentNullException.ThrowIfNull(tab);
        SuppliersTab = tab;
        // A product the store does not find is named with an empty string rather than null.
        tab.UseProductNames(productUid => products.Find(productUid)?.Name ?? string.Empty);
        // Each change of the tab's dirty state calls NotifyEdited and RaiseSuppliersChanged, so
        // the form's own change signals follow the tab.
        tab.DirtyChanged += (_, _) =>
        {
            NotifyEdited();
            RaiseSuppliersChanged();
        };
    }

    /// <summary>
    /// Null until AttachSupplierPanel is called, and IsSupplierEditorOpen reads false until then.
    /// </summary>
    public SupplierEditorViewModel? SupplierEditor { get; private set; }

    /// <summary>True while the supplier editor is open.</summary>
    public bool IsSupplierEditorOpen => SupplierEditor?.IsOpen == true;

    /// <summary>Wires the suppliers tab to the supplier editor: a created
    /// supplier is added to the tab, and so is an existing one chosen.</summary>
    public void AttachSupplierPanel(SupplierEditorViewModel editor)
    {
        ArgumentNullException.ThrowIfNull(editor);
        SupplierEditor = editor;
        editor.UseContextNote(Localiser.Text(ProductSuppliersStringKeys.NewNote));
        editor.Created += (_, created) =>
        {
            SuppliersTab?.AddCreated(created.SupplierUid, created.Name);
            // The pick lists are read again, so the next product's picker offers the new supplier.
            _ = LoadAsync();
        };
        editor.ExistingChosen += (_, uid) => SuppliersTab?.AddExisting(uid);
        // Opening and closing both call NotifyDialog, at the moments IsSupplierEditorOpen changes
        // value.
        editor.Opened += (_, _) => NotifyDialog();
        editor.Closed += (_, _) => NotifyDialog();
        // Uses ?.: if AttachProductSuppliers has not run yet, the tab gets no quick-add, so the
        // suppliers tab must be attached before this panel. The availability check rereads
        // CanCreateSupplier on each call rather than once here.
        SuppliersTab?.UseSupplierQuickAdd(new SupplierQuickAdd(
            editor,
            () => SuppliersTab?.CanCreateSupplier == true,
            Localiser));
    }

    /// <summary>
    /// False when no suppliers tab is attached or the tab declines the request; typed is passed on
    /// unchanged, null included.
    /// </summary>
    public bool BeginNewSupplier(string? typed = null) =>
        SuppliersTab?.RequestAddSupplier(typed) == true;

    private async Task SaveSuppliersAsync(
        ProductSuppliersTabViewModel suppliersTab,
        UserActor actor,
        Guid productUid,
        CancellationToken cancellationToken)
    {
        // A refused save leaves the suppliers tab in view so the person can
        // correct it.
        if (!await suppliersTab.SaveAsync(actor, productUid, cancellationToken)
            .ConfigureAwait(true))
        {
            // ConfigureAwait(true) resumes on the captured context, so the tab switch happens
            // where the form's other property changes happen.
            SelectedTab = (int)ProductFormTab.Suppliers;
        }
    }

    public CategoryChoiceViewModel StockLocation { get; set; }

    /// <summary>
    /// With a single location there is no picker; RebuildStockPickers chooses it without asking.
    /// </summary>
    public bool ShowsStockLocation => StockLocations.Count > 1;

    public string ReorderPoint
    {
        get => reorderPoint;
        set
        {
            // Null becomes empty, which TryReadLevelValue reads as zero. This setter raises only
            // the hint and suffix notices, not ReorderPoint itself, so callers such as Step raise
            // that themselves.
            reorderPoint = value ?? string.Empty;
            NotifyReorderPacksHint();
        }
    }

    /// <summary>
    /// LoadReorderUnits adds either nothing or at least the base unit plus one pack, so this is
    /// true exactly when the product has a live pack.
    /// </summary>
    public bool ShowsReorderUnit => ReorderUnits.Count > 1;

    /// <summary>The pack the controls are entering into.</summary>
    public PackEntryOption? ReorderUnit
    {
        get => reorderUnit;
        set
        {
            // Null and re-choosing the current option are ignored; only a different option reaches
            // ChangeReorderUnit.
            if (value == null || ReferenceEquals(value, reorderUnit))
            {
                return;
            }
            ChangeReorderUnit(value);
        }
    }

    public string LowStockUnitSuffix => SuffixFor(LowStockQuantity);

    public string ReorderPointUnitSuffix => SuffixFor(ReorderPoint);

    public string ReorderQuantityUnitSuffix => SuffixFor(ReorderQuantity);

    private string SuffixFor(string typed)
    {
        if (!ShowsReorderUnit || reorderUnit is null)
        {
            return string.Empty;
        }
        // A pack entry names its own unit code. The entries without a level name the product's own
        // unit or its base unit, depending on IsOwnUnit.
        var code = reorderUnit.Level?.UnitCode
            ?? (reorderUnit.IsOwnUnit ? reorderProductUnit?.Code : reorderProductUnit?.BaseUnit.Code) ?? string.Empty;
        // Singular wording applies only to non-empty text that reads as exactly one. "1" and " 1.0
        // " are singular; empty text, which reads as zero, and "2" are not.
        bool singular = TryReadLevelValue(typed.Trim(), out var quantity)
            && typed.Trim().Length > 0
            && quantity == 1m;
        return ReorderWords().Words(code, singular);
    }

    /// <summary>
    /// Composed afresh on every read, so it always reflects the current boxes and chosen entry.
    /// </summary>
    public string ReorderPacksHint => ComposeReorderPacksHint();

    /// <summary>True when the hint says something.</summary>
    public bool HasReorderPacksHint => ReorderPacksHint.Length > 0;

    public string ReorderUnitRefusal => reorderUnitRefusal;

    public bool HasReorderUnitRefusal => reorderUnitRefusal.Length > 0;

    public string ReorderQuantity
    {
        get => reorderQuantity;
        set
        {
            reorderQuantity = value ?? string.Empty;
            NotifyReorderPacksHint();
        }
    }

    public bool LowStockWarning
    {
        get => lowStockWarning;
        set
        {
            // Raises a notice only on a real change, so setting the same value repeatedly is
            // silent.
            if (lowStockWarning == value)
            {
                return;
            }
            lowStockWarning = value;
            Notify(nameof(LowStockWarning));
        }
    }

    public void LowStockWarningTicked()
    {
        // Runs after the tick has changed, and does nothing when the warning was just unticked.
        if (!LowStockWarning)
        {
            return;
        }
        // Unreadable text also reads as zero here. For example, "-3" or "abc" fails to parse and
        // is replaced below just like an empty box, while "2" is kept.
        TryReadLevelValue(lowStockQuantity, out var already);
        if (already > 0m)
        {
            return;
        }
        // 1 in the chosen entry when the pack picker is shown, otherwise 5 of the unit.
        LowStockQuantity = ShowsReorderUnit ? "1" : "5";
        Notify(nameof(LowStockQuantity));
    }

    public string LowStockQuantity
    {
        get => lowStockQuantity;
        set
        {
            lowStockQuantity = value ?? string.Empty;
            NotifyReorderPacksHint();
        }
    }

    /// <summary>A Step action on an empty numeric text box yields decimal zero
    /// and sets it to text.</summary>
    public void Step(SteppableLevel field, int direction)
    {
        // Unreadable text counts as zero. Stepping up from "abc" gives "1", and stepping up from
        // "2.5" gives "3.5". An unknown field reads empty text, and the switch below writes
        // nothing for it.
        TryReadLevelValue(
            field switch
            {
                SteppableLevel.ReorderPoint => ReorderPoint,
                SteppableLevel.ReorderQuantity => ReorderQuantity,
                SteppableLevel.LowStockQuantity => LowStockQuantity,
                _ => string.Empty,
            },
            out var current);
        var next = current + direction;
        // Results below zero are clamped: stepping down from "0.5" gives -0.5, which is written as
        // "0".
        var text = (next < 0 ? 0m : next).ToString(CultureInfo.InvariantCulture);
        switch (field)
        {
            case SteppableLevel.ReorderPoint:
                ReorderPoint = text;
                Notify(nameof(ReorderPoint));
                break;
            case SteppableLevel.ReorderQuantity:
                ReorderQuantity = text;
                Notify(nameof(ReorderQuantity));
                break;
            case SteppableLevel.LowStockQuantity:
                LowStockQuantity = text;
                Notify(nameof(LowStockQuantity));
                break;
        }
    }

    /// <summary>Whether the chosen location holds saved levels for the product being edited, so there is
    /// something for <see cref="ResetLevelsAsync"/> to clear.</summary>
    public bool CanResetLevels => editing is not null && levelsAsRead is not null;

    /// <summary>Asks for confirmation, then clears all three boxes and their
    /// warning tick and saves what that produces.</summary>
    public Task ResetLevelsAsync(CancellationToken cancellationToken = default)
    {
        // Returns at once; the clearing runs later, and only if Confirm invokes the callback. The
        // returned task therefore does not cover the save. The token is captured for that later
        // run.
        Confirm.Ask(
            ConfirmableAction.ResetReplenishmentLevels,
            editingName,
            () => ClearLevelsConfirmedAsync(cancellationToken));
        return Task.CompletedTask;
    }

    /// <summary>Step past the confirmation: clears the three boxes, asks who
    /// is acting, persists, refreshes and announces. Separate from
    /// <see cref="ResetLevelsAsync"/> so the gate can be tested without the
    /// full form construction.</summary>
    private async Task ClearLevelsConfirmedAsync(CancellationToken cancellationToken)
    {
        // The boxes are cleared before saving, so an empty box reads as zero and the save writes
        // zeros. A form with no other edits reads as saved again unless the levels were refused.
        bool wasSaved = !HasUnsavedChanges;
        ReorderPoint = string.Empty;
        ReorderQuantity = string.Empty;
        LowStockQuantity = string.Empty;
        LowStockWarning = false;

        // With no product being edited, Guid.Empty is passed as the product uid.
        var actor = actors.BeginActionAs();
        await SaveLevelsAsync(actor, editing ?? Guid.Empty, cancellationToken)
            .ConfigureAwait(true);

        // The last-action fields change only when the store reports the write. A skipped write,
        // for example when the levels were already all zero, or a refusal leaves them as they
        // were.
        if (levelsWritten)
        {
            lastAction = ProductsAction.LevelsSaved;
            lastGuardVerdict = GuardVerdict.Executed;
            lastVerdict = CatalogEditVerdict.Applied;
        }

        if (wasSaved && !levelsRefused) TakeBaseline();

        // The confirmation closes after the save attempt, and Refresh and Announce run whether or
        // not anything was written.
        Confirm.Close();
        Refresh();
        Announce();
    }

    /// <summary>A location change empties the boxes and reads that location's
    /// existing row, unchecking the low stock warning when it has none.</summary>
    public void StockLocationChanged()
    {
        if (reconcilingStockPickers)
        {
            return;
        }

        FillLevels();
        Refresh();
    }

    private void ReconcileStockPickers()
    {
        // Keeps the current choice when it has a Uid, otherwise falls back to defaultLocation().
        Guid? autoDefault = StockLocation.Uid ?? defaultLocation();
        reconcilingStockPickers = true;
        try
        {
            RebuildStockPickers(autoDefault);
        }
        finally
        {
            reconcilingStockPickers = false;
        }
    }

    private void RebuildStockPickers(Guid? location)
    {
        // Rebuilt from references.Locations each time, so StockLocation ends up a new choice
        // object and reference comparisons with an earlier one fail.
        StockLocations.Clear();
        foreach (var partner in references.Locations)
        {
            StockLocations.Add(new CategoryChoiceViewModel(partner.Uid, partner.Name));
        }
        // When the wanted location is gone the first location is chosen; with no locations at all
        // StockLocation is the empty choice, whose Uid is null.
        StockLocation = StockLocations.FirstOrDefault(
            choice => choice.Uid == location,
            StockLocations.FirstOrDefault());
    }

    private void FillLevels()
    {
        // Order matters: the remembered row is dropped and the pack entries reloaded first. A
        // failed or empty read then leaves blank boxes in the default entry rather than another
        // location's values.
        levelsAsRead = null;
        LoadReorderUnits();
        ReorderPoint = string.Empty;
        ReorderQuantity = string.Empty;
        LowStockQuantity = string.Empty;
        LowStockWarning = false;
        if (editing is not { } productUid || StockLocation.Uid is not { } store)
        {
            return;
        }
        // Blocks on the asynchronous query with GetAwaiter().GetResult() and passes no
        // cancellation, so the form waits for the read.
        var outcome = inventory.Levels.InvokeAsync(
            actors.BeginActionAs(),
            new ReplenishmentQuery(store, productUid),
            CancellationToken.None).GetAwaiter().GetResult();
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result.Levels is not { } levels)
        {
            // A product with no row is as quiet as a new one.
            return;
        }
        levelsAsRead = levels;
        ReorderPoint = Formatter.Editable(levels.ReorderPoint);
        ReorderQuantity = Formatter.Editable(levels.ReorderQuantity);
        LowStockQuantity = Formatter.Editable(levels.Minimum);
        // The tick follows the stored minimum: a minimum of zero means the warning was off, since
        // SaveLevelsAsync writes zero when it is unticked.
        LowStockWarning = levels.Minimum.ScaledUnits > 0;
        // The boxes already hold base-unit text at this point; ChooseReorderUnitFor then picks the
        // entry for the stored row.
        ChooseReorderUnitFor(levels);
    }

    /// <summary>Persists the levels of a stock product at the chosen location,
    /// in the product's base unit; the minimum is written only while the low
    /// stock warning is ticked. False when a box cannot be read.</summary>
    private async Task<bool> SaveLevelsAsync(
        UserActor actor,
        Guid productUid,
        CancellationToken cancellationToken)
    {
        // All three flags are reset first, so after any return they describe only this call.
        levelsRefused = false;
        levelsLocked = false;
        levelsWritten = false;
        // Nothing to save, reported as success: no location chosen, the product not found or not
        // stocked, or no base unit.
        if (StockLocation.Uid is not { } storeUid
            || products.Find(productUid) is not { Type: ProductType.Stocked } product
            || BaseUnitOf(product) is not { } unit)
        {
            return true;
        }
        // Each box is read in the chosen entry and converted to the base unit. The first
        // unreadable box stops the save with false, and nothing is written.
        if (!ReadLevel(ReorderPoint, unit, out var reorderPoint)
            || !ReadLevel(ReorderQuantity, unit, out var quantity)
            || !ReadLevel(LowStockQuantity, unit, out var lowStock))
        {
            return false;
        }
        // An unticked warning sends a zero minimum even when the box holds a number, so that typed
        // value is not stored.
        var wanted = new ReplenishmentLevels(
            productUid, storeUid,
            LowStockWarning
                ? lowStock
                : Quantity.Zero(unit),
            reorderPoint,
            quantity);
        // Comparing with the row read avoids a needless write. With no row read, an all-zero
        // request counts as unchanged, so blank boxes at a location without levels create no row.
        if (Unchanged(levelsAsRead, wanted))
        {
            return true;
        }
        var outcome = await inventory.SetLevels.InvokeAsync(
            actor, wanted, cancellationToken).ConfigureAwait(true);
        // Refusals still return true: false is kept for unreadable text, and callers learn of
        // refusals through levelsRefused and levelsLocked.
        if (outcome.Verdict is GuardVerdict.LicenceLocked or GuardVerdict.PermissionDenied)
        {
            // The boxes stay as typed: a refusal is a prompt to fix the text,
            // not to lose it.
            levelsRefused = true;
            levelsLocked = outcome.Verdict == GuardVerdict.LicenceLocked;
            return true;
        }
        // Any other verdict marks the request as the row now held, so saving the same text again
        // is skipped. levelsWritten is true only for Executed with a true result.
        levelsAsRead = wanted;
        levelsWritten = outcome.Verdict == GuardVerdict.Executed && outcome.Result;
        return true;
    }

    private static bool Unchanged(ReplenishmentLevels? read, ReplenishmentLevels wanted)
        => read is { } levels
            ? levels.Minimum == wanted.Minimum
                && levels.ReorderPoint == wanted.ReorderPoint
                && levels.ReorderQuantity == wanted.ReorderQuantity
            : wanted.Minimum.ScaledUnits == 0
                && wanted.ReorderPoint.ScaledUnits == 0
                && wanted.ReorderQuantity.ScaledUnits == 0;

    /// <summary>
    /// Reads the text directly in the given unit with no pack conversion. On failure the out value
    /// is still set, to zero of that unit.
    /// </summary>
    private static bool TryReadLevel(string typed, Unit unit, out Quantity quantity)
    {
        if (!TryReadLevelValue(typed, out var value))
        {
            quantity = Quantity.Zero(unit);
            return false;
        }
        quantity = Quantity.FromDecimal(value, unit);
        return true;
    }

    /// <summary>An empty box reads as zero; otherwise a non-negative decimal
    /// in the invariant culture.</summary>
    private static bool TryReadLevelValue(string typed, out decimal value)
    {
        // Only truly empty text counts as zero. Text of spaces alone does not parse and returns
        // false; SuffixFor trims before calling.
        if (typed.Length == 0)
        {
            value = 0m;
            return true;
        }
        // No sign or group separator is allowed, so "-1" and "1,000" fail while " 2.5 " passes.
        if (!decimal.TryParse(
                typed,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value)
            || value < 0m)
        {
            value = 0m;
            return false;
        }
        return true;
    }

    /// <summary>True when all three boxes can be read for the edited product.</summary>
    private bool LevelBoxesAreReadable()
    {
        // Reports readable when there is nothing to check: adding a product, a product not found,
        // or no base unit. Unlike SaveLevelsAsync, it does not look at the product type.
        if (editing is not { } productUid
            || products.Find(productUid) is not { } product
            || BaseUnitOf(product) is not { } unit)
        {
            return true;
        }
        return ReadLevel(ReorderPoint, unit, out _)
            && ReadLevel(ReorderQuantity, unit, out _)
            && ReadLevel(LowStockQuantity, unit, out _);
    }

    private bool ReadLevel(string typed, Unit unit, out Quantity quantity)
    {
        var reorder = reorderUnit;
        // Conversion applies when the chosen entry is a pack or the product's own unit and the own
        // unit is known. The base-unit entry, which has no level and is not own, and the no-pack
        // case read the text directly in unit.
        if (reorder is not null
            && (reorder.Level is not null || reorder.IsOwnUnit)
            && reorderProductUnit is { } ownUnit)
        {
            // A value TryReorderToBase refuses fails the whole read, with zero as the out
            // quantity.
            if (!TryReadLevelValue(typed, out var local)
                || !TryReorderToBase(local, reorder, ownUnit, out quantity))
            {
                quantity = Quantity.Zero(unit);
                return false;
            }
            return true;
        }
        return TryReadLevel(typed, unit, out quantity);
    }

    /// <summary>Same predicate as ReadLevel, without producing a quantity.</summary>
    private bool LevelTextReadable(string typed)
    {
        // Takes the same branches as ReadLevel; if one changes the other must too, or validation
        // and saving will disagree about the same text.
        if (!TryReadLevelValue(typed, out var value))
        {
            return false;
        }
        var reorder = reorderUnit;
        return reorder is null
            || (reorder.Level is null && !reorder.IsOwnUnit)
            || reorderProductUnit is not { } own
            || TryReorderToBase(value, reorder, own, out _);
    }

    private string LevelSignature(string typed)
    {
        var unit = reorderProductUnit;
        // Gives a comparable form of a box: when the text reads and converts, the stored amount as
        // scaled units; otherwise the raw text. Text that converts to the same stored amount
        // therefore gives the same signature, while empty or unreadable text compares as typed.
        return unit is not null
            && typed.Length > 0
            && TryReadLevelValue(typed, out var value)
            && TryReorderToBase(value, reorderUnit, unit, out var stored)
                ? stored.ScaledUnits.ToString(CultureInfo.InvariantCulture)
                : typed;
    }

    /// <summary>
    /// Built anew on each call from the current localiser and unit list.
    /// </summary>
    private PackUnitWords ReorderWords() => new(Localiser, references.Units);

    private static bool TryReorderFromBase(
        Quantity stored,
        PackEntryOption option,
        Unit own,
        out string text)
    {
        // The text stays empty on every false return.
        text = string.Empty;
        long factor;
        // The factor is the own unit's FactorToBase, or a pack's root factor. The base-unit entry
        // has neither, so it always returns false here.
        if (option.IsOwnUnit)
        {
            factor = own.FactorToBase;
        }
        else if (option.Level is null
            || !PackLevel.TryGetRootFactor(option.Level.Factor, own, out factor))
        {
            return false;
        }
        // For example, if stored.ToDecimal() is 24 and the factor 12, local is 2. The text is kept
        // only when converting 2 back reproduces the stored quantity, so an amount that does not
        // round-trip is never shown.
        var local = stored.ToDecimal() / factor;
        if (!TryReorderToBase(local, option, own, out var back) || back != stored)
        {
            return false;
        }
        // Up to six decimals, with trailing zeros dropped: 2.50 is written as "2.5".
        text = local.ToString("0.######", CultureInfo.InvariantCulture);
        return true;
    }

    private void NotifyReorderPacksHint()
    {
        // Each level setter calls this, because the hint and all three suffixes read the boxes,
        // and a suffix's singular wording can change with any box.
        Notify(nameof(ReorderPacksHint));
        Notify(nameof(HasReorderPacksHint));
        Notify(nameof(LowStockUnitSuffix));
        Notify(nameof(ReorderPointUnitSuffix));
        Notify(nameof(ReorderQuantityUnitSuffix));
    }

    private void LoadReorderUnits()
    {
        // All pack state is reset before deciding, so an early return never leaves a previous
        // product's entries or refusal text behind.
        ReorderUnits.Clear();
        reorderUnit = null;
        reorderProductUnit = null;
        reorderLevelsHeld = Array.Empty<PackLevel>();
        reorderUnitRefusal = string.Empty;
        if (editing is not { } productUid
            || packLevels is null
            || products.Find(productUid) is not { Type: ProductType.Stocked, SerialCaptureMode: SerialCaptureMode.Off } product
            || ProductUnitOf(product) is not { } own)
        {
            // Adding has no row to vary; a product whose unit cannot be
            // resolved gets nothing rather than a guessed pack.
            NotifyReorderUnit();
            return;
        }
        // A null or empty list leaves the picker empty.
        var options = packLevels.ForProduct(productUid, false);
        if (options is null || options.Count == 0)
        {
            NotifyReorderUnit();
            return;
        }
        var words = ReorderWords();
        reorderProductUnit = own;
        // Archived packs are dropped, and the rest are sorted by factor, smallest first.
        reorderLevelsHeld = [.. options.Where(level => !level.IsArchived).OrderBy(level => level.Factor)];
        if (reorderLevelsHeld.Count > 0)
        {
            // The own-unit entry is offered only when its FactorToBase exceeds 1. Example: an own
            // unit of factor 6 with live packs of 12 and 24 gives four entries: own unit, base
            // unit, 12, 24.
            if (own.FactorToBase > 1)
            {
                ReorderUnits.Add(new PackEntryOption(
                    null, words.NameOf(own.Code), true));
            }
            ReorderUnits.Add(new PackEntryOption(
                null, words.NameOf(own.BaseUnit.Code), false));
            foreach (var level in reorderLevelsHeld)
            {
                ReorderUnits.Add(new PackEntryOption(
                    level, words.NameOf(level.UnitCode), false));
            }
            // The first entry is the default: the own unit when offered, otherwise the base unit.
            reorderUnit = ReorderUnits[0];
        }
        else
        {
            // Every declared pack is archived: there is nothing to type in.
            reorderProductUnit = null;
        }
        // Listeners are notified on every path, including the early returns above.
        NotifyReorderUnit();
    }
}
