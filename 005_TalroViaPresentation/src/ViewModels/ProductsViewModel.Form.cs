using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Core.Input;
using TalroVia.Presentation.Views;
using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The form's own state: the services it speaks through, the pick lists it offers, and the values
/// the operator types.
/// </summary>
public sealed partial class ProductsViewModel
{
    // Refusals the form finds before anything is sent. They sit beyond the verdicts the catalogue
    // returns, so a status can name which box could not be read.
    private const CatalogEditVerdict PriceUnreadable = (CatalogEditVerdict)1001;
    private const CatalogEditVerdict CostUnreadable = (CatalogEditVerdict)1002;
    private const CatalogEditVerdict MarkupUnreadable = (CatalogEditVerdict)1003;
    private const CatalogEditVerdict MinPriceUnreadable = (CatalogEditVerdict)1004;
    private const CatalogEditVerdict MrpUnreadable = (CatalogEditVerdict)1005;
    private const CatalogEditVerdict LevelUnreadable = (CatalogEditVerdict)1006;
    private const CatalogEditVerdict ExpiryUnreadable = (CatalogEditVerdict)1007;
    private const CatalogEditVerdict PacksUnsavable = (CatalogEditVerdict)1008;
    private const CatalogEditVerdict TaxUnreadable = (CatalogEditVerdict)1009;

    /// <summary>The guard refused the write: no permission, not the main computer, or licence locked.</summary>
    private const CatalogEditVerdict GuardRefused = (CatalogEditVerdict)1000;

    private bool isLooseSaleAllowed;
    private bool discountProhibited;
    private bool isFavourite;
    private bool returnableToSupplier;
    private string tileColour = string.Empty;
    private ExpiryActionChoiceViewModel onExpiry;

    /// <summary>Resolves the form's text in the current language.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>How the form writes numbers, money and dates.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>Asks before a destructive step, such as resetting the levels.</summary>
    public ConfirmationGate Confirm { get; }

    /// <summary>The inline box that makes a category from the category picker.</summary>
    public InlineCreateField NewCategory { get; }

    /// <summary>The inline box that makes a brand from the brand picker.</summary>
    public InlineCreateField NewBrand { get; }

    /// <summary>The page's keyboard shortcuts: save and the variants fill-down.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The tags the product carries, as chips.</summary>
    public TokenListEditorViewModel TagsEditor { get; }

    /// <summary>The unit codes the unit picker offers.</summary>
    public ObservableCollection<string> Units { get; }

    /// <summary>The units the unit picker offers, with their names.</summary>
    public ObservableCollection<UnitChoiceViewModel> UnitChoices { get; }

    /// <summary>The categories the category picker offers; the first is "no category".</summary>
    public ObservableCollection<CategoryChoiceViewModel> Categories { get; }

    /// <summary>The brands the brand picker offers; the first is "no brand".</summary>
    public ObservableCollection<CategoryChoiceViewModel> Brands { get; }

    /// <summary>The kinds the kind switch offers.</summary>
    public ObservableCollection<ProductKindChoiceViewModel> Kinds { get; }

    /// <summary>The barcodes on the product, saved and staged.</summary>
    public ObservableCollection<BarcodeChipViewModel> BarcodeRows { get; }

    public bool HasBarcodeRows => BarcodeRows.Count > 0;

    /// <summary>The chosen category.</summary>
    public CategoryChoiceViewModel Category
    {
        get => category;
        set
        {
            var previous = category.Uid;
            category = value;
            ApplyCategoryExpiryDefaults(value.Uid);
            CategoryChosen(previous, value.Uid);
            Notify(nameof(Category));
            Notify(nameof(ExpiryTracked));
            Notify(nameof(BatchTracked));
            Notify(nameof(SelectedCategoryOption));
            NotifyEdited();
        }
    }

    /// <summary>The category picker's chosen option.</summary>
    public PickerOption SelectedCategoryOption
    {
        get => CategoryOptions.FirstOrDefault(option => Equals(option.Key, Category.Uid ?? Guid.Empty));
        set
        {
            if (Categories.Count == 0) return;
            Category = value is null ? Categories[0] : Categories.FirstOrDefault(choice => Equals(choice.Uid ?? Guid.Empty, value.Key), Categories[0]);
        }
    }

    /// <summary>The chosen brand.</summary>
    public CategoryChoiceViewModel Brand { get; set; }

