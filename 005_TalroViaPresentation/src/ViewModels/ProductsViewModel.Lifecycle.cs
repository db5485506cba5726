/*
 * Drives the product form's lifecycle, from reading its pick lists to saving and reporting.
 * LoadAsync reads every reference list on a worker thread, then refills the pick lists on the
 * calling context while keeping the current choices. BeginCreate and BeginEdit reset or fill every
 * field while `opening` is set, then take a baseline with Signature. HasUnsavedChanges compares a
 * fresh signature against that baseline, and when the variant grid loads after the form opens, the
 * baseline is taken again once it settles. Save outcomes pass through Record into ComposeStatus,
 * which words the status line, and Announce, which raises it as a warning or an info notice. The
 * background reads (stock slice, history, suppliers) are started without waiting, and the slice
 * read drops its answer once a different product is open.
 */
using System.Text;
using TalroVia.Application.Catalog;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Categories;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The form's life: reading what it picks from, opening a product or a blank one, saving, and the
/// status line each step leaves.
/// </summary>
public sealed partial class ProductsViewModel
{
    /// <summary>
    /// Set only at the end of BeginCreate and BeginEdit and cleared by CloseForm;
    /// HasUnsavedChanges, CanSave and BarText all read false while it is false.
    /// </summary>
    private bool isFormOpen;

    /// <summary>Raised after a save, archive or restore, so the list behind the form reloads.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether the form is on screen, for a new product or a saved one.</summary>
    public bool IsFormOpen => isFormOpen;

    /// <summary>Whether the form is adding a product rather than correcting one.</summary>
    public bool IsNew => editing is null;

    /// <summary>The tab on show, by its index in <see cref="ProductFormTab"/>.</summary>
    public int SelectedTab
    {
        // The tab index is the enum's integer value, so the order of ProductFormTab members is the
        // order of the tabs the view binds to.
        get => (int)tab;
        set
        {
            var next = (ProductFormTab)value;
            if (tab == next) return;
            tab = next;
            // PricingOpened runs only when the tab actually changes to Pricing; choosing Pricing
            // again while it is already shown returns early and does not rerun it.
            if (next == ProductFormTab.Pricing) PricingOpened();
            Notify(nameof(SelectedTab));
        }
    }

    /// <summary>The history tab's model, once the host attached it.</summary>
    public ProductHistoryViewModel? History { get; private set; }

    /// <summary>The history tab shows for a saved product, where the host attached one.</summary>
    public bool ShowsHistoryTab => editing is not null && History is not null;

    /// <summary>Hands the form its history tab, which reads each product as it is opened.</summary>
    public void AttachHistory(ProductHistoryViewModel history)
    {
        // A null argument throws before History changes, so neither notification is raised.
        History = history ?? throw new ArgumentNullException(nameof(history));
        Notify(nameof(History));
        Notify(nameof(ShowsHistoryTab));
    }

    /// <summary>Whether the form holds edits that were never saved.</summary>
    public bool HasUnsavedChanges => isFormOpen && !string.Equals(Signature(), openedSignature, StringComparison.Ordinal);

    /// <summary>Whether Save may be pressed.</summary>
    public bool CanSave => isFormOpen && IsWriteAllowed;

    /// <summary>Whether Save and add another may be pressed: only while adding.</summary>
    public bool CanSaveAndAddHere => CanSave && editing is null;

    /// <summary>The save bar's line: new, unsaved changes, or saved.</summary>
    public string BarText => !isFormOpen ? string.Empty
        : editing is null ? Localiser.Text(ProductsPageStringKeys.BarNewProduct)
        : HasUnsavedChanges ? Localiser.Text(ProductsPageStringKeys.BarUnsavedChanges)
        : Localiser.Text(ProductsPageStringKeys.BarClean);

    /// <summary>
    /// Notified together with Status by Announce, ReopenSaved and ForgetStatus, because it is
    /// derived from Status and has no notification of its own.
    /// </summary>
    public bool HasStatus => Status.Length > 0;

    /// <summary>Names the country the shop trades in, for the medicine and tax words.</summary>
    public void AttachCountry(Func<string> source) => country = source ?? throw new ArgumentNullException(nameof(source));

    /// <summary>Wires the links out of the form: other products, the stock pages, and whether a page may be reached.</summary>
    public void AttachRoutes(Func<ProductsIntent, bool> products, Func<StockIntent, bool> stock, Func<NavigationDestination, bool> reachable)
    {
        // Each argument is checked as it is stored, so if `stock` is null the products route has
        // already been replaced before the throw and the stock route keeps its old value.
        routeProducts = products ?? throw new ArgumentNullException(nameof(products));
        routeStock = stock ?? throw new ArgumentNullException(nameof(stock));
        canReach = reachable ?? throw new ArgumentNullException(nameof(reachable));
    }

    /// <summary>Builds the categories and brands editor the form opens over itself.</summary>
    public void AttachGroupEditor(Func<CategoriesPageViewModel?> create) => createGroupEditor = create ?? throw new ArgumentNullException(nameof(create));

    /// <summary>The checkout's own tax split, so the form rounds a price to tax the way a sale does.</summary>
    public void AttachTaxSplit(Func<Guid?, Guid?, Money, TaxComponents?> split) => splitPrice = split ?? throw new ArgumentNullException(nameof(split));

    /// <summary>Reads a product's batches for the stock tab.</summary>
    public void AttachBatchSlice(Func<Guid, UserActor, CancellationToken, Task<ProductStockSlice?>> reader) => batchSlice = reader ?? throw new ArgumentNullException(nameof(reader));

