using Avalonia.Controls;
using Avalonia.Media.Imaging;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Features.Interchange.Library;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>
/// The composition root; this part composes the products pages and their reads.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>Adds the catalogue library screen.</summary>
    private void ComposeProductsCatalogueLibraryScreen(NavigationDestination destination, ref Control? screen)
    {
        if (destination != NavigationDestination.ProductsCatalogueLibrary ||
            Permissions.UserUid is not { } actor) return;
        // The page's services: the interface presenter, the shared formatter,
        // the currency, the notifier and this host's write-ownership query, and
        // its role predicates: writes follow product.create / product.edit and
        // import follows product.import.
        var model = new CatalogueLibraryPageViewModel(new LibraryPageServices(
            Localiser: InterfaceLanguages, Formatter: FormatterNow(),
            Currency: BaseCurrency, Notifier: Notifier,
            IsMainComputer: () => WriteOwnership.Read().ThisTerminalOriginates,
            CanCreateProducts: () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductCreate),
            CanDeleteItems: () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductEdit),
            CanOpenImport: () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductImport) && ComposeShell().CanNavigateTo(NavigationDestination.ProductsImport),
            CanSeePriceChanges: () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductImport),
            // Bulk edit shows only with the edit permission and when the bulk
            // edit page can be opened.
            CanEditInBulk: () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductEdit) && CanOpenBulkEdit(),
            Sources: ReadLibrarySourcesAsync,
            Search: SearchLibraryPageAsync,
            SelectMatches: async (request, token) =>
            {
                // The listing runs as the signed-in actor.
                var listed = await Task.Run(
                    () => SelectLibraryMatches.InvokeAsync(Permissions.BeginActionAs(), request, token),
                    token);
                // Only the verdict and result are carried back to the page; the call wraps them
                // for the library services.
                return new LibraryCall<IReadOnlyList<LibraryItem>>(listed.Verdict, listed.Result);
            },
            ReadFacts: ReadLibraryFactsAsync,
            PriceChanges: ReadLibraryPriceChangesAsync,
            AddAll: async (request, token) =>
            {
                // Unlike the listing, adding and removing run on the calling context rather than
                // through Task.Run.
                var added = await AddAllFromLibrary.InvokeAsync(
                    Permissions.BeginActionAs(), request, token);
                return new LibraryCall<AddFromLibraryOutcome>(added.Verdict, added.Result);
            },
            DeleteItems: async (request, token) =>
            {
                var outcome = await DeleteLibraryItems.InvokeAsync(
                    Permissions.BeginActionAs(), request, token);
                return new LibraryCall<DeleteLibraryItemsOutcome>(outcome.Verdict, outcome.Result);
            },
            ShopProductCount: token => Task.Run(
                () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductCreate) ? libraryStore!.ShopProductCount() : 0,
                token),
            RefreshLibrary: Library.Refresh,
            OpenImport: () => ComposeShell().NavigateTo(NavigationDestination.ProductsImport),
            ShowProductsOfRecord: recordUid => ShowProductsOfImportRecord(recordUid),
            // Edit in bulk: the action proposes the import record to the Bulk Edit page.
            OpenBulkEdit: recordUid => RouteToBulkEdit(BulkEditIntent.Document(
                BulkEditDocumentKind.ImportRecord, recordUid)))
        {
            // The scan sound is set on the view model after construction rather than passed
            // through the services.
            Sound = ScanSounds,
        });
        screen = new CatalogueLibraryPageView(model);
    }

    /// <summary>Adds the bulk create screen: the grid over the shop's checks, the library suggestions, the options panel and the
    /// purchase that can follow a run, for a signed-in user.</summary>
    private void ComposeProductsBulkCreateScreen(NavigationDestination destination, ref Control? screen)
    {
        if (destination != NavigationDestination.ProductsBulkCreate || Permissions.UserUid is null) return;
        var drafts = new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateDraftStore(
            BulkEditUserFolder is { } folder ? System.IO.Path.Combine(folder, "bulk-create-draft.json") : null, Diagnostics);
        bulkEditColumnSets ??= new TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditColumnSetStore(
            BulkEditUserFolder is { } columnsFolder ? System.IO.Path.Combine(columnsFolder, "bulk-edit-columns.json") : null,
            Diagnostics);
        var columnSets = bulkEditColumnSets;
        var grid = new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateGridViewModel(
            InterfaceLanguages, FormatterNow(), BaseCurrency, columnSets, drafts, CheckBulkCreateAsync, Notifier);
        var purchaseSources = new QuickPurchaseSources(this, BuysFromCustomers);
        var page = new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreatePageViewModel(
            new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreatePageServices(
                BulkCreateAccessNow,
                CheckBulkCreateAsync,
                CommitBulkCreateAsync,
                PieceUnitName,
                ToggleMenuOverlay,
                DraftLeave,
                Notifier,
                NewImportRecordActions(),
                () => columnSets.PrepareAsync(),
                CategoryTaxPercents,
                ReadBulkCreateChoices,
                SuggestBulkCreateAsync,
                ReadBulkCreateOptionVocabulary(),
                CreateBulkCreateOptionsPanel(),
                BuildBulkCreateOptionsView(),
                () => BulkCreatePurchaseListsOf(purchaseSources),
                () => Ids.NewId(),
                RetryBulkCreatePurchaseAsync,
                new Presentation.Suppliers.SupplierEditorViewModel(
                    Procurement.Administration, null, InterfaceLanguages, FormatterNow(), BaseCurrency,
                    () => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null,
                    () => Clock.Effective, Notifier, WriteOwnership),
                CanCreateSuppliers,
                FundsGuidance,
                CanViewFinance),
            grid, drafts, InterfaceLanguages, FormatterNow());
        screen = new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreatePageView(page);
        // Loading is started and not awaited, so the page shows at once and fills in as data arrives.
        _ = page.LoadAsync();
    }

    /// <summary>Adds the barcode label printing screen.</summary>
    private void ComposeProductsBarcodeLabelsScreen(NavigationDestination destination, ref Control? screen)
    {
        if (destination != NavigationDestination.ProductsBarcodeLabels ||
            Permissions.UserUid is not { } actor) return;
        // The labels intent is taken before the print tab is composed so the tab can start from
        // it; if the tab is not composed the intent has still been consumed.
        var intent = TakeBarcodeLabelsIntent(destination);
        // Announce this page's own arrival for the Cancel-back capability.
        SetupNavigation.TakeArrival(NavigationDestination.ProductsBarcodeLabels);
        Control? printTab = null;
        ComposeBarcodeLabelsPrintTab(intent, ref printTab);
        // Without a print tab there is no page: the screen stays unset and the view model is never
        // created.
        if (printTab is null) return;
        var model = new BarcodeLabelsPageViewModel(
            localiser: InterfaceLanguages, formatter: FormatterNow(),
            printer: BarcodeLabelsPrinter, draftLeave: DraftLeave);
        screen = new BarcodeLabelsPageView(model, printTab);
        // Loading starts after the view is built and is not awaited, so composition returns before
        // the data arrives.
        model.LoadAsync();
    }

    /// <summary>Adds the barcode-design screen, open only with the label template permission.</summary>
    private void ComposeProductsBarcodeDesignsScreen(NavigationDestination destination, ref Control? screen)
    {
        // Designs additionally require the label template permission, unlike the printing page
        // which needs only a signed-in user.
        if (destination != NavigationDestination.ProductsBarcodeDesigns ||
            Permissions.UserUid is not { } actor ||
            !Permissions.Has(TalroVia.Application.Security.Permissions.LabelTemplateManage)) return;
        var intent = TakeBarcodeLabelsIntent(destination);
        // Announce this page's own arrival for the Cancel-back capability.
        SetupNavigation.TakeArrival(NavigationDestination.ProductsBarcodeDesigns);
        Control? designTab = null;
        ComposeBarcodeLabelsDesignsTab(intent, ref designTab);
        // Without a designs tab the screen stays unset.
        if (designTab is null) return;
        var model = new BarcodeDesignsPageViewModel(
            localiser: InterfaceLanguages, draftLeave: DraftLeave);
        screen = new BarcodeDesignsPageView(model, designTab);
    }

    /// <summary>Adds the products workspace pages.</summary>
    private void ComposeProductsGroupScreen(NavigationDestination destination, ref Control? screen)
    {
        // Each composer checks its own destination and returns otherwise, so at most the matching
        // one sets the screen; the order only matters if two answered the same destination.
        ComposeProductsDashboardScreen(destination, ref screen);
        ComposeProductsProductsScreen(destination, ref screen);
        ComposeProductsCategoriesScreen(destination, ref screen);
        ComposeProductsVariantsScreen(destination, ref screen);
        ComposeProductsDevicesScreen(destination, ref screen);
        ComposeProductsPriceListsScreen(destination, ref screen);
        ComposeProductsPrintScreen(destination, ref screen);
        ComposeProductsPromotionsScreen(destination, ref screen);
        ComposeProductsImportScreen(destination, ref screen);
        ComposeProductsBulkEditScreen(destination, ref screen);
        ComposeProductsBulkCreateScreen(destination, ref screen);
        ComposeProductsCatalogueLibraryScreen(destination, ref screen);
        ComposeProductsBarcodeLabelsScreen(destination, ref screen);
        ComposeProductsBarcodeDesignsScreen(destination, ref screen);
    }

    /// <summary>Attaches the never-stocked read: absent until a library store is attached — the marker then simply never shows.</summary>
    private void ConfigureProductListSource(SqliteProductListSource source)
        => source.NeverStockedRead = libraryStore is null ? null : libraryStore.NeverStockedFor;

    /// <summary>Builds the products-list data source over the shared writer in the enterprise base currency, with the never-stocked read attached.</summary>
    private SqliteProductListSource NewProductListSource()
    {
        var source = new SqliteProductListSource(writer, BaseCurrency);
        ConfigureProductListSource(source);
        return source;
    }

    /// <summary>
    /// The products list read behind the products page, built once and bound to
    /// this host's clock, enterprise currency and audit.
    /// </summary>
    public ViewProductListOperation ProductList => productList ??= NewViewProductList();

    /// <summary>Creates the shared list read with the page's dependencies attached.</summary>
    private ViewProductListOperation NewViewProductList()
        => new ViewProductListOperation(
            NewProductListSource(),
            StockListSource,
            // The business-zone date of this host's clock, the same clock the
            // detail read uses.
            () => BusinessCalendar().DayOf(Clock.Effective),
            EditionFeatures.Has(Feature.CategoryCatalog),
            audit, BranchUid, RegisterUid);

    /// <summary>
    /// The product history read, built once and bound to this host's writer,
    /// currency, stock ledger and stock naming, and audit.
    /// </summary>
    public ViewProductHistoryOperation ProductHistory => productHistory ??=
        new ViewProductHistoryOperation(
            new SqliteProductHistorySource(writer, BaseCurrency),
            StockLedger, StockNames,
            day => BusinessCalendar().Bounds(day).StartUtc,
            audit, BranchUid, RegisterUid);

    /// <summary>The product details read, built once.</summary>
    public ViewProductDetailsOperation ProductDetails => productDetails ??= CreateProductDetails();

    /// <summary>Creates the details read over the shared writer with the lot and unit sources attached.</summary>
    private ViewProductDetailsOperation CreateProductDetails()
    {
        IProductLotSource? lots = null;
        IProductUnitSource? units = null;
        // Both sources always end up set here, even though the details read accepts them as
        // nullable.
        AttachProductLotSource(ref lots);
        AttachProductUnitSource(ref units);
        return new ViewProductDetailsOperation(
            new SqliteProductDetailsSource(writer, BaseCurrency),
            lots, units,
            // The business-zone date of this host's clock, the expiry reference.
            () => BusinessCalendar().DayOf(Clock.Effective),
            BusinessCountryOf,
            audit, BranchUid, RegisterUid);
    }

    /// <summary>Attaches the product lot read.</summary>
    private void AttachProductLotSource(ref IProductLotSource? source)
        => source = new SqliteProductLotSource(writer, BaseCurrency);

    /// <summary>Attaches the product unit-lines read.</summary>
    private void AttachProductUnitSource(ref IProductUnitSource? source)
        => source = new SqliteProductUnitSource(writer, BaseCurrency);

    /// <summary>Attaches the product editor's lot-batch slice, composed over the shared lot reader.</summary>
    private void AttachProductBatchSlice(ProductsViewModel page)
        => page.AttachBatchSlice(ProductBatchSlice.Reader(ExpiryList, InterfaceLanguages, FormatterNow));

    /// <summary>Attaches the product editor's serial slice, composed over the shared unit reader.</summary>
    private void AttachProductSerialSlice(ProductsViewModel page)
        => page.AttachSerialSlice(ProductSerialSlice.Reader(SerialList, InterfaceLanguages, FormatterNow));

    /// <summary>Attaches the edit page's group-prices table: the retail anchor first, then every active group ordered by name, each carrying its reason and the group's discount.</summary>
    private void AttachProductGroupPrices(ProductsViewModel page)
        => page.AttachGroupPrices(productUid =>
        {
            // The retail anchor leads the lines.
            var retail = GroupPrices.PriceFor(Guid.Empty, productUid);
            // The retail line always comes first with Guid.Empty as its group uid and no discount,
            // followed by active groups sorted by name ignoring case in the current culture.
            return new[]
            {
                new ProductGroupPriceLine(Guid.Empty,
                    InterfaceLanguages.Text(ProductsPageStringKeys.GroupRetailName),
                    retail.Price,
                    ProductGroupPriceReason.Retail,
                    null),
            }.Concat(CustomerGroups.List()
                .Where(group => !group.IsArchived)
                .OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(group =>
                {
                    // Each group is priced separately for the product, so one product costs one
                    // price read per active group plus the retail read.
                    var price = GroupPrices.PriceFor(group.Uid, productUid);
                    // Held at minimum wins over the price source as the shown reason; an
                    // unrecognised source falls back to the retail reason.
                    return new ProductGroupPriceLine(group.Uid, group.Name, price.Price,
                        price.HeldAtMinimum
                            ? ProductGroupPriceReason.HeldAtMinimum
                            : price.Source switch
                            {
                                GroupPriceSource.SetForGroup => ProductGroupPriceReason.SetForGroup,
                                GroupPriceSource.GroupPercentage => ProductGroupPriceReason.GroupPercentage,
                                _ => ProductGroupPriceReason.Retail,
                            },
                        group.DiscountScaledPercentage == 0 ? null
                            : group.DiscountScaledPercentage / 1_000000m);
                }))
                .ToList();
        });

    /// <summary>The units a supplier's agreed cost can be stated in for a product: its own unit, then each bought pack level,
    /// each with the base units one of it holds; none for an unknown product or unit.</summary>
    private IReadOnlyList<CostUnitChoice> CostUnitsOf(Guid productUid)
    {
        if (Products.Find(productUid) is not { } product || Units.Find(product.UnitCode) is not { } definition) return [];
        var unit = definition.ToUnit(Units.Find);
        var choices = new List<CostUnitChoice> { new(definition.Name.Length > 0 ? definition.Name : definition.Code, unit.FactorToBase, null) };
        foreach (var pack in PackLevels.ForProduct(productUid).Where(level => level.IsBought))
            if (TalroVia.Domain.Catalog.PackLevel.TryGetRootFactor(pack.Factor, unit, out var root))
                choices.Add(new(Units.Find(pack.UnitCode)?.Name is { Length: > 0 } name ? name : pack.UnitCode, root, pack.Uid));
        return choices;
    }

    /// <summary>Attaches the page's supplier-links tab and the supplier editor its linked-set actions complete their drafts in.</summary>
    private void AttachProductSupplierTab(ProductsViewModel page)
    {
        page.AttachProductSuppliers(new ProductSuppliersTabViewModel(
            InterfaceLanguages,
            FormatterNow(),
            ProductSuppliers,
            Permissions,
            Notifier,
            () => BusinessCalendar().DayOf(Clock.Effective),
            CostUnitsOf,
            () => page.IsWriteAllowed));
        // The supplier editor over the signed-in session, the business-time clock and the shared formatter.
        page.AttachSupplierPanel(new Presentation.Suppliers.SupplierEditorViewModel(
            administration: Procurement.Administration,
            money: null,
            localiser: InterfaceLanguages,
            formatter: FormatterNow(),
            currency: BaseCurrency,
            actor: () => Permissions.UserUid is { } userUid
                ? Permissions.BeginActionAs() : null,
            now: () => Clock.Effective,
            notifier: Notifier,
            writeOwnership: WriteOwnership));
    }

    /// <summary>Attaches the list's table export, granted by the list's export permission.</summary>
    private void AttachProductListExport(ProductListViewModel list)
        => list.AttachExport(TableExporter(ProductListViewModel.ExportPermission));

    /// <summary>Attaches the list selection's Print labels command, present only when the labels page can be navigated to.</summary>
    private void AttachProductListLabels(ProductListViewModel list)
    {
        // Checked once when the list is wired: if the labels page cannot be opened then, the
        // command is never attached.
        if (!ComposeShell().CanNavigateTo(NavigationDestination.ProductsBarcodeLabels)) return;
        list.AttachPrintLabels(
            () => InterfaceLanguages.Text(BarcodeLabelsWrapUpStringKeys.ListPrintLabels),
            productUids => RouteToBarcodeLabels(BarcodeLabelsIntent.Products(productUids)));
    }

    /// <summary>Reveals the list page's own Edit in bulk action, only where the bulk edit page can be opened.</summary>
    private void AttachProductListBulkEdit(ProductListViewModel list)
    {
        // Checked once at wiring time, like the labels command.
        if (!CanOpenBulkEdit()) return;
        list.AttachEditInBulk(
            () => InterfaceLanguages.Text(BulkEditEntryStringKeys.List),
            productUids => RouteToBulkEdit(BulkEditIntent.Products(productUids)));
    }

    /// <summary>Attaches the product list's library additions: filtering by an import and the tidy preview and apply.</summary>
    private void AttachProductListLibrary(ProductListViewModel list)
    {
        list.AttachImportFilter(ReadImportFilterAsync);
        list.AttachTidy(new ProductTidyServices(PreviewTidyAsync, ApplyTidyAsync, Notifier));
    }

    /// <summary>The longest edge, in pixels, a product list row's picture is drawn at.</summary>
    private const int ListPictureEdge = 96;

    /// <summary>A product's stored picture: the bytes held on its row, else the picture its hash names; null when it has none.</summary>
    private byte[]? PictureOf(TalroVia.Domain.Catalog.Product product)
        => product.Image is { Length: > 0 } inline ? inline
            : string.IsNullOrEmpty(product.ImageHash) ? null
            : ProductImageStore.Find(product.ImageHash)?.Bytes;

    /// <summary>Draws the resolved pictures into bitmaps for the list view, one bitmap per distinct stored picture however many products share it.</summary>
    private Dictionary<Guid, Bitmap> PicturesDrawn(IReadOnlyList<Guid> uids)
    {
        var drawn = new Dictionary<Guid, Bitmap>();
        // Nothing to draw for an empty request, so the product store is not queried at all.
        if (uids.Count == 0) return drawn;
        var products = Products.FindMany(uids.Distinct().ToArray());
        var held = new Dictionary<Guid, byte[]>();
        foreach (var product in products)
            if (PictureOf(product) is { } own) held[product.Uid] = own;
        // A variant without a picture of its own draws its parent's.
        var parents = products
            .Where(product => !held.ContainsKey(product.Uid) && product.ParentUid is not null)
            .ToDictionary(product => product.Uid, product => product.ParentUid!.Value);
        if (parents.Count > 0)
        {
            var parentPictures = new Dictionary<Guid, byte[]>();
            foreach (var parent in Products.FindMany(parents.Values.Distinct().ToArray()))
                if (PictureOf(parent) is { } picture) parentPictures[parent.Uid] = picture;
            // A parent with no picture leaves the variant absent, so the list shows no picture for it.
            foreach (var (uid, parent) in parents)
                if (parentPictures.TryGetValue(parent, out var picture)) held[uid] = picture;
        }
        // One bitmap per distinct stored picture: several products can share one picture instance, so they share one decoded bitmap.
        var drawnByPicture = new Dictionary<byte[], Bitmap?>(ReferenceEqualityComparer.Instance);
        foreach (var (productUid, normalized) in held)
        {
            // A failed draw is cached as null too, so a picture that cannot be decoded is tried
            // once and not once per product sharing it.
            if (!drawnByPicture.TryGetValue(normalized, out var prepared))
            {
                prepared = PictureRenderer.Draw(normalized, ListPictureEdge);
                drawnByPicture[normalized] = prepared;
            }
            // Products whose picture could not be drawn are left out of the result rather than
            // mapped to null.
            if (prepared is not null) drawn[productUid] = prepared;
        }
        return drawn;
    }

    /// <summary>Routes the products intent to its target page: remembers the intent in the shell transport and navigates there; the page takes it on arrival. Returns false when the navigation is refused.</summary>
    internal bool RouteToProductsPage(ProductsIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // The intent is stored before navigating because the target page takes it while composing,
        // which happens inside NavigateTo.
        pendingProductsIntent = intent;
        if (ComposeShell().NavigateTo(intent.Target)) return true;
        // A refused navigation clears the intent so a later visit to that page does not pick up a
        // stale request.
        pendingProductsIntent = null;
        return false;
    }

    /// <summary>Takes the pending products intent for the page now composing, once; any other target leaves it waiting.</summary>
    private ProductsIntent? TakeProductsIntent(NavigationDestination page)
    {
        // An intent for another page stays pending; only the matching page consumes it, and only
        // once.
        if (pendingProductsIntent is not { } intent || intent.Target != page) return null;
        pendingProductsIntent = null;
        return intent;
    }

    /// <summary>The host's one tax-rate gateway.</summary>
    public IProductTaxRates ProductTaxRates => productTaxRates;

    /// <summary>Creates the gateway with the host's clock seconds, the network state, the tax settings permission check, the sales tax group creation and the start of sales tax charging.</summary>
    private ProductTaxRates CreateProductTaxRates()
        => new ProductTaxRates(
            effectiveNow: () => Clock.Effective.ToUnixTimeSeconds(),
            shopDeclaredRegistered: IsTaxRegistered,
            canManageTax: () => Permissions.UserUid is not null && Permissions.BeginAction().Has(TalroVia.Application.Security.Permissions.SettingsTax),
            ensure: (percent, cancellationToken) => Task.Run(
                () => EnsureSalesTaxGroup.InvokeAsync(Permissions.BeginActionAs(), percent, cancellationToken),
                cancellationToken),
            startCharging: StartChargingSalesTaxAsync);
}