    /// <summary>The chosen kind: stocked, non-stocked or service.</summary>
    public ProductKindChoiceViewModel Kind
    {
        get => kind;
        set
        {
            if (kind == value) return;
            kind = value;
            Notify(nameof(Kind));
            Notify(nameof(ChosenKind));
            Notify(nameof(ShowsTrackingToggles));
            NotifyEdited();
        }
    }

    /// <summary>What the product is, as the kind switch reads.</summary>
    public ProductType ChosenKind => kind.Type;

    public string Name
    {
        get => name;
        set { name = value ?? string.Empty; nameError = string.Empty; NotifyEdited(); }
    }

    public string Price
    {
        get => price;
        set { price = value ?? string.Empty; priceError = string.Empty; PricingBoxEdited(PricingBox.Price); NotifyEdited(); }
    }

    public string UnitCode
    {
        get => unitCode;
        set { unitCode = value ?? string.Empty; unitError = string.Empty; Notify(nameof(UnitCode)); NotifyPackCard(); NotifyEdited(); }
    }

    public string Sku
    {
        get => sku;
        set { sku = value ?? string.Empty; skuError = string.Empty; NotifyEdited(); }
    }

    /// <summary>What is typed in the barcode box before it is staged.</summary>
    public string Barcode
    {
        get => barcode;
        set { barcode = value ?? string.Empty; barcodeError = string.Empty; Notify(nameof(BarcodeError)); }
    }

    public string BarcodeError => barcodeError;

    public string ReceiptName
    {
        get => receiptName;
        set { receiptName = value ?? string.Empty; NotifyEdited(); }
    }

    public string Cost
    {
        get => cost;
        set { cost = value ?? string.Empty; costError = string.Empty; PricingBoxEdited(PricingBox.Cost); NotifyEdited(); }
    }

    public string Markup
    {
        get => markup;
        set { markup = value ?? string.Empty; markupError = string.Empty; PricingBoxEdited(PricingBox.Markup); NotifyEdited(); }
    }

    /// <summary>The lowest price the product may be sold at, as typed.</summary>
    public string MinSellingPrice
    {
        get => minPrice;
        set { minPrice = value ?? string.Empty; minPriceError = string.Empty; PricingMoved(); NotifyEdited(); }
    }

    /// <summary>The printed maximum retail price, as typed.</summary>
    public string Mrp
    {
        get => mrp;
        set { mrp = value ?? string.Empty; mrpSaveError = string.Empty; PricingMoved(); NotifyEdited(); }
    }

    /// <summary>The tax rate in the box, as a percentage.</summary>
    public string TaxRate
    {
        get => taxRate;
        set
        {
            taxRate = value ?? string.Empty;
            taxTouched = true;
            taxDirty = true;
            taxRateError = string.Empty;
            PricingBoxEdited(PricingBox.Tax);
            ResolveTaxSource();
            NotifyTaxSource();
            NotifyEdited();
        }
    }

    /// <summary>Whether the tax box is closed: the person may not manage tax, or the rate comes from several.</summary>
    public bool TaxRateReadOnly => !taxRates.CanManageTax || !taxGroupPlain;

    public bool PriceIncludesTax
    {
        get => priceIncludesTax;
        set
        {
            if (priceIncludesTax == value) return;
            priceIncludesTax = value;
            PricingBoxEdited(PricingBox.Tax);
            Notify(nameof(PriceIncludesTax));
            Notify(nameof(PricingPriceHint));
            NotifyEdited();
        }
    }

    public string Description
    {
        get => description;
        set { description = value ?? string.Empty; NotifyEdited(); }
    }

    /// <summary>The tags as one comma-separated line.</summary>
    public string TagsText
    {
        get => tagsText;
        set
        {
            tagsText = value ?? string.Empty;
            if (!syncingTags)
            {
                syncingTags = true;
                try
                {
                    TagsEditor.SetValues(ParsedTags());
                }
                finally
                {
                    syncingTags = false;
                }
            }

            NotifyEdited();
        }
    }

    public bool IsLooseSaleAllowed
    {
        get => isLooseSaleAllowed;
        set { isLooseSaleAllowed = value; NotifyEdited(); }
    }

    public bool DiscountProhibited
    {
        get => discountProhibited;
        set { discountProhibited = value; PricingMoved(); NotifyEdited(); }
    }

    public bool IsFavourite
    {
        get => isFavourite;
        set { isFavourite = value; NotifyEdited(); }
    }

    public bool ReturnableToSupplier
    {
        get => returnableToSupplier;
        set { returnableToSupplier = value; NotifyEdited(); }
    }