    /// <summary>Reads a product's serial units for the stock tab.</summary>
    public void AttachSerialSlice(Func<Guid, UserActor, CancellationToken, Task<ProductStockSlice?>> reader) => serialSlice = reader ?? throw new ArgumentNullException(nameof(reader));

    /// <summary>Reads the group prices a product is sold at.</summary>
    public void AttachGroupPrices(Func<Guid, IReadOnlyList<ProductGroupPriceLine>> reader) => groupPrices = reader ?? throw new ArgumentNullException(nameof(reader));

    /// <summary>Reads everything the form picks from, off the UI thread, and fills the pick lists.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Every call takes a new generation number. If load A takes 1 and load B takes 2 before
        // A's read finishes, A finds 1 != 2 after its await and leaves everything untouched.
        var generation = ++referenceGeneration;
        // Resuming on the captured context puts the collection updates that follow back on the
        // thread that called LoadAsync. The token can only stop the read from starting; once
        // ReadReferences is running, it runs to the end.
        var read = await Task.Run(ReadReferences, cancellationToken).ConfigureAwait(true);
        // A later load has begun; its answer is the one to show.
        if (generation != referenceGeneration)
        {
            return;
        }

        // The reference snapshot and the coordinator standing are replaced together from the same
        // read, so they always describe the same moment.
        references = read;
        standing = read.Standing;
        // The expiry-defaults map is rebuilt from scratch, so a category missing from this read no
        // longer supplies defaults. Entries with an empty Uid are skipped.
        categoryExpiry.Clear();
        foreach (var each in read.Categories.Where(each => each.Uid != Guid.Empty))
        {
            categoryExpiry[each.Uid] = each.ExpiryDefaults;
        }

