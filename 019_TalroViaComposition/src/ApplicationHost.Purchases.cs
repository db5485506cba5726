using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application;
using TalroVia.Application.Backup;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Features.Promotions;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Payments;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Persistence;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Features.Promotions;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Payments;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Sync;
using TalroVia.Application.Parties;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Parties;
using TalroVia.Presentation.PurchaseDocuments;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Views;
using TalroVia.Sync;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private Task<bool> StartChargingSalesTaxAsync(CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            // The setting is changed at business scope with an empty scope id and its consequence
            // accepted, so it applies to every branch.
            var outcome = await ChangeTaxSetting
                .InvokeAsync(Permissions.BeginActionAs(),
                    new SettingChange(
                        SettingsCatalog.TaxRegistrationStatus.Id, SettingScope.Business, Guid.Empty,
                        SettingValue.FromText("registered"),
                        ConsequenceAccepted: true),
                    cancellationToken)
                .ConfigureAwait(false);
            // Both Applied and NoChange count as success, so a business that is already
            // registered reports true. A denied guard reports false.
            return outcome.Verdict == GuardVerdict.Executed &&
                   outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange;
        }, cancellationToken);

    private void ComposePromotionLookup(ref IPromotionLookup lookup)
    {
        // A single instance serves as both the change sink and the lookup handed back through the
        // ref parameter. Promotions are judged against the business day, not the raw clock.
        promotionCatalogue = new PromotionCatalogue(
            new SqlitePromotedProductSource(writer, BaseCurrency),
            () => BusinessDayNow(), TimeProvider.System, Diagnostics);
        PromotionChanges = promotionCatalogue;
        lookup = promotionCatalogue;
    }

    private void StartPromotionCatalogue() => promotionCatalogue?.Start();

    private void DisposePromotionCatalogue() => promotionCatalogue?.Dispose();

    // Promotions arrived from the master: prompt the catalogue to recompute itself.
    private void PromotionsArrivedFromMaster() => PromotionChanges?.PromotionsChanged();

    private void PromotionLabelsRoute(ref Func<Guid, bool> route)
    {
        // When the shell can't open the labels page, the route is left as the caller set it.
        if (!ComposeShell().CanNavigateTo(NavigationDestination.ProductsBarcodeLabels))
            return;

        route = promotionUid => RouteToBarcodeLabels(BarcodeLabelsIntent.Promotion(promotionUid));
    }

    /// <summary>The composed purchase-document PDF service — built once, cached.</summary>
    public IPurchaseDocumentPdf PurchaseDocumentPdf =>
        purchaseDocumentPdf ??= new PurchaseDocumentPdfService(
            // Document languages: the primary one.
            () => documentLanguages.Resolve().Primary,
            FormatterNow);

    /// <summary>Where an exported purchase document is written. A headless consumer (a
    /// scripted test, a server build) may install its own before the first export.</summary>
    public IPurchaseDocumentFiles PurchaseDocumentOutput
    {
        // The default writer is built lazily, so a consumer that sets this before the first read
        // never creates it. The null is passed through to the files service.
        get => purchaseDocumentOutput ??= new PurchaseDocumentFiles(() => MainWindow(), null);
        set => purchaseDocumentOutput = value;
    }

    /// <summary>The running business's print identity, as purchase-document shows it.</summary>
    public PurchaseDocumentBusiness PurchaseDocumentBusinessNow()
    {
        var profile = BusinessProfiles.Read();
        var printedName = PrintedBusinessNameOf(profile);
        var place = PlaceOf(profile);
        // A missing profile gives an empty phone; the tax number is the effective setting for this
        // branch and register.
        var phone = profile?.Phone ?? string.Empty;
        var taxNumber = Settings.Effective(SettingsCatalog.BusinessTaxRegistrationNumber,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;
        return new PurchaseDocumentBusiness(printedName, place, phone, taxNumber);
    }

    /// <summary>The packaging choices a purchase line may use: bought, unarchived pack levels
    /// of each stocked product.</summary>
    internal IReadOnlyDictionary<Guid, ReceiptPackSet> PurchasePacks(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // An empty request returns a fresh empty dictionary without touching the pack or units
        // tables.
        if (productUids.Count == 0)
            return new Dictionary<Guid, ReceiptPackSet>();

        var catalogue = PackLevels.ForProducts(productUids);
        // When none of the products have pack levels, the method returns before the units table is
        // re-read.
        if (catalogue.Count == 0)
            return new Dictionary<Guid, ReceiptPackSet>();

        // A purchase line shows a human unit ("كرتون"), not the code typed onto the pack
        // level — so the labels are read from the units catalogue.
        RefreshPurchaseUnitNames();

        var packsByProduct = new Dictionary<Guid, ReceiptPackSet>(catalogue.Count);
        foreach (var (productUid, levels) in catalogue)
        {
            // Only levels that are bought and not archived are offered. If the unit code has no
            // catalogue entry, the raw code is used for both the short label and the long label.
            var packs = levels
                .Where(static level => level.IsBought && !level.IsArchived)
                .Select(level => new ReceiptPackLevel(
                    level,
                    PackUnitNamesOf(level.UnitCode)?.Abbreviation ?? level.UnitCode,
                    PackUnitNamesOf(level.UnitCode)?.Name ?? level.UnitCode))
                .ToArray();
            // A product with no usable pack level is left out of the result entirely rather than
            // given an empty set.
            if (packs.Length == 0)
                continue;

            // Packs are dropped when the product is no longer in the stocked catalogue, because
            // the set needs the product's base unit and product unit. The product unit falls back
            // to the base unit when it has none.
            if (StockedProducts.Find(productUid) is { } product)
                packsByProduct[productUid] = new ReceiptPackSet(
                    packs,
                    PackUnitNamesOf(product.BaseUnit.Code),
                    PackUnitNamesOf((product.ProductUnit ?? product.BaseUnit).Code),
                    new PackUnitNameSource(PackUnitNamesOf));
        }
        return packsByProduct;
    }

    /// <summary>Pack labels for a list a purchase document already has.</summary>
    internal PackUnitNameSource PurchaseUnitNames() => new(purchaseUnitNames.NamesOf);

    /// <summary>Re-reads the units table into the purchase label cache and the shared unit forms.</summary>
    internal void RefreshPurchaseUnitNames()
    {
        // ONE read of the units table feeds BOTH label caches.
        var units = Units.List();
        // The purchase cache is replaced before the shared forms are installed; both come from the
        // same list, so they can't disagree.
        purchaseUnitNames.Replace(units);
        UnitShortForms.Install(units.Select(static unit => (unit.Code, unit.Abbreviation)));
    }

    /// <summary>Re-read the units registry into the shared unit forms, off the calling thread.
    /// A failed read keeps what is already there.</summary>
    internal void RefreshUnitShortForms()
    {
        // The task is fire-and-forget, so callers neither wait for it nor see its failures;
        // cancellation is the only exception allowed to escape.
        _ = Task.Run(() =>
        {
            try
            {
                UnitShortForms.Install(Units.List().Select(static unit => (unit.Code, unit.Abbreviation)));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A cache that could not warm keeps the forms installed at startup.
            }
        });
    }

    /// <summary>What the barcode field on the receiving screen needs: which pack a scan means.
    /// A barcode that is not found, or has no pack, yields null.</summary>
    internal async Task<ReceiptPackScan> ScanPurchasePackAsync(string barcode, CancellationToken cancellationToken)
    {
        var actor = Permissions.BeginActionAs();
        // The lookup runs on the thread pool, but ConfigureAwait(true) brings the rest back to the
        // calling context, which is the receiving screen's field.
        var outcome = await Task.Run(
                () => BarcodeLookup.InvokeAsync(actor, barcode, cancellationToken), cancellationToken)
            .ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
            return null;

        var found = outcome.Result;
        // A supplier's OWN GTIN often differs in indicator or truncation from the one the
        // catalogue filed — try the other real forms before giving up. Skipped when the scan
        // was not a GTIN at all.
        if (!found.Found && GtinForms.IsGtin(barcode))
        {
            var extended = await Task.Run(
                    () => GtinFormLookup.InvokeAsync(actor, barcode, cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            if (extended.Verdict == GuardVerdict.Executed && extended.Result.Outcome == GtinFormOutcome.One)
                found = extended.Result.Barcode;
        }
        // A barcode that resolves to a product but to no pack level gives null, the same as a
        // miss, because the receipt needs a pack to count against.
        if (!found.Found || found.Pack is null)
            return null;

        return new ReceiptPackScan(
            found.Product.Value.Uid,
            found.Product.Value.Name,
            found.Product.Value.Sku,
            found.Pack.UnitCode,
            found.Pack.IsArchived,
            found.Pack.IsBought);
    }

    private void ComposePurchaseOrdersAddLow(
        ref Func<Guid, CancellationToken, Task<IReadOnlyList<LowStockSuggestion>>> addLow)
    {
        // A purchase order's Add low: the reorder list's own below_minimum rows narrowed to
        // one supplier.
        addLow = async (supplierUid, cancellationToken) =>
        {
            // Guarded like every other screen read.
            var outcome = await ReorderList.InvokeAsync(
                Permissions.BeginActionAs(),
                new ReorderListRequest { Filter = ReorderListFilter.NeedsReorder, SupplierUid = supplierUid },
                cancellationToken);
            // A denied read or an empty result yields an empty list rather than an error, so the
            // order screen just adds nothing.
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
                return Array.Empty<LowStockSuggestion>();

            // Outage rows and rows with a zero suggested quantity are dropped, and the supplier is
            // checked again on each row instead of relying on the request filter alone. Quantities
            // are converted to base units before they leave.
            return [.. outcome.Result.Rows
                .Where(row => row.SupplierUid == supplierUid
                              && row.Condition != StockCondition.OutOfStock
                              && !row.SuggestedQuantity.IsZero)
                .Select(row => new LowStockSuggestion(
                    row.ProductUid, row.Name, row.Sku, row.SuggestedQuantity.ToBase()))];
        };
    }

    private async Task<IReadOnlyList<ProductHit>> FindPurchaseProductsAsync(
        string term,
        CancellationToken cancellationToken)
    {
        var actor = Permissions.BeginActionAs();
        var outcome = await Task.Run(
                () => ProductSearch.InvokeAsync(
                    actor,
                    new ProductSearchRequest(
                        term, false, 8, ProductSearchMode.Everything),
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(true);
        return outcome.Verdict == GuardVerdict.Executed
            ? outcome.Result.Hits
            : Array.Empty<ProductHit>();
    }

    private IReadOnlyList<PurchaseLocationChoice> PurchaseOrderLocations()
    {
        return [.. AdjustmentLocations().Select(location =>
            new PurchaseLocationChoice(location.Uid, location.Name))];
    }

    private Money PurchaseOrderApprovalThreshold()
    {
        var scaled = Settings.Effective(
            SettingsCatalog.PurchaseOrderApprovalThresholdScaledUnits,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;
        // The setting holds scaled units; it is converted in the base currency.
        return Money.FromScaledUnits(scaled, BaseCurrency);
    }

    private void ComposePurchasesGroupScreen(NavigationDestination destination, ref Control screen)
    {
        // Customers is composed as the suppliers page too. The remaining composers are each called
        // in turn and left to decide whether the destination is theirs.
        if (destination is NavigationDestination.Suppliers or NavigationDestination.Customers or NavigationDestination.PurchasesSuppliers)
        {
            screen = ComposePurchasesSuppliers(destination);
            return;
        }

        ComposePurchasesOrdersScreen(destination, ref screen);
        ComposePurchasesReceiptsScreen(destination, ref screen);
        ComposePurchasesBillsScreen(destination, ref screen);
        ComposePurchasesReturnsScreen(destination, ref screen);
        ComposePurchasesPaymentsScreen(destination, ref screen);
        ComposePurchasesQuickScreen(destination, ref screen);
    }

    /// <summary>The purchase-orders page: its services, the stock pages' approvals and a supplier panel of its own.</summary>
    private void ComposePurchasesOrdersScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.PurchasesOrders)
            return;
        Func<Guid, CancellationToken, Task<IReadOnlyList<LowStockSuggestion>>> addLow = null;
        ComposePurchaseOrdersAddLow(ref addLow);
        var formatter = FormatterNow();
        var model = new PurchaseOrdersPageViewModel(new PurchaseOrderPageServices(
                Purchasing, Permissions, Permissions, approvals, Suppliers, StockedProducts, FindPurchaseProductsAsync,
                PurchaseDocumentPdf, PurchaseDocumentOutput, PurchaseDocumentBusinessNow, PurchaseOrderLocations,
                SellableLocationUid, BusinessDayNow, () => Clock.Effective, PurchaseOrderApprovalThreshold, Ids.NewId,
                BaseCurrency, RouteToPurchasesPage, target => ComposeShell().CanNavigateTo(target), addLow,
                ComposeShell().CanNavigateTo(NavigationDestination.PurchasesBills), PurchasePacks, ScanPurchasePackAsync,
                PurchaseUnitNames(), RefreshPurchaseUnitNames, WeekStartsOn, ProductPicking, ParentVariants,
                LibraryPickingFor(LibraryDocument.Order)),
            InterfaceLanguages, formatter, Notifier, UseStockApprovals(new PageApprovals()),
            NewPurchaseSupplierPanel(),
            TakePurchasesIntent(destination), DraftLeave);
        AttachPurchaseOrderBulkEdit(model.BulkEdit);
        _ = model.LoadAsync();
        screen = new PurchaseOrdersPageView { DataContext = model };
    }

    /// <summary>A supplier quick-add panel of a purchase page's own.</summary>
    private SupplierEditorViewModel NewPurchaseSupplierPanel() => new(
        Procurement.Administration, null, InterfaceLanguages, FormatterNow(), BaseCurrency,
        () => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null, () => Clock.Effective, Notifier, WriteOwnership);

    /// <summary>The receive-goods page over the receiving operations and the host's receiving sources.</summary>
    private void ComposePurchasesReceiptsScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.PurchasesReceipts)
            return;
        var model = new GoodsReceivedPageViewModel(new GoodsReceivedServices(
                Purchasing, ProductSearch, new GoodsReceivedSources(this), Permissions, RouteToPurchasesPage, RouteToStockPage,
                target => ComposeShell().CanNavigateTo(target), Ids.NewId, BusinessDayNow, () => Clock.Effective,
                () => Permissions.UserUid is { } userUid ? DisplayNameOf(userUid) : string.Empty,
                () => OverReceiptTolerance(new SettingScopeContext(BranchUid, RegisterUid, null)), BaseCurrency,
                ComposeShell().CanNavigateTo(NavigationDestination.PurchasesBills),
                EditionFeatures.Has(Feature.LotAndExpiryTracking), WeekStartsOn, ProductPicking, null, ParentVariants,
                PurchasePrices, ReadPurchasePriceSettings, LibraryPickingFor(LibraryDocument.Receipt)),
            InterfaceLanguages, FormatterNow(), Notifier, NewPurchaseSupplierPanel(), TakePurchasesIntent(destination), DraftLeave);
        AttachGoodsReceivedBulkEdit(model.BulkEdit);
        _ = model.LoadAsync();
        screen = new GoodsReceivedPageView { DataContext = model };
    }

    /// <summary>The purchase-bills page over the billing operations; a pending intent opens once the page attaches.</summary>
    private void ComposePurchasesBillsScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.PurchasesBills)
            return;
        var model = new PurchaseBillsPageViewModel(new PurchaseBillsServices(
                Billing, Purchasing.Receipts, Purchasing.Receipt, Procurement.VoidBill, new PurchaseBillsPageSources(this),
                InterfaceLanguages, FormatterNow(), Permissions, Permissions, () => Clock.Effective, BusinessDayNow,
                Ids.NewId, BaseCurrency, WeekStartsOn),
            RouteToPurchasesPage);
        AttachPurchaseBillBulkEdit(model.BulkEdit);
        if (TakePurchasesIntent(destination) is { } intent)
            _ = model.OpenAsync(intent);
        screen = new PurchaseBillsPageView { DataContext = model };
    }

    /// <summary>The purchase-returns page over the return reads and the return recorder.</summary>
    private void ComposePurchasesReturnsScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.PurchasesReturns)
            return;
        var model = new PurchaseReturnsPageViewModel(InterfaceLanguages, FormatterNow(),
            new PurchaseReturnReadOperations(new SqlitePurchaseReturnReads(writer, StockedProducts, BaseCurrency, BranchUid),
                PurchaseReturnable, audit, BranchUid, RegisterUid),
            Procurement.Return, Permissions, Permissions, new PurchaseReturnsPageSources(this), PurchaseDocumentPdf,
            PurchaseDocumentOutput, PurchaseDocumentBusinessNow, Notifier, RouteToPurchasesPage,
            target => ComposeShell().CanNavigateTo(target), BusinessDayNow, () => Clock.Effective, BaseCurrency,
            WriteOwnership, DraftLeave, WeekStartsOn, Ids.NewId);
        AttachPurchaseReturnBulkEdit(model.BulkEdit);
        if (TakePurchasesIntent(destination) is { } intent)
            model.Take(intent);
        _ = model.LoadAsync();
        screen = new PurchaseReturnsPageView { DataContext = model };
    }

    /// <summary>The supplier-payments page over the payment register, the payer and the voider.</summary>
    private void ComposePurchasesPaymentsScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.PurchasesPayments)
            return;
        var register = new SqliteSupplierPaymentRegister(writer, BaseCurrency);
        var model = new SupplierPaymentsPageViewModel(new SupplierPaymentsServices(
                new ViewSupplierPaymentsOperation(register, PurchaseBillBalances, audit, BaseCurrency, BranchUid, RegisterUid),
                new ViewSupplierPaymentOperation(register, audit, BranchUid, RegisterUid),
                new ViewSupplierPayableOperation(PurchaseBillBalances, audit, BaseCurrency, BranchUid, RegisterUid, CustomerLedger),
                Procurement.Pay, Procurement.VoidPayment, new SupplierPaymentsPageSources(this), PurchaseDocumentPdf,
                PurchaseDocumentOutput, InterfaceLanguages, FormatterNow(), Permissions, Permissions, () => Clock.Effective,
                BusinessDayNow, BaseCurrency, Notifier, WeekStartsOn, Ids.NewId, FundsGuidance),
            RouteToPurchasesPage, target => ComposeShell().CanNavigateTo(target));
        var intent = TakePurchasesIntent(destination);
        // The intent opens over the loaded list.
        _ = LoadThenTakeAsync();
        async Task LoadThenTakeAsync()
        {
            await model.LoadAsync();
            await model.TakeAsync(intent);
        }
        screen = new SupplierPaymentsPageView { DataContext = model };
    }

    /// <summary>The quick-purchase page: a cash or credit buy that brings its stock in at once.</summary>
    private void ComposePurchasesQuickScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.PurchasesQuick)
            return;
        TalroVia.Presentation.DeviceCapture.IKnownDeviceLookup? knownDevices = null;
        ComposeKnownDeviceLookup(BuysFromCustomers, ref knownDevices);
        TalroVia.Presentation.DeviceCapture.IDeviceCapturePanel devicePanel = null!;
        ComposeDeviceCapturePanel(ref devicePanel);
        var formatter = FormatterNow();
        var model = new QuickPurchasePageViewModel(new QuickPurchaseServices(
                Procurement.Record, Billing.QuickPreview, ProductSearch, Purchasing,
                new CounterCatalogEntry(Permissions, Catalog, Units, ProductSearch), new QuickPurchaseSources(this, BuysFromCustomers),
                Permissions, RouteToPurchasesPage, target => ComposeShell().CanNavigateTo(target), Ids.NewId, SellableLocationUid,
                BaseCurrency, PartyLinks.BecomeSupplier, ProductPicking, Procurement.Pay,
                new ViewSupplierPayableOperation(PurchaseBillBalances, audit, BaseCurrency, BranchUid, RegisterUid, CustomerLedger),
                CustomerAdmin.Create, devicePanel, knownDevices, ParentVariants, EditionFeatures.Has(Feature.LotAndExpiryTracking),
                PurchasePrices, ReadPurchasePriceSettings, LibraryPickingFor(LibraryDocument.Purchase), null, FundsGuidance),
            InterfaceLanguages, formatter, Notifier,
            NewPurchaseSupplierPanel(),
            DraftLeave);
        AttachQuickProductVariants(model);
        // A held unit's link opens its page. The purchase's own leave question is asked first while it holds
        // work, since a route that the draft guard holds up drops its unit and lands on the list.
        ((DeviceCapturePanelViewModel)devicePanel).OpenDeviceRequested += (_, uid) =>
        {
            IDraftSource draft = model;
            if (draft.IsDirty) draft.AskToLeave(() => RouteToStockPage(StockIntent.Serial(uid)));
            else RouteToStockPage(StockIntent.Serial(uid));
        };
        _ = model.LoadAsync();
        screen = new QuickPurchasePageView(model);
    }

    private PurchasesPagePendingView ComposePurchasesPagePending(
        NavigationDestination page,
        ResourceKey where)
    {
        return new PurchasesPagePendingView(new PurchasesPagePendingViewModel(
            InterfaceLanguages,
            page,
            where,
            () => ComposeShell().NavigateTo(NavigationDestination.Suppliers)));
    }

    /// <summary>Routes to a purchases page with an intent. The intent travels to where the
    /// target page gets composed.</summary>
    internal bool RouteToPurchasesPage(PurchasesIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // The intent is stored before navigating because the target page reads it while it is
        // being composed during the NavigateTo call.
        pendingPurchasesIntent = intent;
        if (ComposeShell().NavigateTo(intent.Target))
            return true;
        // Navigation was refused, so the intent is dropped at once; otherwise a later, unrelated
        // visit to that page would pick it up.
        pendingPurchasesIntent = null;
        return false;
    }

    /// <summary>Hands an intent to the page it is for — consumed once, on the navigation
    /// that arrives, so ordinary navigation never inherits a stale intent.</summary>
    private PurchasesIntent TakePurchasesIntent(NavigationDestination page)
    {
        var intent = pendingPurchasesIntent;
        // Only an intent aimed at this page is taken; an intent for another page stays pending and
        // is left untouched here.
        if (intent is null || intent.Target != page)
            return null;
        pendingPurchasesIntent = null;
        return intent;
    }

    private void ComposeSuppliersMoney(ref ISupplierMoneySlice money)
    {
        money = new SupplierMoney(
            Procurement, CustomerLedger, InterfaceLanguages, FormatterNow,
            () => Clock.Effective,
            instant => BusinessCalendar().DayOf(instant),
            target => ComposeShell().CanNavigateTo(target),
            BaseCurrency,
            customerSellers: PartyLinks.CustomerSellers.HiddenSupplierUids);
    }

    /// <summary>The suppliers page: the supplier editor, its money slice and its party link.</summary>
    private SuppliersPageView ComposePurchasesSuppliers(NavigationDestination destination)
    {
        // The money slice is filled through the ref composer so it can be replaced where that
        // composer is defined.
        ISupplierMoneySlice money = null;
        ComposeSuppliersMoney(ref money);

        var viewModel = new SuppliersPageViewModel(
            Procurement.Administration,
            new SuppliersPageSources(this),
            money,
            InterfaceLanguages, FormatterNow(), BaseCurrency, Notifier,
            actor: () => Permissions.UserUid is not null ? Permissions.BeginActionAs() : null,
            route: RouteToPurchasesPage,
            canOpen: target => ComposeShell().CanNavigateTo(target),
            today: BusinessDayNow,
            now: () => Clock.Effective,
            writeOwnership: WriteOwnership,
            draftLeave: DraftLeave);
        viewModel.Editor.UsePartyLink(new PartyLinkViewModel(
            InterfaceLanguages, FormatterNow(), PartyLinkSide.Supplier,
            PartyLinks, Permissions, Permissions, Notifier,
            customerUid => RouteToCustomerPage(CustomerIntent.Account(customerUid))));

        var intent = TakePurchasesIntent(destination);
        // The supplier is opened only when the intent carries both the ShowSupplier kind and a
        // supplier uid.
        if (intent is { Kind: PurchasesIntentKind.ShowSupplier, SupplierUid: { } supplierUid })
            viewModel.OpenOnLoad(supplierUid);

        return new SuppliersPageView(viewModel);
    }

    /// <summary>The business country in effect for this branch and register.</summary>
    private string BusinessCountryOf()
        => Settings.Effective(SettingsCatalog.BusinessCountry,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;

    // With lot and expiry tracking in the edition, the owner's setting decides whether a
    // receipt requires them.
    private bool RequiresLotAndExpiryOnReceipt()
    {
        // The setting is read only when the edition has the feature; without it a receipt never
        // requires lot or expiry, whatever the setting says.
        if (!EditionFeatures.Has(Feature.LotAndExpiryTracking)) return false;
        return Settings.Effective(
            SettingsCatalog.ReceiveRequiresLotAndExpiry,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;
    }

    public PurchasingOperations Purchasing { get; private set; }
    internal IOpenOrderQuantities OpenOrders { get; private set; }
    public IPurchasePrices PurchasePrices { get; private set; }
    internal IPurchaseOrderReads PurchaseOrderReads { get; private set; }
    internal IGoodsReceiptReads GoodsReceiptReads { get; private set; }

    private static void ComposeGoodsReceiptBillLinks(ref IGoodsReceiptBillLinks links)
    {
        // One shared instance: the SAME one the receipt reads and writes.
        links = SqliteGoodsReceiptBillLinks.Instance;
    }

    private void ComposePurchaseBilling(IGoodsReceiptBillLinks links, IIdGenerator ids)
    {
        // The supplier payments service is cast to its concrete type, so an instance of any other
        // type throws here.
        var receipts = new BillAgainstReceiptsService(
            StockMovementWriter, NumberingSeries, Suppliers, StockedProducts,
            (SupplierPaymentService)SupplierPayments,
            Operations, oplog, Clock, ids,
            BusinessCalendar(),
            BaseCurrency, BranchUid, DeviceOrdinal, WithinAudit(ids));

        // The same receipts service is passed for both of the first two parameters.
        Billing = new PurchaseBillOperations(
            receipts, receipts,
            new SqlitePurchaseBillReads(writer, StockedProducts, links, BaseCurrency, BranchUid),
            Suppliers, CustomerLedger, audit, BaseCurrency, BranchUid, RegisterUid);
    }
}
