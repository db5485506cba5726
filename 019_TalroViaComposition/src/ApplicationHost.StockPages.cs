using TalroVia.Application.Catalog;
using TalroVia.Application.Features.Variants;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Presentation.Invoicing;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>The branch's locations a stock-adjustment batch may be recorded at, the settling location first.</summary>
    private IReadOnlyList<AdjustmentLocationChoice> AdjustmentLocations()
    {
        var branch = Locations.ListOf(BranchUid);
        // The settling location is the branch location with the lowest Uid, picked before any
        // filtering. If that location is inactive, archived or in transit, it is not offered, and
        // the list simply starts with the first remaining name.
        var settling = branch.OrderBy(location => location.Uid).FirstOrDefault()?.Uid;

        List<AdjustmentLocationChoice> choices = [];
        // Only active, unarchived locations that are not in transit are offered. Sorting on `Uid != settling`
        // puts false before true, so the settling location comes first and the rest follow by
        // name, ignoring case in the current culture.
        choices.AddRange(branch.Where(location => location.IsActive && !location.IsArchived && location.Kind != (int)LocationKind.InTransit)
            .OrderBy(location => location.Uid != settling)
            .ThenBy(location => location.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(location => new AdjustmentLocationChoice(location.Uid, location.Name)));
        // An empty list comes back when the branch has no eligible location.
        return choices.AsReadOnly();
    }

    /// <summary>Table export for the On-Hand Report.</summary>
    private void AttachStockOnHandExport(StockOnHandViewModel model)
        => model.AttachExport(TableExporter(StockOnHandViewModel.ExportPermission));

    /// <summary>The On-Hand Report screen: opens the product its arrival intent names and the chip a stock alert asks for.</summary>
    private StockOnHandView ComposeStockOnHandScreen(ReportIntent alert)
    {
        // The intent is taken as the screen is composed, so it is used once. An intent aimed at a
        // different page stays pending for that page.
        var intent = TakeStockIntent(NavigationDestination.StockOnHand);
        var model = new StockOnHandViewModel(InterfaceLanguages, FormatterNow(),
            StockPages.List, StockPages.Movements, StockPages.BelowZero,
            () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
            () => BusinessCalendar().DayOf(Clock.Effective),
            FirstDayOfWeek,
            new StockPageLinks(RouteToStockPage,
                destination => ComposeShell().CanNavigateTo(destination),
                RouteToSale, RouteToProduct),
            productUid => StockNames.Products([productUid]).TryGetValue(productUid, out var name) ? name : null,
            PackStock, Notifier);
        AttachStockOnHandExport(model);
        // The product is opened and the chip chosen before loading starts, so the first load
        // already reflects them.
        if (intent is { Kind: StockIntentKind.ShowProduct, ProductUid: { } openedUid }) model.OpenProduct(openedUid);
        // Only the three known alert ids pick a chip. Any other id, including a missing one,
        // leaves the default list.
        StockListChip? chip = alert.AlertId switch
        {
            "low_stock" => StockListChip.Low,
            "out_of_stock" => StockListChip.Out,
            "negative_stock" => StockListChip.BelowZero,
            _ => null,
        };
        if (chip is { } shown) model.ShowChip(shown);
        // The load is started without waiting, so the view is returned at once and fills in when
        // the load finishes.
        model.LoadAsync();
        return new StockOnHandView(model);
    }

    /// <summary>The Adjustments page: the list, the correction editor, a document and its void; an
    /// inventory intent opens a prefilled correction or a document.</summary>
    private void ComposeStockAdjustmentsScreen(NavigationDestination destination, ref Avalonia.Controls.Control? screen)
    {
        if (destination != NavigationDestination.StockAdjustments) return;
        var services = new AdjustmentPageServices(StockPages.Adjustments, AdjustmentDocument, AdjustmentLines,
            CreateAdjustment(), VoidAdjustment, ProductSearch, approvals, Permissions, AdjustmentLocations, RouteToStockPage,
            () => Ids.NewId(), () => BusinessCalendar().DayOf(Clock.Effective), BaseCurrency,
            EditionFeatures.Has(Feature.LotTracking), EditionFeatures.Has(Feature.SerialNumberTracking),
            PackStock, ProductPicking, AdjustmentFirstDayOfWeek, ParentVariants, ValueAdjustment,
            LibraryPickingFor(LibraryDocument.Adjustment));
        var page = new AdjustmentsPageViewModel(InterfaceLanguages, FormatterNow(), services,
            UseStockApprovals(new PageApprovals()), TakeStockIntent(destination), Notifier, DraftLeave);
        AttachStockAdjustmentBulkEdit(page.BulkEdit);
        _ = page.LoadAsync();
        screen = new AdjustmentsPageView { DataContext = page };
    }

    /// <summary>The Re-order List: the products below their levels, the levels panel and
    /// Create orders, which drafts purchase orders.</summary>
    private void ComposeStockReorderScreen(NavigationDestination destination, ref Avalonia.Controls.Control? screen)
    {
        if (destination != NavigationDestination.StockReorder) return;
        RefreshScanInput();
        var formatter = FormatterNow();
        var levels = new ReorderLevelsViewModel(InterfaceLanguages, formatter, BulkLevels, StockPages.List, Permissions,
            WriteOwnership, scanInput);
        // No page raises a set-levels intent for a product off the list, so the resolver finds none.
        var page = new ReorderPageViewModel(InterfaceLanguages, formatter, ReorderList, levels, Permissions, Permissions,
            RouteToStockPage, () => BusinessCalendar().DayOf(Clock.Effective), _ => null, WriteOwnership, PackStock,
            Notifier, DraftLeave);
        page.AttachOrders(CreateOrdersFromReorder, RouteToPurchasesPage, target => ComposeShell().CanNavigateTo(target),
            () => Ids.NewId());
        page.AttachExport(TableExporter(ReorderPageViewModel.ExportPermission));
        page.Take(TakeStockIntent(destination));
        _ = page.LoadAsync();
        screen = new ReorderPageView { DataContext = page };
    }

    /// <summary>Travels to the sale history with the given sale pending to open.</summary>
    internal bool RouteToSale(Guid saleUid)
    {
        // The pending sale is set before navigating because the sales history page reads it while
        // it is composed during `NavigateTo`. If navigation is refused, it is cleared so a later,
        // unrelated visit does not open it.
        pendingSaleUid = saleUid;
        if (ComposeShell().NavigateTo(NavigationDestination.SalesHistory)) return true;
        pendingSaleUid = null;
        return false;
    }

    /// <summary>Travels to the products page with the given product pending to open (none for an empty id).</summary>
    internal bool RouteToProduct(Guid productUid)
    {
        // An empty id navigates without a pending product, so the page opens with nothing
        // selected. As with sales, the value is cleared when navigation fails.
        pendingProductUid = productUid != Guid.Empty ? productUid : null;
        if (ComposeShell().NavigateTo(NavigationDestination.ProductsProducts)) return true;
        pendingProductUid = null;
        return false;
    }

    /// <summary>Hands over the pending sale once.</summary>
    private Guid? TakePendingSale()
    {
        // Reading and clearing together means a second call returns null, so revisiting the page
        // does not reopen the same sale.
        var saleUid = pendingSaleUid;
        pendingSaleUid = null;
        return saleUid;
    }

    /// <summary>Hands over the pending product once.</summary>
    private Guid? TakePendingProduct()
    {
        var productUid = pendingProductUid;
        pendingProductUid = null;
        return productUid;
    }

    /// <summary>The stock pages' read models: the On-Hand Report, the ledger, position reads.</summary>
    public StockPageQueries StockPages { get; private set; } = null!;

    /// <summary>The product-name directory the stock pages share.</summary>
    internal IStockNameDirectory StockNames { get; private set; } = null!;

    /// <summary>The On-Hand/Below-Zero list source, shared by the page queries and the reorder list.</summary>
    internal IStockListSource StockListSource { get; private set; } = null!;

    /// <summary>The Expiry page's source.</summary>
    private void ConstructStockPageExpiry()
        => ExpiryList = new ViewExpiryListOperation(
            new SqliteExpiryListSource(writer, Units, BaseCurrency),
            () => BusinessCalendar().DayOf(Clock.Effective),
            audit, BranchUid, RegisterUid, searchCatalogueHost);

    /// <summary>One serial unit's history card.</summary>
    public ViewSerialUnitHistoryOperation SerialUnitHistory { get; private set; } = null!;

    /// <summary>Moves a device to or from its supplier.</summary>
    public DeviceSupplierMoveOperation DeviceSupplier { get; private set; } = null!;

    /// <summary>The Serial Numbers page, the per-unit card, the Check Device worksheet and the device operations.</summary>
    private void ConstructStockPageSerials(BranchRoleSource branchRole)
    {
        var serialListSource = new SqliteSerialListSource(writer, BaseCurrency);
        var units = new SqliteSerialStore(writer, Clock, BaseCurrency);
        SerialList = new ViewSerialListOperation(serialListSource, audit, BranchUid, RegisterUid, searchCatalogueHost,
            BusinessCountryOf);
        SerialUnitHistory = new ViewSerialUnitHistoryOperation(
            units,
            serialListSource,
            units,
            StockLedger, StockNames, audit, BranchUid, RegisterUid);
        // One country delegate is shared by the check, installed-on and viewer operations, so they
        // all read devices under the same country's rules.
        Func<string> serialDeviceFormat = BusinessCountryOf;
        DeviceCheck = new CheckDeviceOperation(units, StockedProducts, DeviceUnits, audit, BranchUid, RegisterUid,
            serialDeviceFormat, branchRole, DeviceWarrantyJudge());
        DeviceInstalledOn = new SetDeviceInstalledOnOperation(units, units, StockedProducts, DeviceUnits, audit,
            BranchUid, RegisterUid, serialDeviceFormat, branchRole, DeviceWarrantyJudge());
        DeviceSupplier = new DeviceSupplierMoveOperation(units, DeviceUnits, StockNames, audit,
            BranchUid, RegisterUid, branchRole);
        DeviceViewer = new ViewDeviceOperation(new SqliteDeviceViewSource(writer, units, BaseCurrency),
            audit, BranchUid, RegisterUid, serialDeviceFormat);
        DeviceVariant = new ChangeDeviceVariantOperation(units, AdjustmentWriter, audit, BranchUid, RegisterUid, branchRole);
        DeviceCost = new CorrectDeviceCostOperation(units, AdjustmentWriter, audit, BranchUid, RegisterUid, branchRole);
        DeviceVariantChoices = new SqliteDeviceVariantChoices(writer);
    }

    /// <summary>The Re-order List worksheet and its Create-Orders action, plus the batch level save.</summary>
    private void ConstructStockPageReorder(BranchRoleSource branchRole)
    {
        ReorderList = new ViewReorderListOperation(
            StockListSource, StockNames, ProductSuppliers.Store, OpenOrders, SellableLocationUid,
            audit, BranchUid, RegisterUid, searchCatalogueHost);
        // The bulk level save needs the reorder store to also be a batch writer. Wiring fails
        // here, at startup, rather than on the first bulk save.
        BulkLevels = new SetLevelsInBulkOperation(StockedProducts, ReorderLevels,
            ReorderLevels as IReplenishmentBatchWriter
                ?? throw new InvalidOperationException(
                    "A Reorder build's replenishment store must write levels in bulk (FEAT-INV-026)."),
            audit, BranchUid, RegisterUid, branchRole);
        CreateOrdersFromReorder = new CreateOrdersFromReorderOperation(
            StockedProducts, ProductSuppliers.Store, PurchaseOrderReads, Purchasing.SaveDraft,
            audit, BaseCurrency, BranchUid, RegisterUid);
    }

    /// <summary>The variant-distribution "rest out of main stock" planner and earlier-split publisher, plus the two variant pages.</summary>
    private void ConstructVariantDistribution(BranchRoleSource branchRole)
    {
        PublishEarlierVariantSplits = new PublishEarlierVariantSplitsOperation(
            AdjustmentWriter, audit, BranchUid, RegisterUid, branchRole);
        AdjustRestOut = new AdjustMainStockOut(
            Adjustments, approvals, Permissions, BaseCurrency,
            request => AdjustmentValuation.ValueScaledUnits(StockedProducts, StockPositions, request, BaseCurrency));
        ParentStock = new ViewParentStockOperation(
            Products, Units, (IParentStockSource)StockLedger, BatchRecords, BatchPositions, SerialRecords, StockNames,
            audit, BranchUid, RegisterUid);
        DistributeVariantStock = new DistributeVariantStockOperation(
            Products, Units, AdjustmentWriter, audit, BranchUid, RegisterUid, branchRole);
    }

    /// <summary>The product-supplier links: their store, their reads and the operations over them.</summary>
    private void ConstructProductSuppliers(IIdGenerator ids, Func<TimeConfidence> confidence, BranchRoleSource branchRole)
    {
        var store = new SqliteProductSupplierStore(writer, Clock, confidence, DeviceOrdinal, BaseCurrency);
        var reads = new SqliteProductSupplierReads(writer, BaseCurrency);
        ProductSuppliers = new ProductSupplierOperations(Products, Units, PackLevels, Suppliers, store, reads, ids,
            audit, BranchUid, RegisterUid, branchRole);
    }

    /// <summary>The stock pages' shared sources and queries.</summary>
    private void ConstructStockPages(BranchRoleSource branchRole)
    {
        // The name directory and list source must be assigned before the page constructors below,
        // which take them as arguments. Moving these lines after those calls would pass null.
        StockNames = new SqliteStockNameDirectory(writer);
        StockListSource = new SqliteStockListSource(writer, Units, BaseCurrency);
        StockPages = new StockPageQueries(StockListSource,
            new SqliteAdjustmentListSource(writer, BaseCurrency), StockNames, StockLedger, StockPositions,
            new SqliteNegativePositionQuery(writer), StockedProducts,
            () => BusinessCalendar().DayOf(Clock.Effective),
            EditionFeatures.Has(Feature.ExpiryTracking), EditionFeatures.Has(Feature.SerialTracking),
            audit, BranchUid, RegisterUid, searchCatalogueHost);
        // Expiry, serials, reorder and variant distribution are composed by the constructor after
        // the product suppliers and purchasing they read (ApplicationHost.Construction.cs).
    }

    /// <summary>Travels to the stock page the intent targets, holding the intent for that page until it is composed.</summary>
    internal bool RouteToStockPage(StockIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // The intent is held before navigating because the target page takes it during
        // composition. It is dropped when navigation is refused.
        pendingStockIntent = intent;
        if (ComposeShell().NavigateTo(intent.Target)) return true;
        pendingStockIntent = null;
        return false;
    }

    /// <summary>Hands a stock page its arrival intent once, and <b>only</b> when that page is the one asked for —
    /// never to another page that simply got composed.</summary>
    private StockIntent? TakeStockIntent(NavigationDestination page)
    {
        var intent = pendingStockIntent;
        // A mismatched intent is left in place rather than cleared, so composing some other page
        // first does not lose it.
        if (intent is null || intent.Target != page) return null;
        pendingStockIntent = null;
        return intent;
    }

    /// <summary>Adopts the stock pages' approval ticket and gives its gate the interface localiser.</summary>
    internal PageApprovals UseStockApprovals(PageApprovals approvals)
    {
        ArgumentNullException.ThrowIfNull(approvals);
        stockApprovals = approvals;
        // The localiser is supplied as a lambda, so the gate sees the interface language in effect
        // when it runs, not the one at adoption.
        approvals.Gate.WarmLocaliser = () => InterfaceLanguages;
        return approvals;
    }

    /// <summary>The in-app update flow: bound to the updates screen, its background check and the passive banner by the shell.</summary>
    public UpdateCoordinator UpdateFlow { get; private set; } = null!;

    /// <summary>Prepares the update screen: its formatter and its link to the backups screen, which the page cannot reach itself.</summary>
    private UpdateViewModel PrepareUpdateScreen(UpdateViewModel screen, ValueFormatter formatter)
    {
        // The formatter is applied before the backups link is attached, so the screen has what it
        // needs to format values.
        screen.UseFormatter(formatter);
        // The shell is resolved at each call, so the check and the move use whichever shell is
        // current.
        screen.UseBackupsLink(() => ComposeShell().CanNavigateTo(NavigationDestination.SetupBackup),
            () => ComposeShell().NavigateTo(NavigationDestination.SetupBackup));
        return screen;
    }

    /// <summary>The data-folder subfolder downloaded installers are kept in.</summary>
    private const string UpdateFolderName = "updates";

    /// <summary>Wires the flow's components into a <see cref="UpdateCoordinator"/>; its permission and audit identity
    /// is the acting branch's and the signed-in user's, resolved per call.</summary>
    private void ConstructUpdateFlow()
    {
        UpdateFlow = new UpdateCoordinator(new UpdateCoordinatorPorts
        {
            Updates = Updates,
            Preferences = new FileUpdatePreferenceStore(Location.Folder),
            Notes = new FileUpdateNoteStore(Location.Folder),
            Backup = new BeforeUpdateBackupAdapter(Location, Monotonic),
            Installers = new UpdateInstallerFolderAdapter(Path.Combine(Location.Folder, UpdateFolderName)),
            ReportChecks = new LaunchUpdateReportChecks(this),
            Lifetime = new AppUpdateLifetime(),
            Actors = Permissions,
            Scheduler = Scheduler,
            HoldsInstallPermission = () => Permissions.Has(TalroVia.Application.Security.Permissions.UpdateInstall),
            Audit = audit,
            BranchUid = BranchUid,
            RegisterUid = () => RegisterUid,
            SaleIsOnScreen = () => salesCart is { IsEmpty: false },
            TillSessionIsOpen = () => OpenSessionUid() != Guid.Empty,
            InstalledVersion = SystemIdentity.AppVersion,
        }, TimeProvider.System, Diagnostics);
        // A change in the books check refreshes the report checks the update flow holds.
        booksCheck.Changed += (_, _) => UpdateFlow.RefreshReportChecks();
        updateCheckHost = new UpdateCheckHost(UpdateFlow, TimeProvider.System, Diagnostics);
        // The app's hand-over hook points at the coordinator built here. Rebuilding the flow
        // repoints it.
        Presentation.App.UpdateHandOver = UpdateFlow.HandOver;
    }

    /// <summary>Refreshes the flow from the install's current state, starts the after-update report and the periodic check.
    /// Every failure is observed, so the fire-and-forget work never leaves an unobserved task fault.</summary>
    private void StartUpdateFlow()
    {
        // Permissions are refreshed synchronously first, so the background refresh and report
        // start with the current user's rights.
        UpdateFlow.RefreshPermissions();
        // Both tasks run without being awaited. Each is observed so that a fault is logged instead
        // of going unobserved.
        ObserveUpdateWork(UpdateFlow.RefreshAsync());
        ObserveUpdateWork(UpdateFlow.BeginAfterUpdateReportAsync());
        // The periodic check starts last, after the initial refresh has been launched.
        updateCheckHost.Start();
    }

    private void StopUpdateFlow() => updateCheckHost.Stop();

    /// <summary>Observes a fire-and-forget flow task: a background task must never end in an unobserved fault.</summary>
    private void ObserveUpdateWork(Task work) => work.ContinueWith(
        task => Diagnostics.Write(LogLevel.Warning, "update.flow", "background_failed",
            LogField.Text("error", task.Exception?.GetBaseException().GetType().Name)),
        CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion
        | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    /// <summary>The audit writer that records inside the caller's transaction, stamped with this terminal.</summary>
    private InTransactionAudit WithinAudit(IIdGenerator ids)
        => new(ids, new AuditTerminal(DeviceOrdinal, SystemIdentity.AppVersion));

    /// <summary>
    /// Passing metrics marks a designer preview: the given metrics and logo switch are used and the
    /// stored design is not read. Without metrics, the logo defaults to shown.
    /// </summary>
    private InvoiceDocument ComposeInvoice(SettingScopeContext scope, FinalisedDocumentReceipt document, string? band,
        InvoiceMetrics? metrics = null, bool? showLogo = null, InvoiceBuyer? sampleBuyer = null)
    {
        var design = metrics ?? InvoiceMetrics.Standard;
        var drawLogo = showLogo ?? true;
        // `ref` lets the settings read overwrite both defaults only when the edition offers the
        // layout picker.
        if (metrics is null) ReadInvoiceDesign(scope, ref design, ref drawLogo);
        var business = ReceiptCompositionNow(scope);
        var profile = BusinessProfiles.Read();
        // A customer sale's buyer block is rendered from the customer the finalised document names;
        // a walk-in customer, or one no longer found, yields no buyer.
        var genericBuyer = sampleBuyer;
        // An empty DocumentUid marks the sample invoice. It uses the supplied sample buyer and
        // never looks up a customer.
        if (genericBuyer is null && document.DocumentUid != Guid.Empty)
        {
            // The id is tried as a sale first, then as a return. If neither is found, the result
            // is Guid.Empty and there is no buyer.
            var customerUid = SaleHistory.Find(document.DocumentUid)?.Summary.CustomerUid
                ?? ReturnDocuments.Find(document.DocumentUid)?.CustomerUid ?? Guid.Empty;
            if (customerUid != Guid.Empty)
            {
                var customer = Customers.Find(customerUid);
                if (customer is not null && !customer.IsWalkIn)
                {
                    var taxpayerId = customer.PrimaryPhone?.Typed ?? string.Empty;
                    genericBuyer = new InvoiceBuyer(
                        taxpayerId,
                        customer.Addresses.Count == 0 ? string.Empty : string.Join(", ",
                            new[] { customer.Addresses[0].Line, customer.Addresses[0].Area, customer.Addresses[0].City }
                                .Select(part => part.Trim()).Where(part => part.Length > 0)),
                        customer.Ntn);
                }
            }
        }

        var trainingBand = IsTrainingSession
            ? InterfaceLanguages.Text(TrainingStringKeys.ReceiptBand) : null;
        // Empty or null parts are skipped, so band "COPY" in a training session gives "COPY  ·  "
        // followed by the training text. With neither part present, the string is empty and no
        // band is passed.
        var spelledBand = string.Join("  ·  ", new[] { band, trainingBand }.Where(part => part is { Length: > 0 }));
        return InvoiceComposer.Compose(business.Languages.Primary, business.Formats, document,
            new InvoiceSeller(business.BusinessName, profile?.Address ?? string.Empty,
                profile?.City ?? string.Empty, profile?.Phone ?? string.Empty, profile?.Email ?? string.Empty,
                profile?.Website ?? string.Empty, drawLogo
                    ? InvoiceImageRenderer.DecodeLogo(profile?.Logo ?? ReadOnlyMemory<byte>.Empty)
                    : null,
                business.Styling?.DrugLicence, business.Styling?.TaxCountry,
                business.Styling?.NationalTaxNumber ?? string.Empty, business.Styling?.SalesTaxNumber ?? string.Empty),
            genericBuyer, spelledBand.Length > 0 ? spelledBand : null,
            business.ShowsBatch, business.SpellsTotal,
            id => document.DocumentUid == Guid.Empty
                ? SampleWarrantyOf(document)
                : SaleWarranty.ForSale(id),
            id => document.DocumentUid == Guid.Empty
                ? SampleUnitFactsOf(document, Settings.Effective(SettingsCatalog.BusinessCountry, ref scope).Value, "")
                : SaleUnitFacts.ForSale(id),
            Settings.Effective(SettingsCatalog.ReceiptDesignMrpSavings, ref scope).Value,
            Settings.Effective(SettingsCatalog.ReceiptDesignDrugLicence, ref scope).Value,
            business.Styling?.Design.ShowTaxNumbers ?? true,
            business.Styling?.UnitName) with { Metrics = design };
    }

    /// <summary>The invoice design's effective layout and logo switch at the document's scope,
    /// read only where the edition offers the layout picker.</summary>
    private void ReadInvoiceDesign(SettingScopeContext scope, ref InvoiceMetrics design, ref bool showLogo)
    {
        // Editions without the picker keep the standard metrics and a shown logo.
        if (!EditionFeatures.Has(Feature.InvoiceLayoutPicker)) return;
        design = InvoiceDesigns.Of(
            Settings.Effective(SettingsCatalog.InvoiceDesign, ref scope).Value);
        showLogo = Settings.Effective(SettingsCatalog.InvoiceShowLogo, ref scope).Value;
    }

    /// <summary>The designer's re-render: the sample sale drawn at the given metrics and logo switch.</summary>
    private InvoicePreview DrawSampleInvoice(SettingScopeContext scope, InvoiceMetrics metrics, bool? showLogo)
    {
        // The sample sale has an empty DocumentUid, so composing it takes the sample warranty and
        // unit-fact paths instead of real sale lookups.
        var (sample, sampleBuyer) = SampleInvoice(scope);
        return new InvoicePreview(
            InvoiceImageRenderer.RenderJpeg(ComposeInvoice(scope, sample, null, metrics, showLogo,
                sampleBuyer), true), sample.Lines.Count);
    }
}