        // The pick lists are filled before the suppliers tab, the stock pickers and Refresh run,
        // so those steps see the new choices.
        FillPickLists();
        SuppliersTab?.SetSuppliers(read.Suppliers);
        ReconcileStockPickers();
        Refresh();
    }

    /// <summary>
    /// Runs on a thread-pool thread through Task.Run. Without a write-ownership source, the
    /// standing is CoordinatorStanding.Solo. Archived locations of this branch are left out.
    /// </summary>
    private ProductsReferences ReadReferences() => new(
        writeOwnership?.Read() ?? CoordinatorStanding.Solo,
        businessTypeSource(),
        defaultLocationSource(),
        units.List(),
        categories.List(),
        brands.List(),
        [.. locations.ListOf(branchUid).Where(each => !each.IsArchived)],
        suppliers.List(new SupplierQuery(string.Empty, false, 500)));

    private void FillPickLists()
    {
        // The unit box lets go of its choice while its list is refilled; the product's unit stays.
        var keepUnit = unitCode;
        Units.Clear();
        UnitChoices.Clear();
        foreach (var unit in references.Units.Where(each => !each.IsArchived))
        {
            Units.Add(unit.Code);
            // A unit with an empty abbreviation shows its code in that place instead.
            UnitChoices.Add(new UnitChoiceViewModel(unit.Code, unit.Abbreviation.Length > 0 ? unit.Abbreviation : unit.Code, unit.Name));
        }

        var keepCategory = category.Uid;
        Categories.Clear();
        // The "none" entry, with a null Uid, always goes in first. So after this method
        // Categories[0] exists, and it is the fallback whenever a lookup fails.
        Categories.Add(new CategoryChoiceViewModel(null, Localiser.Text(ProductsStringKeys.CategoryNone)));
        // Archived categories are left out, and the rest are sorted by name in the current
        // culture, ignoring case.
        foreach (var each in references.Categories.Where(each => !each.IsArchived).OrderBy(each => each.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Categories.Add(new CategoryChoiceViewModel(each.Uid, each.Name));
        }

        var keepBrand = Brand.Uid;
        Brands.Clear();
        Brands.Add(new CategoryChoiceViewModel(null, Localiser.Text(ProductsStringKeys.BrandNone)));
        foreach (var each in references.Brands.Where(each => !each.IsArchived).OrderBy(each => each.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Brands.Add(new CategoryChoiceViewModel(each.Uid, each.Name));
        }

        // The unit code is written back to the field after the refill and announced, so the view's
        // box picks the product's unit again.
        unitCode = keepUnit;
        Notify(nameof(UnitCode));
        // The previous choice is found again by Uid. If that category was archived or is gone, the
        // choice falls back to the "none" entry.
        category = Categories.FirstOrDefault(choice => choice.Uid == keepCategory, Categories[0]);
        Brand = Brands.FirstOrDefault(choice => choice.Uid == keepBrand, Brands[0]);
        // Group options are rebuilt only after category and brand are settled, because they depend
        // on those choices.
        RebuildGroupOptions();
        AnnounceGroupOptions();
    }

    /// <summary>Opens a blank form for a new product.</summary>
    public void BeginCreate()
    {
        // `opening` is held true while every field is reset. The finally block clears it even if
        // one of the resets throws.
        opening = true;
        try
        {
            editing = null;
            editingIsVariant = false;
            editingName = string.Empty;
            openedIsParent = false;
            openedIncomplete = false;
            openedState = ProductState.Active;
            // The chained assignment empties every free-text field in one statement.
            name = price = sku = barcode = receiptName = cost = description = tagsText = markup = minPrice = mrp = string.Empty;
            genericName = saltComposition = strength = dosageForm = storageConditions = shelfLocation = kitchenName = string.Empty;
            // The unit comes from the last product created, if any. Otherwise it is the first
            // unarchived unit in the references, and otherwise an empty string.
            unitCode = lastCreatedUnitCode.Length > 0 ? lastCreatedUnitCode : references.Units.FirstOrDefault(each => !each.IsArchived)?.Code ?? string.Empty;
            // A new product starts as Stocked; if Kinds has no Stocked entry, this is the default
            // value.
            kind = Kinds.FirstOrDefault(choice => choice.Type == ProductType.Stocked);
            category = Categories.Count > 0 ? Categories[0] : default;
            Brand = Brands.Count > 0 ? Brands[0] : default;
            // The price starts tax-inclusive exactly when the tax rates charge tax.
            priceIncludesTax = taxRates.ChargesTax;
            PriceChangeAllowed = true;
            isLooseSaleAllowed = discountProhibited = isFavourite = false;
            returnableToSupplier = true;
            tileColour = string.Empty;
            isMedicine = false;
            medicineUntickRefused = false;
            // Serial capture starts at OneCode only for business types that track serials by
            // default. The device type follows only when capture is on, so capture Off always
            // pairs with DeviceType.None.
            serialCapture = BusinessTypes.TracksSerialsByDefault(businessType()) ? SerialCaptureMode.OneCode : SerialCaptureMode.Off;
            deviceType = serialCapture == SerialCaptureMode.Off ? DeviceType.None : BusinessTypes.DefaultDeviceTypeOf(businessType());
            // Records the device type the form opened with, so it can be told apart from a later
            // change.
            deviceTypeOpened = deviceType;
            hasMovedStock = false;
            pendingPicture = null;
            pictureRefused = pictureWaiting = false;
            held = null;
            warrantyCovers.Clear();
            // A fresh form holds the "none" category here, so its Uid is passed to the expiry
            // defaults.
            ApplyCategoryExpiryDefaults(category.Uid);
            ClearErrors();
            ResetBarcodeStaging();
            BarcodeRows.Clear();
            ClearPacks();
            ClearDistributeBanner();
            // A blank form carries none of the last product's variant rows.
            if (variants is not null)
            {
                // An empty Guid is passed to mean "no product" when loading the variant options.
                LoadVariantOptions(Guid.Empty);
            }

            OpenTaxForNewProduct();
            SyncTagsEditor();
            // The tab is set to General while `opening` is still true. Since it is not Pricing,
            // PricingOpened does not run.
            SelectedTab = (int)ProductFormTab.General;
        }
        finally
        {
            opening = false;
        }

        // These steps run after `opening` is cleared. FillLevels comes before TakeBaseline, so the
        // reorder and low-stock fields are part of the baseline.
        FillLevels();
        isFormOpen = true;
        SuppliersTab?.Clear();
        // The baseline is taken after every field is set, so a blank form reports no unsaved
        // changes until someone types.
        TakeBaseline();
        Refresh();
        RaiseOpened();
    }

    /// <summary>Opens a saved product in the form; nothing opens for a product that is gone.</summary>
    public void BeginEdit(Guid productUid)
    {
        // An unknown Uid returns at once. Whatever form was open stays exactly as it was, and no
        // Opened event is raised.
        if (products.Find(productUid) is not { } product)
        {
            return;
        }

        opening = true;
        try
        {
            editing = product.Uid;
            editingIsVariant = product.IsVariant;
            editingName = product.Name;
            // The product counts as a parent when the variant lookup returns at least one row.
            openedIsParent = products.VariantsOf(product.Uid, false).Count > 0;
            openedIncomplete = product.IsIncomplete;
            openedState = product.State;
            name = product.Name;
            // A product without a retail price opens with an empty price box rather than zero.
            price = product.RetailPrice is { } retail ? Formatter.Editable(retail) : string.Empty;
            unitCode = product.UnitCode;
            sku = product.Sku;
            // The single barcode box opens empty; the product's existing barcodes appear as chips
            // through LoadBarcodeRows.
            barcode = string.Empty;
            receiptName = product.ReceiptName;
            // Cost, markup and minimum price are filled only when CanSeeCost is true. Otherwise
            // they open empty and are not shown.
            cost = CanSeeCost && product.CostPrice is { } unitCost ? Formatter.Editable(unitCost) : string.Empty;
            // Markup is stored in basis points and shown as a percentage. For example, 2500 basis
            // points becomes 2500 / 100 = 25.
            markup = CanSeeCost && product.MarkupBasisPoints is { } points ? ProductPricingMath.MarkupText(points / 100m) : string.Empty;
            minPrice = CanSeeCost && product.MinSellingPrice is { } floor ? Formatter.Editable(floor) : string.Empty;
            mrp = product.Mrp is { } ceiling ? Formatter.Editable(ceiling) : string.Empty;
            description = product.Description;
            // Tags are joined with the separator plus a space, the same text the tag editor later
            // parses.
            tagsText = string.Join(TagSeparator + " ", product.Tags);
            // A type missing from Kinds gets a choice with an empty label, so the product's type
            // is still held and saved back.
            kind = Kinds.FirstOrDefault(choice => choice.Type == product.Type, new ProductKindChoiceViewModel(product.Type, string.Empty));
            // A category that is no longer listed falls back to the first entry, which after
            // FillPickLists is the "none" choice.
            category = Categories.FirstOrDefault(choice => choice.Uid == product.CategoryUid, Categories.Count > 0 ? Categories[0] : default);
            Brand = Brands.FirstOrDefault(choice => choice.Uid == product.BrandUid, Brands.Count > 0 ? Brands[0] : default);
            priceIncludesTax = product.PriceIsTaxInclusive;
            PriceChangeAllowed = product.PriceChangeAllowed;
            isLooseSaleAllowed = product.IsLooseSaleAllowed;
            discountProhibited = product.DiscountProhibited;
            isFavourite = product.IsFavourite;
            returnableToSupplier = product.ReturnableToSupplier;
            tileColour = product.TileColour;
            expiryTracked = product.ExpiryTracked;
            batchTracked = product.BatchTracked;
            serialCapture = product.SerialCaptureMode;
            deviceType = product.DeviceType;
            deviceTypeOpened = product.DeviceType;
            isMedicine = product.IsMedicine;
            medicineUntickRefused = false;
            genericName = product.GenericName;
            saltComposition = product.SaltComposition;
            strength = product.Strength;
            dosageForm = product.DosageForm;
            storageConditions = product.StorageConditions;
            shelfLocation = product.ShelfLocation;
            kitchenName = product.KitchenName;
            expiryReturnDays = Days(product.ExpiryReturnDays);
            expiryDiscountDays = Days(product.ExpiryDiscountDays);
            onExpiry = ExpiryActions.FirstOrDefault(choice => choice.Action == product.OnExpiry, ExpiryActions.Count > 0 ? ExpiryActions[0] : default);
            warrantyCovers.Load(product.WarrantyCovers, product.WarrantyTerms);
            pendingPicture = null;
            pictureRefused = false;
            // A stored image hash means the product has a picture, so the form marks it as
            // waiting.
            pictureWaiting = product.ImageHash.Length > 0;
            held = null;
            hasMovedStock = false;
            ClearErrors();
            ResetBarcodeStaging();
            LoadBarcodeRows(product.Uid);
            ClearPacks();
            ReadPackLevels(product.Uid);
            BuildPackRows(product.Uid);
            OpenTaxForExistingProduct(product.TaxGroupUid);
            // The group prices are copied into a new list. With no reader attached, or a null
            // answer, the list is empty.
            packGroupLines = groupPrices?.Invoke(product.Uid) is { } lines ? [.. lines] : new List<ProductGroupPriceLine>();
            SyncTagsEditor();
            SelectedTab = (int)ProductFormTab.General;
        }
        finally
        {
            opening = false;
        }

        FillLevels();
        isFormOpen = true;
        // The baseline waits for the variants only when a grid exists and the variants are shown.
        // In every other case the baseline taken below is final.
        baselineAwaitsVariants = VariantGrid is not null && ShowsVariants;
        // Without a grid to wait for, the variant rows are read now, so none of the last product's stay.
        if (!baselineAwaitsVariants && variants is not null)
        {
            // Passing the product's own Uid loads the variant rows for this product.
            LoadVariantOptions(product.Uid);
        }

        // This baseline is taken before the grid starts loading. SettleBaselineAfterVariantLoad
        // may take it again once the grid has loaded.
        TakeBaseline();
        if (baselineAwaitsVariants)
        {
            // Each grid load gets a new version number. CloseForm and a later open also bump it,
            // so an older load can be recognised.
            var version = ++variantLoadVersion;
            VariantGridReady = LoadVariantGridAsync(product.Uid, product.Uid, version);
        }

        // The slice read is not awaited. ReadSliceAsync itself drops its answer if another product
        // has been opened since.
        _ = ReadSliceAsync(product.Uid);
        if (History is { } productHistory)
        {
            // The history and suppliers loads are also started without waiting and finish in the
            // background.
            _ = productHistory.LoadAsync(product.Uid);
        }

        if (SuppliersTab is { } suppliersTab)
        {
            _ = suppliersTab.LoadAsync(product.Uid);
        }

        RebuildLive();
        Refresh();
        RaiseOpened();
    }

    /// <summary>Opens the product just saved again, keeping the status line the save left and the
    /// suppliers tab when its save was refused.</summary>
    private void ReopenSaved(Guid productUid)
    {
        // Status is read before BeginEdit and written back after it, so the save's message is what
        // remains on the line.
        var keep = Status;
        // Retained is asked before reopening. When it is true, the Suppliers tab is chosen after
        // BeginEdit has set General.
        var suppliersRefused = SuppliersTab?.Retained(productUid) == true;
        BeginEdit(productUid);
        if (suppliersRefused) SelectedTab = (int)ProductFormTab.Suppliers;
        Status = keep;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }

    /// <summary>Leaves the form for the list, asking first when it holds unsaved edits.</summary>
    public void CancelForm()
    {
        // The leave dialog appears only when there are unsaved edits and writing is allowed. A
        // user who cannot write leaves without being asked.
        if (HasUnsavedChanges && IsWriteAllowed)
        {
            leaveOpen = true;
            // Confirming the dialog runs CloseForm as its continuation.
            leaveContinuation = CloseForm;
            NotifyDialog();
            Notify(nameof(IsLeaveOpen));
            return;
        }

        CloseForm();
    }

    private void CloseForm()
    {
        // Clearing `editing` makes any slice read still in flight drop its answer. Bumping the
        // version marks a grid load still in flight as stale.
        isFormOpen = false;
        editing = null;
        variantLoadVersion++;
        ClearDistributeBanner();
        Refresh();
    }

    /// <summary>Drops the status line, so a message from an earlier product is not shown over the next.</summary>
    public void ForgetStatus()
    {
        // The last action, the verdicts and both levels flags are cleared along with the text, so
        // the next ComposeStatus starts from nothing.
        Status = string.Empty;
        lastAction = ProductsAction.None;
        lastVerdict = null;
        lastGuardVerdict = null;
        levelsRefused = false;
        levelsLocked = false;
        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }

    /// <summary>Saves the form; with <paramref name="addAnother"/>, opens a blank one when everything staged went through.</summary>
    public Task<CatalogEditVerdict> SaveAsync(bool addAnother = false, CancellationToken cancellationToken = default) => SubmitAsync(addAnother, cancellationToken);

    /// <summary>
    /// Forwards to SaveProductUnguardedAsync, with the actor after the Uid and the tax group after
    /// the price in that call's order.
    /// </summary>
    private Task<GuardedOutcome<CatalogEditOutcome>> EditAsync(
        UserActor actor, Guid uid, Money price, Money? costPrice, int? markupBasisPoints, Money? minSellingPrice,
        Money? ceiling, Guid? taxGroupUid, IReadOnlyList<WarrantyCover> covers, CancellationToken cancellationToken)
        => SaveProductUnguardedAsync(uid, actor, price, taxGroupUid, costPrice, markupBasisPoints, minSellingPrice, ceiling, covers, cancellationToken);

    /// <summary>Keeps what a catalogue write answered, for the status line and the fields it names.</summary>
    private void Record(GuardedOutcome<CatalogEditOutcome> outcome)
    {
        // The guard's verdict is always kept. When the guard refused, GuardRefused stands in as
        // the catalogue verdict, and lastOutcome keeps whatever earlier outcome it held.
        lastGuardVerdict = outcome.Verdict;
        if (outcome.Verdict == GuardVerdict.Executed)
        {
            lastOutcome = outcome.Result;
            lastVerdict = outcome.Result.Verdict;
        }
        else
        {
            lastVerdict = GuardRefused;
        }

        Announce();
    }

    /// <summary>
    /// The same mapping as Record, without storing anything.
    /// </summary>
    private static CatalogEditVerdict Verdict(GuardedOutcome<CatalogEditOutcome> outcome)
        => outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Verdict : GuardRefused;

    /// <summary>Turns the last action or refusal into the status line, and says it.</summary>
    private void Announce()
    {
        // A refusal raises a warning and anything else raises info. An empty status raises no
        // notice, but the property notifications still fire.
        var refusal = ComposeStatus();
        if (Status.Length > 0)
        {
            if (refusal) notifier.Warning(Status);
            else notifier.Info(Status);
        }

        Notify(nameof(Status));
        Notify(nameof(HasStatus));
    }

    /// <summary>Words the status line from the last action or refusal; true when it is a refusal.</summary>
    private bool ComposeStatus()
    {
        // The subject name falls back to the open product's name. It fills both the "name" and
        // "product" placeholders, so either wording works.
        var subjectName = subject.Length > 0 ? subject : editingName;
        var args = new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = subjectName, ["product"] = subjectName };
        var refusal = false;
        // A completed action decides the text first; the verdict is consulted only when no action
        // matched.
        Status = lastAction switch
        {
            ProductsAction.Saved => Localiser.Text(ProductsStringKeys.Saved, args),
            ProductsAction.Archived => Localiser.Text(ProductsStringKeys.Archived, args),
            ProductsAction.Restored => Localiser.Text(ProductsStringKeys.Restored, args),
            ProductsAction.LevelsSaved => Localiser.Text(ProductsStringKeys.LevelsSaved, args),
            _ => string.Empty,
        };
        // Applied and NoChange are not refusals. For example, with no action and lastVerdict
        // SkuTaken, the text comes from RefusedSkuTaken and refusal becomes true.
        if (Status.Length == 0 && lastVerdict is { } verdict && verdict is not (CatalogEditVerdict.Applied or CatalogEditVerdict.NoChange))
        {
            refusal = true;
            // A guard refusal is worded from the guard's own verdict, treated as PermissionDenied
            // when none was kept.
            Status = verdict == GuardRefused
                ? RefusedText(lastGuardVerdict ?? GuardVerdict.PermissionDenied, ProductsStringKeys.RefusedNotPermitted)
                : Localiser.Text(RefusalKey(verdict), args);
        }
        else if (Status.Length == 0 && lastVerdict == CatalogEditVerdict.NoChange)
        {
            // NoChange gets its own wording but leaves refusal false, so Announce raises it as
            // info.
            Status = Localiser.Text(ProductsStringKeys.RefusedNoChange, args);
        }

        // A levels refusal replaces any earlier text. A product that saved while its levels were
        // refused shows only the levels message, as a warning.
        if (levelsRefused)
        {
            refusal = true;
            Status = levelsLocked ? Localiser.Text(AccessStringKeys.LockedBackOffice) : Localiser.Text(ProductsStringKeys.RefusedLevelsNotPermitted);
        }

        return refusal;
    }

    private ResourceKey RefusalKey(CatalogEditVerdict verdict) => verdict switch
    {
        TaxUnreadable => taxRefusal switch
        {
            TaxRefusal.NotPermitted => ProductsPageStringKeys.PricingTaxNotPermitted,
            TaxRefusal.Unavailable => ProductsPageStringKeys.PricingTaxUnavailable,
            _ => ProductsPageStringKeys.PricingTaxInvalid,
        },
        PriceUnreadable => ProductsStringKeys.RefusedPriceUnreadable,
        CostUnreadable => ProductsStringKeys.RefusedCostUnreadable,
        MarkupUnreadable => ProductsStringKeys.RefusedMarkupUnreadable,
        MinPriceUnreadable => ProductsStringKeys.RefusedMinPriceUnreadable,
        MrpUnreadable => ProductsPageStringKeys.PricingMrpUnreadable,
        LevelUnreadable => ProductsStringKeys.RefusedLevelUnreadable,
        ExpiryUnreadable => ProductsStringKeys.RefusedExpiryUnreadable,
        CatalogEditVerdict.MandatoryFieldMissing => ProductsStringKeys.RefusedMandatory,
        CatalogEditVerdict.UnknownUnit => ProductsStringKeys.RefusedUnknownUnit,
        CatalogEditVerdict.SkuTaken => ProductsStringKeys.RefusedSkuTaken,
        CatalogEditVerdict.BarcodeTaken => ProductsStringKeys.RefusedBarcodeTaken,
        CatalogEditVerdict.BarcodeUnencodable => ProductsStringKeys.RefusedBarcodeUnencodable,
        CatalogEditVerdict.BarcodeSequenceExhausted => ProductsStringKeys.BarcodeSchemeExhausted,
        CatalogEditVerdict.UnknownProduct => ProductsStringKeys.RefusedUnknownProduct,
        CatalogEditVerdict.UnknownClassification => ProductsStringKeys.RefusedUnknownClassification,
        CatalogEditVerdict.PriceNegative => ProductsPageStringKeys.PriceNegative,
        CatalogEditVerdict.PriceBelowMinimum => ProductsPageStringKeys.PricingPriceBelowMinimumPlain,
        CatalogEditVerdict.PriceAboveMrp => ProductsPageStringKeys.PricingPriceAboveMrpFull,
        CatalogEditVerdict.CostNotPermitted => ProductsPageStringKeys.CostNotPermitted,
        CatalogEditVerdict.MedicineAndSerialExclusive => ProductsPageStringKeys.MedicineAndSerialRefused,
        CatalogEditVerdict.TrackingFlagLocked => ProductsStringKeys.RefusedTrackingLocked,
        CatalogEditVerdict.UnitLockedByStock => ProductsPageStringKeys.UnitLockedByStock,
        CatalogEditVerdict.PacksBlockChange => ProductsPageStringKeys.PackBlocksChange,
        CatalogEditVerdict.InUse => ProductsStringKeys.RefusedVariantHasStock,
        _ => ProductsStringKeys.RefusedUnknown,
    };

    /// <summary>Shows the tab holding the box the last refusal is about.</summary>
    private void SelectTabOwningTheRefusal()
    {
        // Pricing verdicts map to the Pricing tab and tracking verdicts to Stock and Tracking.
        // Anything else, including no verdict, shows General.
        var owner = lastVerdict switch
        {
            PriceUnreadable or CostUnreadable or MarkupUnreadable or MinPriceUnreadable or MrpUnreadable
                or CatalogEditVerdict.PriceNegative or CatalogEditVerdict.PriceBelowMinimum or CatalogEditVerdict.PriceAboveMrp
                or CatalogEditVerdict.CostNotPermitted or CatalogEditVerdict.UnknownClassification or TaxUnreadable => ProductFormTab.Pricing,
            LevelUnreadable or ExpiryUnreadable or CatalogEditVerdict.TrackingFlagLocked => ProductFormTab.StockAndTracking,
            CatalogEditVerdict.WarrantyCoverInvalid => ProductFormTab.Warranty,
            _ => ProductFormTab.General,
        };
        // Choosing Pricing here goes through the SelectedTab setter, so PricingOpened runs as it
        // would for a click.
        SelectedTab = (int)owner;
    }

    private void ClearErrors()
    {
        // Every per-box error and the summary are cleared together.
        nameError = priceError = unitError = skuError = barcodeError = costError = markupError = minPriceError = mrpSaveError = taxRateError = string.Empty;
        ErrorSummary.Clear();
    }

    /// <summary>The form as text, to tell later whether anything was edited.</summary>
    private string Signature(bool withVariants = true, bool gridTyped = true)
    {
        // The builder is reused, so it is emptied first. The baseline and the current form are
        // built in the same fixed order, which keeps their signatures comparable field by field.
        signature.Clear();
        // Empty Uids, such as the "none" category, become empty strings. Other Uids use the "N"
        // format, 32 digits without hyphens.
        foreach (var field in new[] { name, price, unitCode, sku, receiptName, cost, markup, minPrice, mrp, taxRate, description, tagsText,
            genericName, saltComposition, strength, dosageForm, storageConditions, shelfLocation, kitchenName, expiryReturnDays,
            expiryDiscountDays, tileColour, kind.Type.ToString(), category.Uid?.ToString("N") ?? string.Empty,
            Brand.Uid?.ToString("N") ?? string.Empty, onExpiry.StoredAction.ToString(), serialCapture.ToString(), deviceType.ToString(),
            warrantyCovers.Terms, ReorderPoint, ReorderQuantity, LowStockQuantity })
        {
            AppendField(signature, field);
        }

        // A picture waiting to be stored counts as a flag, so choosing one makes the form dirty.
        foreach (var flag in new[] { priceIncludesTax, PriceChangeAllowed, isLooseSaleAllowed, discountProhibited, isFavourite,
            returnableToSupplier, expiryTracked, batchTracked, isMedicine, LowStockWarning, pendingPicture is not null })
        {
            AppendFlag(signature, flag);
        }

        // Barcodes typed but not yet saved are part of the signature.
        foreach (var code in stagedBarcodes)
        {
            AppendField(signature, code);
        }

        ContributePacks(signature);
        // Without variants, the new-row count and the grid-edits flag are left out. That is the
        // shape SettleBaselineAfterVariantLoad compares.
        if (withVariants)
        {
            AppendField(signature, NewVariantRows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AppendFlag(signature, gridTyped && VariantGrid?.HasEdits == true);
        }

        return signature.ToString();
    }

    private void TakeBaseline()
    {
        // Grid rows kept as typed after a refused save are never what was opened, so leaving asks first.
        openedSignature = Signature(gridTyped: false);
        // The variant-free signature is kept so SettleBaselineAfterVariantLoad can tell whether
        // other fields changed while the grid loaded.
        openedSansVariants = Signature(withVariants: false);
        Notify(nameof(HasUnsavedChanges));
        Notify(nameof(BarText));
    }

    /// <summary>Once the variants have loaded, what they show becomes part of the opened form.</summary>
    private void SettleBaselineAfterVariantLoad()
    {
        // Returns at once unless BeginEdit deferred the baseline, so the baseline is settled at
        // most once per open.
        if (!baselineAwaitsVariants)
        {
            return;
        }

        baselineAwaitsVariants = false;
        // Edits made outside the variants while the grid loaded stay edits.
        if (string.Equals(Signature(withVariants: false), openedSansVariants, StringComparison.Ordinal))
        {
            // If only the grid changed the signature, the baseline is retaken. If the name was
            // edited while the grid loaded, the two differ and HasUnsavedChanges stays true.
            TakeBaseline();
        }
    }

    private void SyncTagsEditor()
    {
        // `syncingTags` is true only while the editor is being set from the text, and the finally
        // block always clears it.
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

    private void LoadBarcodeRows(Guid productUid)
    {
        BarcodeRows.Clear();
        foreach (var assignment in barcodes.ForProduct(productUid))
        {
            // A multiplier above 1 gets a label built from the count, for example 6 for a
            // six-pack; a multiplier of 1 gets an empty label.
            var multiplier = assignment.QuantityMultiplier;
            BarcodeRows.Add(new BarcodeChipViewModel(
                assignment.Value,
                multiplier,
                multiplier > 1 ? Localiser.Text(ProductsStringKeys.BarcodeMultiplier, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(multiplier) }) : string.Empty,
                false,
                assignment.PackUid is { } pack ? openedLevels.FirstOrDefault(level => level.Uid == pack)?.UnitCode ?? string.Empty : string.Empty));
        }
    }

    /// <summary>Reads the stock tab's batch or serial slice for the opened product.</summary>
    private async Task ReadSliceAsync(Guid productUid)
    {
        // Serial capture takes precedence. Otherwise batch or expiry tracking picks the batch
        // reader, and a product with neither reads nothing.
        var reader = serialCapture != SerialCaptureMode.Off ? serialSlice : batchTracked || expiryTracked ? batchSlice : null;
        if (reader is null)
        {
            return;
        }

        // The read is not tied to any cancellation; a stale answer is dropped by the check that
        // follows instead.
        var read = await reader(productUid, actors.BeginActionAs(), CancellationToken.None).ConfigureAwait(true);
        // The answer is dropped when the form has moved to another product or closed, since both
        // change `editing`.
        if (editing != productUid || read is null)
        {
            return;
        }

        slice = read;
        SliceRows.Clear();
        foreach (var row in read.Rows)
        {
            SliceRows.Add(row);
        }

        SerialRows.Clear();
        // A slice without serial rows leaves SerialRows empty.
        foreach (var row in read.SerialRows ?? [])
        {
            SerialRows.Add(row);
        }

        SliceArithmetic = read.Arithmetic;
        Refresh();
    }

    /// <summary>Starts the variants tab's saves when it holds any work.</summary>
    private void GenerateStagedVariants(Guid productUid, CancellationToken cancellationToken, ref Task? task)
    {
        // Any of three kinds of pending work starts the save: new rows, edits in the grid, or
        // planned barcodes. With none, `task` is left as it was.
        var newRows = ShowsVariants && NewVariantRows.Count > 0;
        var gridEdits = VariantGrid?.HasEdits == true;
        var barcodesPlanned = VariantGrid is { } grid && (grid.BarcodeEdits.Count > 0 || grid.StagedBarcodes.Count > 0);
        if (newRows || gridEdits || barcodesPlanned)
        {
            task = SaveVariantsTabAsync(productUid, newRows, gridEdits, barcodesPlanned, cancellationToken);
        }
    }

    /// <summary>Starts the levels save for a stocked product.</summary>
    private void SaveReorderLevels(UserActor actor, Guid productUid, CancellationToken cancellationToken, ref Task? task)
    {
        // Only stocked products have their reorder levels saved.
        if (ChosenKind == ProductType.Stocked)
        {
            task = SaveLevelsAsync(actor, productUid, cancellationToken);
        }
    }

    /// <summary>Starts the suppliers tab's save when the tab is attached.</summary>
    private void SaveProductSuppliers(UserActor actor, Guid productUid, CancellationToken cancellationToken, ref Task? task)
    {
        if (SuppliersTab is { } suppliersTab)
        {
            task = SaveSuppliersAsync(suppliersTab, actor, productUid, cancellationToken);
        }
    }

    /// <summary>Gives a product with no barcode one from the shop's own sequence.</summary>
    private async Task IssueBarcodeIfTheShopHasNoneAsync(Guid productUid, CancellationToken cancellationToken)
    {
        // Returns without doing anything when generating is not possible, writing is not allowed,
        // or the product already has a barcode.
        if (!CanGenerateBarcode || !IsWriteAllowed || barcodes.ForProduct(productUid).Count > 0)
        {
            return;
        }

        var outcome = await administration.GenerateBarcode.InvokeAsync(
            actors.BeginActionAs(), new GenerateBarcodeRequest(productUid, barcodeIssuePrefix().Trim()), cancellationToken).ConfigureAwait(true);
        // Success means both an executed guard and an Applied verdict. Any failure only raises a
        // warning; it does not throw and returns nothing.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result.Verdict != CatalogEditVerdict.Applied)
        {
            notifier.Warning(outcome.Verdict == GuardVerdict.Executed
                ? Localiser.Text(RefusalKey(outcome.Result.Verdict))
                : RefusedText(outcome.Verdict, ProductsStringKeys.RefusedNotPermitted));
        }
    }

    /// <summary>Makes a category from the inline box and chooses it.</summary>
    private async Task<InlineCreateOutcome> CreateCategoryInlineAsync(string typed, CancellationToken cancellationToken)
    {
        // An empty Uid asks for a new category, named with the trimmed text.
        var outcome = await groups.SaveCategory.InvokeAsync(
            actors.BeginActionAs(), new CategoryEdit(Guid.Empty, typed.Trim(), string.Empty, null, string.Empty, 0), cancellationToken).ConfigureAwait(true);
        if (GroupRefusal(outcome) is { } refusal)
        {
            return new InlineCreateOutcome(false, refusal);
        }

        // The lists are reloaded so the new category is among the choices. If it is still not
        // found, the current category stays chosen.
        await LoadAsync(cancellationToken).ConfigureAwait(true);
        Category = Categories.FirstOrDefault(choice => choice.Uid == outcome.Result.Uid, category);
        return new InlineCreateOutcome(true, string.Empty);
    }

    /// <summary>Makes a brand from the inline box and chooses it.</summary>
    private async Task<InlineCreateOutcome> CreateBrandInlineAsync(string typed, CancellationToken cancellationToken)
    {
        var outcome = await groups.SaveBrand.InvokeAsync(
            actors.BeginActionAs(), new BrandEdit(Guid.Empty, typed.Trim(), string.Empty), cancellationToken).ConfigureAwait(true);
        if (GroupRefusal(outcome) is { } refusal)
        {
            return new InlineCreateOutcome(false, refusal);
        }

        await LoadAsync(cancellationToken).ConfigureAwait(true);
        // The brand is chosen through the property, then its option is announced and the form is
        // marked edited.
        Brand = Brands.FirstOrDefault(choice => choice.Uid == outcome.Result.Uid, Brand);
        Notify(nameof(Brand));
        Notify(nameof(SelectedBrandOption));
        NotifyEdited();
        return new InlineCreateOutcome(true, string.Empty);
    }

    private string? GroupRefusal(GuardedOutcome<CatalogGroupOutcome> outcome)
    {
        // A guard refusal is worded from the guard's verdict before any catalogue verdict is
        // looked at.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return RefusedText(outcome.Verdict, ProductsStringKeys.RefusedNotPermitted);
        }

        // A null answer means success, and both Applied and NoChange count as success.
        return outcome.Result.Verdict switch
        {
            CatalogGroupVerdict.Applied or CatalogGroupVerdict.NoChange => null,
            CatalogGroupVerdict.NameRequired => Localiser.Text(ProductsStringKeys.GroupNameRequired),
            CatalogGroupVerdict.DuplicateName => Localiser.Text(ProductsStringKeys.GroupDuplicate),
            CatalogGroupVerdict.TooDeep => Localiser.Text(ProductsStringKeys.GroupTooDeep),
            CatalogGroupVerdict.HoldsProducts => Localiser.Text(ProductsStringKeys.GroupInUse),
            _ => Localiser.Text(ProductsStringKeys.RefusedUnknown),
        };
    }

    /// <summary>The sentence under a group's price: why the group pays what it pays.</summary>
    private string GroupReason(ProductGroupPriceLine line)
    {
        // With no percentage, `percent` is empty, and that selects the wording that does not
        // mention one.
        var percent = line.Percentage is { } share ? Formatter.Percent(share) : string.Empty;
        var args = PricingArgs(("percent", percent), ("group", line.GroupName));
        // A held-at-minimum line and any reason not listed choose their sentence by whether a
        // percentage is known.
        return line.Reason switch
        {
            ProductGroupPriceReason.Retail => Localiser.Text(ProductsPageStringKeys.GroupRetail, args),
            ProductGroupPriceReason.SetForGroup => Localiser.Text(ProductsPageStringKeys.GroupSetForGroup, args),
            ProductGroupPriceReason.HeldAtMinimum => Localiser.Text(
                percent.Length > 0 ? ProductsPageStringKeys.GroupHeldPercent : ProductsPageStringKeys.GroupHeld, args),
            _ => Localiser.Text(percent.Length > 0 ? ProductsPageStringKeys.GroupPercentOff : ProductsPageStringKeys.GroupNoPercentage, args),
        };
    }
}