    /// <summary>The tile colour chosen, or empty for none.</summary>
    public TileColourChoiceViewModel? ChosenTileColourChoice
    {
        get => TileColours.FirstOrDefault(choice => string.Equals(choice.StoredCode, tileColour, StringComparison.Ordinal));
        set { tileColour = value?.StoredCode ?? string.Empty; Notify(nameof(ChosenTileColourChoice)); NotifyEdited(); }
    }

    /// <summary>The tile colour as it is saved.</summary>
    public string ChosenTileColour => tileColour;

    public string GenericName
    {
        get => genericName;
        set { genericName = value ?? string.Empty; NotifyMedicineDetails(); }
    }

    public string SaltComposition
    {
        get => saltComposition;
        set { saltComposition = value ?? string.Empty; NotifyMedicineDetails(); }
    }

    public string Strength
    {
        get => strength;
        set { strength = value ?? string.Empty; NotifyMedicineDetails(); }
    }

    public string DosageForm
    {
        get => dosageForm;
        set { dosageForm = value ?? string.Empty; NotifyMedicineDetails(); }
    }

    public string StorageConditions
    {
        get => storageConditions;
        set { storageConditions = value ?? string.Empty; NotifyMedicineDetails(); }
    }

    public string ShelfLocation
    {
        get => shelfLocation;
        set { shelfLocation = value ?? string.Empty; NotifyEdited(); }
    }

    public string KitchenName
    {
        get => kitchenName;
        set { kitchenName = value ?? string.Empty; NotifyEdited(); }
    }

    public bool ExpiryTracked
    {
        get => expiryTracked;
        set
        {
            if (expiryTracked == value) return;
            expiryTracked = value;
            Notify(nameof(ExpiryTracked));
            Notify(nameof(BatchTracked));
            NotifyEdited();
        }
    }

    public bool BatchTracked
    {
        get => batchTracked;
        set
        {
            if (batchTracked == value) return;
            batchTracked = value;
            Notify(nameof(ExpiryTracked));
            Notify(nameof(BatchTracked));
            NotifyEdited();
        }
    }

    /// <summary>Whether each unit is recorded by its own serial number.</summary>
    public bool SerialTracked
    {
        get => serialCapture != SerialCaptureMode.Off;
        set => SerialCapture = value ? (serialCapture == SerialCaptureMode.Off ? SerialCaptureMode.OneCode : serialCapture) : SerialCaptureMode.Off;
    }

    /// <summary>How a unit's codes are captured.</summary>
    public SerialCaptureMode SerialCapture
    {
        get => serialCapture;
        set
        {
            if (serialCapture == value) return;
            serialCapture = value;
            Notify(nameof(SerialCapture));
            Notify(nameof(SerialTracked));
            Notify(nameof(ShowsMedicineAndSerialWarning));
            NotifyEdited();
        }
    }

    /// <summary>The kind of device a serial-tracked product is.</summary>
    public DeviceTypeChoiceViewModel? SelectedDeviceType
    {
        get => DeviceTypeChoices.FirstOrDefault(choice => choice.Type == deviceType);
        set { deviceType = value?.Type ?? deviceType; Notify(nameof(SelectedDeviceType)); NotifyEdited(); }
    }

    /// <summary>The device type written: none for a product not tracked by serial.</summary>
    private DeviceType DeviceTypeToSave => SerialTracked ? deviceType : DeviceType.None;

    public string ExpiryReturnDays
    {
        get => expiryReturnDays;
        set { expiryReturnDays = value ?? string.Empty; Notify(nameof(ExpiryReturnDays)); NotifyEdited(); }
    }

    public string ExpiryDiscountDays
    {
        get => expiryDiscountDays;
        set { expiryDiscountDays = value ?? string.Empty; Notify(nameof(ExpiryDiscountDays)); NotifyEdited(); }
    }

    /// <summary>What a sale does with an expired batch.</summary>
    public ExpiryActionChoiceViewModel OnExpiry
    {
        get => onExpiry;
        set { onExpiry = value; Notify(nameof(OnExpiry)); NotifyEdited(); }
    }

    /// <summary>The warranty covers and terms the product carries.</summary>
    public WarrantyCoversEditor WarrantyCovers => warrantyCovers;

    public string WarrantyTerms => warrantyCovers.Terms;

    /// <summary>Whether the person may see and type costs.</summary>
    public bool CanSeeCost => permissions.Has(Permissions.ProductViewCost);

    /// <summary>
    /// Whether the form may write: the person holds the create or edit permission and this
    /// computer is where catalogue changes are made.
    /// </summary>
    public bool IsWriteAllowed =>
        permissions.Has(editing is null ? Permissions.ProductCreate : Permissions.ProductEdit)
        && (writeOwnership is null || writeOwnership.Read().ThisTerminalOriginates);

