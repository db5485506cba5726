/*
 * Builds the stock transfer and batch screens, the invoice and voucher documents, trade-in
 * handling, variant operations, alerts and serial device units for the application host. Each
 * Compose, Use, Construct or Attach method builds concrete stores and operations from the host's
 * shared writer, clock, settings, permissions and branch and register identifiers. It then either
 * assigns them to host members or hands them back through ref parameters. Many values go in as
 * lambdas, so settings, permissions and the business day are read when used, not when composed.
 * Order matters: Variants must exist before the variant operations, and ComposeUnits must run
 * before anything reads Serials, DeviceUnits or deviceUnitWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Adapters.Hardware.Invoice;
using TalroVia.Adapters.Hardware.StoreCreditVoucher;
using TalroVia.Application.Alerts;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Customers;
using TalroVia.Application.Features.Variants;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Alerts;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Leaves the ref screen untouched unless the destination is StockTransfers, so a caller can
    /// offer the same screen slot to several composers and only the matching one fills it.
    /// </summary>
    private void ComposeStockTransfersScreen(TalroVia.Presentation.Navigation.NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.StockTransfers)
        {
            return;
        }

        // SendNow and Dispatch both map to ApproveAndDispatchAsync, so the two page actions run
        // the same approve-then-dispatch path.
        var transfers = new TransferPageOperations(
            List: ViewTransfers.InvokeAsync,
            Create: CreateTransfer.InvokeAsync,
            Amend: AmendTransfer.InvokeAsync,
            Cancel: CancelTransfer.InvokeAsync,
            Approve: ApproveTransfer.InvokeAsync,
            SendNow: ApproveAndDispatchAsync,
            Dispatch: ApproveAndDispatchAsync,
            Receive: ReceiveTransfer.InvokeAsync);
        // Today and DayOf call BusinessCalendar() on every read, so the day follows the calendar
        // and Clock.Effective at the time the page asks, not at composition.
        var reads = new TransferPageReads(
            Places: () => Locations.ListOf(BranchUid),
            Names: ProductNames,
            Products: StockedProducts,
            Batches: BatchRecords,
            BatchesAt: BatchesAtPlace,
            Preview: PreviewTransferApproval,
            NameOf: DisplayNameOf,
            Today: () => BusinessCalendar().DayOf(Clock.Effective),
            DayOf: instant => BusinessCalendar().DayOf(instant),
            PackStock: PackStock,
            Picking: ProductPicking,
            Serials: SerialRecords,
            OnHandAt: OnHandAtPlace);
        // An unknown place or serial gives an empty string instead of failing. Values print only
        // while the current user holds ProductViewCost, which is checked on each call.
        var notePdf = new TransferNotePdf(
            InterfaceLanguages,
            FormatterNow(),
            BatchRecords,
            placeName: uid => Locations.Find(uid)?.Name ?? string.Empty,
            shopName: () => PrintedBusinessNameOf(BusinessProfiles.Read()),
            showsValue: () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductViewCost),
            currency: BaseCurrency,
            serialNoOf: serialUid => SerialRecords.Find(serialUid)?.SerialNo ?? string.Empty);
        var context = new TransferPageContext(
            InterfaceLanguages,
            FormatterNow(),
            transfers,
            reads,
            Permissions,
            Permissions,
            notePdf,
            BaseCurrency,
            Notifier,
            DraftLeave);
        // Note export is tied to the InventoryTransferCreate permission through TableExporter, and
        // bulk edit is attached to the same context before the page is built on it.
        context.AttachNoteExport(TableExporter(TalroVia.Application.Security.Permissions.InventoryTransferCreate));
        AttachTransferBulkEdit(context.BulkEdit);
        var page = new TransfersPageViewModel(context, UseStockApprovals(new PageApprovals()));
        // The task from TakeAsync is not awaited, so the view is assigned while the stock intent
        // for this destination is still being taken.
        page.TakeAsync(TakeStockIntent(destination));
        screen = new TalroVia.Presentation.Views.TransfersPageView { DataContext = page };
    }

    /// <summary>
    /// Like the transfers composer, this returns without touching screen unless the destination is
    /// StockBatches.
    /// </summary>
    private void ComposeStockBatchesScreen(TalroVia.Presentation.Navigation.NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.StockBatches)
        {
            return;
        }

        var page = new BatchesPageViewModel(
            InterfaceLanguages,
            FormatterNow(),
            ExpiryList,
            TraceBatch,
            Permissions,
            () => BusinessCalendar().DayOf(Clock.Effective),
            DisplayNameOf,
            RouteToStockPage,
            () => ComposeShell().NavigateTo(NavigationDestination.ProductsProducts),
            TakeStockIntent(destination),
            ExpirySettingsPanel(),
            () => WriteOwnership.Read().ThisTerminalOriginates,
            Notifier,
            DraftLeave,
            PackStock);
        // StartAsync runs without being awaited, so the view gets its DataContext before loading
        // finishes.
        page.StartAsync();
        screen = new TalroVia.Presentation.Views.BatchesPageView { DataContext = page };
    }

    private void UseInvoices(
        HostCompletionDocuments documents,
        TalroVia.Application.Settings.SettingScopeContext scope)
    {
        // The invoice is composed per receipt, so settings changes apply to the next invoice
        // without recomposing.
        documents.UseInvoices((receipt, band) => ComposeInvoice(scope, receipt, band));
        // The folder is also read through a lambda, so a changed InvoiceSaveFolder setting takes
        // effect on the next save.
        documents.UseInvoiceFolder(() => Settings.Effective(SettingsCatalog.InvoiceSaveFolder, scope).Value);
    }

    private void UseStoreCreditVoucher(
        HostCompletionDocuments documents,
        TalroVia.Application.Settings.SettingScopeContext scope)
    {
        // Called per receipt: a receipt without a Voucher yields null, meaning no voucher pages
        // are produced for it.
        documents.UseVoucherPages(receipt =>
        {
            if (receipt.Voucher is null)
            {
                return null;
            }

            var composition = ReceiptCompositionNow(scope, null);
            var profile = BusinessProfiles.Read();
            // Address and City are trimmed and blank parts are dropped before joining. For
            // example, Address "A " with City "" gives "A", and Address "A" with City "B" gives
            // "A, B".
            var branchLines = new[] { profile?.Address, profile?.City }
                .Select(part => (part ?? string.Empty).Trim())
                .Where(part => part.Length > 0);
            var sheet = StoreCreditVoucherComposer.Sheet(
                composition.Languages.Primary,
                composition.Formats,
                receipt,
                composition.BusinessName,
                string.Join(", ", branchLines),
                profile?.Phone ?? string.Empty);
            // A null sheet from the composer passes through as null. Otherwise the paginated pages
            // come paired with the sheet's heading.
            return sheet is null
                ? null
                : (StoreCreditVoucherLayout.Paginate(sheet, BrarivanLogo()), sheet.Heading);
        });
    }

    /// <summary>
    /// Replaces the caller's store with a SQLite store on the host's writer, base currency and
    /// clock.
    /// </summary>
    private void ComposeStoreCredits(ref Application.Customers.IStoreCreditStore store)
    {
        store = new SqliteStoreCreditStore(writer, BaseCurrency, clock);
    }

    /// <summary>Whether this edition takes trade-ins at all.</summary>
    private static bool HasTradeInEdition => TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.TradeIn);

    /// <summary>Whether the shop buys devices from its customers (the Buy from customers setting).</summary>
    private bool BuysFromCustomers =>
        Settings.Effective(SettingsCatalog.BuyFromCustomers, new SettingScopeContext(BranchUid, RegisterUid, null)).Value;

    /// <summary>The trade-in limit as the settings read now, so a changed limit applies to the next trade-in.</summary>
    private TradeInLimit TradeInLimitNow() =>
        TradeInLimit.Over(Settings, new SettingScopeContext(BranchUid, RegisterUid, null), BaseCurrency);

    /// <summary>The trade-in tender's name on the payment, in the interface language.</summary>
    private string TradeInTenderName() =>
        InterfaceLanguages.Text(TalroVia.Presentation.Localisation.PaymentStringKeys.MethodTradeIn);

    /// <summary>Asks a manager to approve a trade-in over the limit; the prompt closes whatever the answer.</summary>
    private async Task<ApprovalOutcome> AuthoriseTradeInAsync(
        SalesViewModel screen, UserActor actor, TradeInApprovalDetails details, CancellationToken cancellationToken)
    {
        var formatter = FormatterNow();
        // ConfigureAwait(true) resumes on the captured context, so CloseApproval runs back where
        // the request was made, which is the screen's context.
        var outcome = await approvals.RequestAsync(
            actor, TradeInApprovals.For(details, money => SalesText.Amount(formatter, money)), cancellationToken)
            .ConfigureAwait(true);
        screen.CloseApproval();
        return outcome;
    }

    /// <summary>
    /// Voids a sale's trade-ins through the supplier payment and purchase bill services. The cast
    /// requires PurchaseBillVoids to be the SQLite service the constructor builds.
    /// </summary>
    private ISaleTradeInVoids BuildTradeInVoider() =>
        new TradeInVoids(writer, supplierPaymentService, (TalroVia.Persistence.Procurement.PurchaseBillVoidService)PurchaseBillVoids);

    /// <summary>
    /// A fresh device capture panel. The panel judges each device's price against the ceiling its
    /// host gives for that device, so no panel-wide ceiling is passed.
    /// </summary>
    private DeviceCapturePanelViewModel NewDeviceCapturePanel() =>
        new(InterfaceLanguages, FormatterNow(), Serials.CheckCodes, null!, Permissions, Permissions, new SqliteDeviceConflictSource(writer, BaseCurrency),
            BusinessCountryOf, BaseCurrency,
            uid => Products.Find(uid)?.WarrantyCovers ?? Array.Empty<TalroVia.Domain.Catalog.WarrantyCover>(),
            () => BusinessCalendar().DayOf(Clock.Effective));

    /// <summary>
    /// Assigns the method group, so each call of the resulting delegate builds a new TradeInVoids.
    /// </summary>
    private void UseTradeInVoids(ref Func<ISaleTradeInVoids> voids)
    {
        voids = BuildTradeInVoider;
    }

    /// <summary>
    /// Routes through UseTradeInVoids so there is a single place that decides the factory. The
    /// null-forgiving return depends on UseTradeInVoids always assigning.
    /// </summary>
    private Func<ISaleTradeInVoids> TradeInVoidsFactory()
    {
        Func<ISaleTradeInVoids>? voids = null;
        UseTradeInVoids(ref voids);
        return voids!;
    }

    /// <summary>
    /// The limit here is read once, when admission is composed. TradeInLimitNow, by contrast, reads
    /// the settings again on each call.
    /// </summary>
    private void UseTradeInAdmission(ref Application.Sales.ITradeInAdmission admission)
    {
        admission = new TradeInAdmission(
            TradeInLimit.Over(
                Settings,
                new SettingScopeContext(BranchUid, RegisterUid, null),
                BaseCurrency),
            new ApprovalAttestation(
                ResolvePermissions,
                ApprovalPolicyNow));
    }

    /// <summary>
    /// tradeInScanPanel is cleared first, so an edition without trade-ins leaves no panel from an
    /// earlier composition. ComposeTradeInTender reads that field, so this must run before it.
    /// </summary>
    private void ComposeTradeInModal(TalroVia.Presentation.ViewModels.SalesViewModel screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        tradeInScanPanel = null;
        if (!HasTradeInEdition)
        {
            return;
        }

        // TradeInLimitNow and FormatterNow go in as delegates, so the limit and formatting are
        // fresh for each trade-in. The approval lambda begins a new action as the current user on
        // every request.
        var services = new TalroVia.Presentation.TradeIn.TradeInServices(
            Serials.CheckTradeInCodes,
            Permissions,
            new HostTradeInCatalogue(this),
            new HostTradeInSellers(this),
            TradeInLimitNow,
            (details, cancellationToken) => AuthoriseTradeInAsync(
                screen,
                Permissions.BeginActionAs(),
                details,
                cancellationToken),
            FormatterNow);
        var panel = NewDeviceCapturePanel();
        // A held unit's link opens its page; the sale, its payment and this form stay open behind it.
        panel.OpenDeviceRequested += (_, uid) => RouteToStockPage(StockIntent.Serial(uid));
        var modal = new TalroVia.Presentation.ViewModels.TradeInModalViewModel(
            InterfaceLanguages,
            services,
            panel);
        // ComposeTradeInTender returns early when screen.TradeInModal is null, so setting it here
        // is what lets the trade-in tender appear.
        screen.TradeInModal = modal;
        // The scan panel shares the same services and modal, so scans and the modal work on one
        // trade-in form.
        tradeInScanPanel = new TalroVia.Presentation.ViewModels.TradeInScanViewModel(
            InterfaceLanguages,
            services,
            modal);
    }

    /// <summary>
    /// attach is only set when every gate passes: a scan panel exists, the edition has trade-ins,
    /// the shop buys from customers, the modal is set and the acting user holds SaleTradeIn.
    /// Otherwise attach keeps whatever value it had.
    /// </summary>
    private void ComposeTradeInTender(
        TalroVia.Presentation.ViewModels.SalesViewModel screen,
        TalroVia.Application.Sales.SalesCart cart,
        TalroVia.Application.Payments.PaymentSession session,
        ref Func<TalroVia.Presentation.ViewModels.PaymentViewModel, Task>? attach)
    {
        ArgumentNullException.ThrowIfNull(screen);
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(session);

        // The tender name is set before the gates, so the session carries the localised trade-in
        // name even when trade-ins are unavailable.
        session.TradeInTenderName = TradeInTenderName();
        var panel = tradeInScanPanel;
        if (panel is null || !HasTradeInEdition || !BuysFromCustomers || screen.TradeInModal is null)
        {
            return;
        }

        if (!Permissions.BeginActionAs().Permissions.Has(TalroVia.Application.Security.Permissions.SaleTradeIn))
        {
            return;
        }

        // The customer is copied now, so a customer changed on the cart after composition does not
        // reach the attached trade-in.
        var customerUid = cart.CustomerUid;
        var customerName = cart.CustomerDisplayName;
        // Each time a payment is attached, the branch role is read again and tradeInOnClientTill
        // records whether this till runs as a Client branch.
        attach = async payment =>
        {
            tradeInOnClientTill = await BranchRole.CurrentAsync(CancellationToken.None)
                == TalroVia.Application.Network.BranchRole.Client;
            // Guid.Empty stands for no customer, so the second argument is false when the cart has
            // no customer.
            payment.UseTradeIn(new TradeInTenderContext(
                panel,
                customerUid != Guid.Empty,
                customerUid,
                customerName));
        };
    }

    /// <summary>
    /// Assigns Variants, which the variant operations below read. The option words and the find
    /// vocabulary both wrap this same store.
    /// </summary>
    private void ComposeVariantStore(
        TalroVia.Persistence.Engine.DatastoreWriter writer,
        TalroVia.Core.Capabilities.IClock clock,
        Func<TalroVia.Core.Time.TimeConfidence> confidence,
        ref Application.Catalog.IVariantOptionWords optionWords,
        ref Application.Catalog.Search.IFindOptionVocabulary findVocabulary)
    {
        Variants = new SqliteVariantStore(writer, clock, confidence, DeviceOrdinal);
        optionWords = new VariantOptionWords(Variants);
        findVocabulary = new FindOptionVocabulary(Variants);
    }

    /// <summary>
    /// Needs Variants from ComposeVariantStore. The attribute and value operations built first are
    /// also passed on to the business type vocabulary applier at the end.
    /// </summary>
    private void ComposeVariantOperations(
        IIdGenerator ids,
        BranchRoleSource branchRole,
        SqliteStockLedgerStore ledger)
    {
        VariantAttributes = new SaveAttributeOperation(
            Variants,
            ids,
            audit,
            BranchUid,
            RegisterUid,
            branchRole);
        VariantAttributeValues = new SaveAttributeValueOperation(
            Variants,
            ids,
            audit,
            BranchUid,
            RegisterUid,
            branchRole);
        // The casts require Products and PackLevels to be the SQLite stores. AdjustmentWriter is
        // read through a lambda, so it only has to exist by the time a variant set is written.
        var variantSets = new SqliteVariantSetWriter(
            writer,
            (SqliteProductStore)Products,
            (SqlitePackLevelStore)PackLevels,
            ids,
            () => AdjustmentWriter,
            WithinAudit(ids));
        // Coordinate writes are submitted to the writer and blocked on with GetResult, so
        // generation continues only after the coordinates are stored. The ledger fills two
        // parameters.
        VariantGeneration = new GenerateVariantsOperation(
            Products,
            Variants,
            ids,
            (productUid, coordinates) => writer.Submit(
                connection => SqliteVariantStore.WriteCoordinates(connection, productUid, coordinates))
                .GetAwaiter().GetResult(),
            audit,
            BranchUid,
            RegisterUid,
            branchRole,
            PackLevels,
            ledger,
            variantSets.WriteAll,
            Barcodes,
            BarcodeSequence,
            ledger,
            variantSets.WriteAllWithStock);
        // The medicine and price-change defaults are lambdas, so each new family uses the
        // catalogue settings at the time it is created.
        ProductFamilies = new CreateProductFamilyOperation(
            Products,
            Barcodes,
            Units,
            Variants,
            ids,
            variantSets.WriteFamily,
            audit,
            BranchUid,
            RegisterUid,
            branchRole,
            BarcodeSequence,
            taxRatesOf: TaxRatesFor,
            medicineByDefault: () => Catalog.NewProductsStartAsMedicine(),
            priceChangeByDefault: () => Catalog.NewProductsAllowPriceChange());
        businessTypeVocabulary = new BusinessTypeVocabularyApplier(
            Variants,
            VariantAttributes,
            VariantAttributeValues,
            null);
    }

    private void ComposeAttributeSummaries(CatalogueOperations operations)
    {
        operations.UseVariants(Variants, audit, BranchUid, RegisterUid);
    }

    /// <summary>
    /// Tax rates are attached after construction through UseTaxRates, using the same TaxRatesFor
    /// lookup the family operation gets.
    /// </summary>
    private void ConstructVariantGrid(BranchRoleSource branchRole)
    {
        SaveVariantGrid = new SaveVariantGridOperation(
            Products,
            ReorderLevels,
            Inventory.SetLevels,
            audit,
            BranchUid,
            RegisterUid,
            branchRole);
        SaveVariantGrid.UseTaxRates(TaxRatesFor);
    }

    /// <summary>
    /// Uses VariantAttributes, VariantAttributeValues, VariantGeneration and SaveVariantGrid, so
    /// ComposeVariantOperations and ConstructVariantGrid must have run first.
    /// </summary>
    private void AttachVariantGrid(ProductsViewModel products)
    {
        products.AttachVariantVocabulary(VariantAttributes, VariantAttributeValues);
        // The code pattern comes from a fixed literal, not from settings.
        products.AttachVariantEngine(Variants, VariantGeneration, () => "{PARENT}-{CODES}");
        products.AttachVariantGrid(new VariantGridViewModel(
            InterfaceLanguages,
            FormatterNow(),
            SaveVariantGrid,
            Products,
            Variants,
            Inventory,
            new CounterStockReader(
                units: Units,
                positions: StockPositions,
                levels: ReorderLevels,
                sellFromLocation: SellableLocationOrNone),
            Adjustments,
            Permissions,
            Permissions,
            Units,
            SellableLocationOrNone,
            WriteOwnership,
            Notifier));
        products.AttachDistribution(new DistributeStockServices(
            ParentStock,
            DistributeVariantStock,
            AdjustRestOut,
            Permissions,
            Notifier));
    }

    private void AttachCounterVariants(CounterStockReader counterStock)
    {
        ProductEntry.UseVariants(Variants, counterStock);
    }

    private void ComposeParentVariants(ref IParentVariantSource source)
    {
        source = new ParentVariantsReader(Products, Variants);
    }

    private void AttachQuickProductVariants(
        TalroVia.Presentation.ViewModels.QuickPurchasePageViewModel page)
    {
        // Quick product variants are offered only when a user is signed in and may create
        // products; otherwise the page gets no variant makers.
        if (!Permissions.UserUid.HasValue
            || !Permissions.BeginActionAs().Permissions.Has(TalroVia.Application.Security.Permissions.ProductCreate))
        {
            return;
        }

        page.Product.UseVariantMaker(
            new QuickProductVariantsMaker(Variants, VariantGeneration, Permissions));
        // Adding values requires three things: this terminal originates writes, a user is signed
        // in, and that user holds ProductEdit. All three are checked again on every call.
        page.Product.UseVariantValueMaker(new VariantValueMaker(
            () => Permissions.BeginActionAs(),
            VariantAttributeValues,
            Notifier,
            InterfaceLanguages,
            () => WriteOwnership.Read().ThisTerminalOriginates && Permissions.UserUid.HasValue
                ? Permissions.BeginActionAs().Permissions.Has(TalroVia.Application.Security.Permissions.ProductEdit)
                : false));
    }

    /// <summary>
    /// The Construct*AlertSources calls each add to one list, and two more sources follow.
    /// EvaluateAlertsOperation reads that list along with the fixed stores. RegisterUid goes in as
    /// a lambda, so a later register is picked up, while BranchUid is passed by value.
    /// </summary>
    private void ComposeAlerts()
    {
        AlertAcknowledgements = new SqliteAlertAcknowledgementStore(writer);
        AlertState = new SqliteAlertStateStore(writer);
        var sources = new List<IAlertSource>();
        ConstructExpiryAlertSources(sources);
        ConstructCreditAlertSources(sources);
        ConstructSerialsAlertSources(sources);
        ConstructLibraryAlertSources(sources);
        // ReturnDocuments must be an IReturnHistoryStore for this cast to succeed.
        sources.Add(new ReturnsWithoutReceiptAlertSource(
            (IReturnHistoryStore)ReturnDocuments,
            () => BusinessCalendar().DayOf(Clock.Effective)));
        sources.Add(new AccountBelowZeroAlertSource(Accounts, BranchUid));
        Alerts = new EvaluateAlertsOperation(
            Inventory.LowStock,
            AdjustmentList.NegativeStock,
            Procurement.Worklist,
            Sessions.History,
            BackupHistory,
            HeldOrderStore,
            PendingWork,
            AlertAcknowledgements,
            StockNames,
            AlertState,
            sources,
            Settings,
            clock,
            SellableLocationUid,
            audit,
            BranchUid,
            () => RegisterUid);
        AcknowledgeAlert = new AcknowledgeAlertOperation(
            AlertAcknowledgements,
            clock,
            audit,
            BranchUid,
            () => RegisterUid);
        AlertHistory = new ViewAlertHistoryOperation(
            AlertState,
            audit,
            BranchUid,
            () => RegisterUid);

        // The tally wraps Alerts, so it has to be built after Alerts is assigned.
        alertTally = new EvaluatedAlertTally(Alerts);
    }

    /// <summary>
    /// Creates the timer once; later calls return early, so repeated starts do not stack timers.
    /// </summary>
    private void StartAlertRefresh()
    {
        if (alertRefresh is not null)
        {
            return;
        }

        alertRefresh = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = AlertRefreshInterval,
        };
        // Each tick only asks the shell to refresh alerts, at background dispatcher priority.
        alertRefresh.Tick += (_, _) => ComposeShell().RequestAlertsRefresh();
        alertRefresh.Start();
    }

    /// <summary>
    /// Throttles the business-day check to once per Unix minute. For example, calls at 125 s and
    /// 170 s both give minute 2, so the second call returns at once.
    /// </summary>
    private void NoteBusinessDayForAlerts(DateTimeOffset now)
    {
        var minute = now.ToUnixTimeSeconds() / 60;
        if (minute == alertsDayCheckedMinute)
        {
            return;
        }

        alertsDayCheckedMinute = minute;
        var day = BusinessCalendar().DayOf(now);
        // The first call only records the day. A refresh is requested only when a previously
        // recorded day differs from today's.
        if (alertsBusinessDay is { } previous && previous != day)
        {
            ComposeShell().RequestAlertsRefresh();
        }
        alertsBusinessDay = day;
    }

    /// <summary>The serial administration ComposeUnits builds: registering, checking and updating devices.</summary>
    public SerialAdministration Serials { get; private set; } = null!;

    /// <summary>The device unit writer ComposeUnits builds.</summary>
    public IDeviceUnitWriter DeviceUnits { get; private set; } = null!;

    /// <summary>The MRP ceiling of a product's devices, or none when the product is unknown or carries no MRP.</summary>
    private DevicePriceCeiling? DevicePriceCeilingOf(Guid productUid) =>
        Products.Find(productUid) is { } product ? DevicePriceCeilingFor(product) : null;

    /// <summary>
    /// Uses Serials, which ComposeUnits assigns, so it must run after ComposeUnits.
    /// </summary>
    private void AttachCounterSerials()
    {
        ProductEntry.UseSerials(Serials, BusinessCountryOf);
        ProductEntry.UseDeviceTail(new FindDevicesByTailOperation(
            new SqliteDeviceTailSource(writer, BaseCurrency),
            BusinessCountryOf,
            audit,
            BranchUid,
            RegisterUid));
    }

    /// <summary>
    /// A single SqliteSerialStore serves as the store, the unit rows, both store parameters of
    /// SerialAdministration and the intake planner. As a result, registration, checking and device
    /// intake all read and write the same store.
    /// </summary>
    private void ComposeUnits(
        ref ISerialStore store,
        ref IUnitRows rows,
        ref IPurchasedDevices devices,
        IIdGenerator ids,
        BranchRoleSource branchRole)
    {
        var serialStore = new SqliteSerialStore(writer, clock, BaseCurrency);
        store = serialStore;
        rows = serialStore;
        // The deviceUnitWriter field and the DeviceUnits property hold the same writer, and
        // UseDeviceUnitReplication later reaches it through the field.
        deviceUnitWriter = new SqliteDeviceUnitWriter(writer, clock, ids, BusinessCalendar);
        DeviceUnits = deviceUnitWriter;
        Serials = new SerialAdministration(
            serialStore,
            serialStore,
            StockedProducts,
            new DeferredAdjustmentWriter(() => AdjustmentWriter),
            ids,
            audit,
            BranchUid,
            RegisterUid,
            DeviceUnits,
            branchRole,
            BusinessCountryOf,
            DeviceWarrantyJudge(),
            DevicePriceCeilingOf);
        // Purchased device intake plans with the same country lookup, warranty judge call and
        // price ceiling as SerialAdministration, so purchased and registered devices are judged
        // alike.
        devices = new PurchasedDeviceIntake(new DeviceIntakePlanner(
            serialStore,
            ids,
            BusinessCountryOf,
            DeviceWarrantyJudge(),
            DevicePriceCeilingOf));
    }

    /// <summary>
    /// deviceUnitWriter is set in ComposeUnits, so replication can only be attached after it.
    /// </summary>
    private void UseDeviceUnitReplication()
    {
        deviceUnitWriter.UseReplication(Operations, oplog, DeviceOrdinal);
    }
}