    /// <summary>Whether the product's variants may be managed here.</summary>
    public bool CanManageOptions => IsWriteAllowed && EditionFeatures.Has(Feature.Variants);

    /// <summary>Whether the shop issues its own barcodes from a sequence, so one is given after save.</summary>
    public bool CanGenerateBarcode => barcodeIssuePrefix().Trim().Length > 0;

    /// <summary>Whether the tracking ticks apply: only stocked products are tracked.</summary>
    public bool ShowsTrackingToggles => ChosenKind == ProductType.Stocked;

    /// <summary>Whether batches are offered in this edition.</summary>
    public bool OffersBatchTracking => EditionFeatures.Has(Feature.Expiry);

    /// <summary>The variants tab shows for a saved stocked product that is not itself a variant.</summary>
    public bool ShowsVariants => EditionFeatures.Has(Feature.Variants) && editing is not null && !editingIsVariant
        && ChosenKind == ProductType.Stocked && !SerialTracked;

    private void NotifyMedicineDetails()
    {
        Notify(nameof(ShowsMedicineUntickRefusal));
        NotifyEdited();
    }

    /// <summary>Tells the views a box was edited, and re-reads the unsaved state.</summary>
    public void NotifyEdited()
    {
        if (opening)
        {
            return;
        }

        Notify(nameof(HasUnsavedChanges));
        Notify(nameof(CanSave));
        Notify(nameof(BarText));
    }

    /// <summary>Tells the views a dialog opened or closed.</summary>
    private void NotifyDialog()
    {
        Notify(nameof(IsDialogOpen));
        Notify(nameof(DialogAccessibleName));
        Notify(nameof(IsSupplierEditorOpen));
    }

    /// <summary>Whether any dialog sits over the form.</summary>
    public bool IsDialogOpen => Confirm.IsOpen || IsSupplierEditorOpen || IsNewAttributeDialogOpen
        || IsDistributeDialogOpen || archiveOpen || leaveOpen || IsGroupEditorOpen;

    /// <summary>The accessible name of the dialog on top, or empty.</summary>
    public string DialogAccessibleName =>
        Confirm.IsOpen ? Confirm.Prompt?.Title ?? string.Empty
        : archiveOpen ? ArchiveTitle
        : leaveOpen ? LeaveTitle
        : IsNewAttributeDialogOpen ? NewAttributeHeading
        : string.Empty;

    // --- Reading the boxes ---

    /// <summary>A typed amount as money; null when blank, unreadable or negative.</summary>
    private Money? TypedMoney(string text)
        => decimal.TryParse(text, PriceStyles, CultureInfo.InvariantCulture, out var amount) && amount >= 0m
            ? Money.FromDecimal(amount, currency)
            : null;

    /// <summary>An optional money box: blank reads as none; anything else must read.</summary>
    private bool TryReadOptionalMoney(string text, out Money? money)
    {
        money = null;
        if (text.Trim().Length == 0)
        {
            return true;
        }

        money = TypedMoney(text.Trim());
        return money is not null;
    }

    private bool TryReadCost(out Money? costPrice) => TryReadOptionalMoney(cost, out costPrice);

    private bool TryReadMinPrice(out Money? minimum) => TryReadOptionalMoney(minPrice, out minimum);

    private bool TryReadMrp(out Money? ceiling) => TryReadOptionalMoney(mrp, out ceiling);

    /// <summary>The markup as basis points: 12.5 % is 1250. Blank reads as none.</summary>
    private bool TryReadMarkup(out int? basisPoints)
    {
        basisPoints = null;
        if (markup.Trim().Length == 0)
        {
            return true;
        }

        if (!TryReadAmount(markup, out var percent) || percent > int.MaxValue / 100m)
        {
            return false;
        }

        basisPoints = (int)decimal.Round(percent * 100m, MidpointRounding.AwayFromZero);
        return true;
    }

    private bool LevelsAreReadable() => LevelBoxesAreReadable();

    /// <summary>Both expiry day boxes are blank or a whole number of days.</summary>
    private bool ExpiryBoxesAreReadable()
        => (expiryReturnDays.Trim().Length == 0 || TypedWholeNumber(expiryReturnDays) is not null)
            && (expiryDiscountDays.Trim().Length == 0 || TypedWholeNumber(expiryDiscountDays) is not null);

    /// <summary>A whole, non-negative number; null when blank or unreadable.</summary>
    private static int? TypedWholeNumber(string text)
        => int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>A number of days as the box shows it; none shows blank.</summary>
    private static string Days(int? days) => days is { } value ? value.ToString(CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>The tags as a list: split at commas, trimmed, empties and repeats dropped.</summary>
    private IReadOnlyList<string> ParsedTags()
        => [.. tagsText.Split(TagSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>A bulk amount box: blank means "leave alone" (null); anything else must read.</summary>
    private string? ReadBulkAmount(string typed, out bool bad)
    {
        bad = false;
        var text = typed.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        if (TypedMoney(text) is not { } money)
        {
            bad = true;
            return null;
        }

        return Formatter.Editable(money);
    }

    /// <summary>The chip editor over the tags box: chips and the typed line stay one list.</summary>
    private TokenListEditorViewModel CreateTagsEditor()
    {
        var editor = new TokenListEditorViewModel(
            Localiser,
            new InputField(InputRules.For(InputKind.FreeText), Localiser),
            limit: 50,
            values: ParsedTags(),
            itemCheck: tag => tag.Contains(TagSeparator) ? Localiser.Text(ProductsPageStringKeys.TagsBadCharacter) : null,
            normalise: tag => tag.Trim(),
            emptyText: ProductsPageStringKeys.TagsNone,
            addLabel: ProductsPageStringKeys.TagsAdd);
        editor.Changed += (_, _) =>
        {
            if (syncingTags) return;
            syncingTags = true;
            try
            {
                tagsText = string.Join(TagSeparator + " ", editor.Values);
                Notify(nameof(TagsText));
                NotifyEdited();
            }
            finally
            {
                syncingTags = false;
            }
        };
        return editor;
    }

    /// <summary>The product's own unit, resolved through the unit catalogue.</summary>
    private Unit? ProductUnitOf(Product product)
    {
        var definition = DefinitionOf(product.UnitCode) ?? units.Find(product.UnitCode);
        if (definition is null)
        {
            return null;
        }

        try
        {
            return definition.ToUnit(code => DefinitionOf(code) ?? units.Find(code)!);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The base unit the product's stock and levels are kept in.</summary>
    private Unit? BaseUnitOf(Product product) => ProductUnitOf(product)?.BaseUnit;

    /// <summary>
    /// A figure typed in a pack (or the product's own unit) as a quantity of the base unit: the
    /// product's own unit multiplies by its factor, a pack by its root factor.
    /// </summary>
    private static bool TryReorderToBase(decimal value, PackEntryOption? option, Unit own, out Quantity quantity)
    {
        quantity = Quantity.Zero(own.BaseUnit);
        long factor = 1;
        if (option is { IsOwnUnit: true })
        {
            factor = own.FactorToBase;
        }
        else if (option?.Level is { } level && !PackLevel.TryGetRootFactor(level.Factor, own, out factor))
        {
            return false;
        }

        try
        {
            quantity = Quantity.FromDecimal(value * factor, own.BaseUnit);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>One field of the unsaved-changes signature, closed by a separator no box can hold.</summary>
    private static void AppendField(StringBuilder text, string value) => text.Append(value).Append(FieldSeparator);

    private static void AppendFlag(StringBuilder text, bool value) => AppendField(text, value ? "1" : "0");

    /// <summary>The placeholders a pricing sentence fills.</summary>
    private static Dictionary<string, string> PricingArgs(params (string Name, string Value)[] pairs)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in pairs)
        {
            map[key] = value;
        }

        return map;
    }

    /// <summary>
    /// Makes a collection match the wanted items in order, moving the ones that stay so their
    /// controls keep their state.
    /// </summary>
    private static void Reconcile<T>(ObservableCollection<T> target, IReadOnlyList<T> wanted)
    {
        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (!wanted.Contains(target[index]))
            {
                target.RemoveAt(index);
            }
        }

        for (var position = 0; position < wanted.Count; position++)
        {
            if (position < target.Count && EqualityComparer<T>.Default.Equals(target[position], wanted[position]))
            {
                continue;
            }

            var current = target.IndexOf(wanted[position]);
            if (current >= 0)
            {
                target.Move(current, position);
            }
            else
            {
                target.Insert(position, wanted[position]);
            }
        }
    }

    /// <summary>The words a refused guard owes the person.</summary>
    private string RefusedText(GuardVerdict verdict, ResourceKey otherwise) => verdict switch
    {
        GuardVerdict.LicenceLocked => Localiser.Text(AccessStringKeys.LockedBackOffice),
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(writeOwnership?.Read() ?? standing, Localiser),
        _ => Localiser.Text(otherwise),
    };
}
