/*
 * Builds the product-area screens (price lists, printed price lists, promotions, product import
 * and bulk edit) for the host's navigation. Each Compose method leaves screen as it was unless the
 * destination matches; import and bulk edit also require a signed-in user. When it matches, the
 * method wires a view model from the host's shared services, assigns the view through the ref
 * parameter, and in most cases starts a load without awaiting it. NewPictureTimer feeds the
 * import's picture estimate, and AskBulkEditApproverAsync is handed to the bulk-edit page as its
 * approval step.
 */
using Avalonia.Controls;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Interchange;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Features.PriceLists;
using TalroVia.Presentation.Features.PrintPriceLists;
using TalroVia.Presentation.Features.Promotions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private void ComposeProductsPriceListsScreen(NavigationDestination destination, ref Control? screen)
    {
        if (destination != NavigationDestination.ProductsPriceLists) return;
        // The links call ComposeShell() each time they are used, so navigation and its checks go
        // through the shell at click time rather than while the page is being composed.
        var priceListLinks = new PriceListLinks(
            RouteToCustomerPage,
            () => ComposeShell().NavigateTo(NavigationDestination.CustomerGroups),
            RouteToProductsPage,
            () => ComposeShell().CanNavigateTo(NavigationDestination.CustomerGroups),
            () => ComposeShell().CanNavigateTo(NavigationDestination.ProductsProducts));
        // The actor factory is evaluated per call and gives null when no user is signed in, so the
        // page can refuse work after a sign-out instead of acting as a stale user.
        var page = new PriceListsPageViewModel(GroupPrices, new PriceListSources(this),
            InterfaceLanguages, FormatterNow(), Notifier,
            () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null, priceListLinks,
            WriteOwnership);
        screen = new PriceListsPageView(page);
        // Only a ShowGroupPrices intent that carries a group opens that group, along with its
        // optional product; the task is discarded, so the view is already assigned while the group
        // loads.
        if (TakeProductsIntent(destination) is { Kind: ProductsIntentKind.ShowGroupPrices, GroupUid: { } group } intent)
            _ = page.OpenGroupAsync(group, intent.ProductUid);
    }

    /// <summary>Times picture reductions for the import's estimate with the host's picture renderer; none when no
    /// renderer is set, so the import offers no estimate.</summary>
    private TalroVia.Application.Interchange.Products.ImportPictureTimer? NewPictureTimer()
    {
        if (PictureRenderer is not { } renderer) return null;
        // The stopwatch starts when the timer is built, and the timer reads elapsed time through
        // the last delegate.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // A reduction counts as workable when the renderer returns a result; the processor count,
        // for example 8 on an eight-core machine, is passed as the timer's parallelism figure.
        return new TalroVia.Application.Interchange.Products.ImportPictureTimer(
            path =>
            {
                // A file that cannot be read is reported as null, which the timer leaves out.
                try { return File.ReadAllBytes(path); }
                catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return null!; }
            },
            bytes => renderer.Reduce(bytes) is not null,
            Environment.ProcessorCount,
            () => watch.Elapsed);
    }

    /// <summary>Asks a second person to approve a bulk edit's stock changes: a loss approval when any change's reason
    /// always needs a second person, otherwise an adjustment approval, for the largest value one reason's adjustment
    /// carries (the save values and checks each reason's adjustment the same way).</summary>
    private async Task<Guid?> AskBulkEditApproverAsync(SaveBulkEditRequest request, IReadOnlyDictionary<string, string> promptValues,
        CancellationToken cancellationToken)
    {
        // One actor is begun here and used both to build the approval and to send it, so both
        // carry the same user.
        var actor = Permissions.BeginActionAs();
        // A single change whose reason always needs a second person makes the whole edit a loss
        // approval.
        var loss = request.StockChanges.Any(change => TalroVia.Domain.Inventory.AdjustmentReasons.AlwaysNeedsSecondPerson(change.Reason));
        // Changes are grouped by reason, and each group is valued as one adjustment. With reasons
        // valued at 40 and 70, the approval shows 70, not 110. With no stock changes,
        // DefaultIfEmpty makes the value 0 instead of Max throwing.
        var value = request.StockChanges
            .GroupBy(change => change.Reason)
            .Select(group => TalroVia.Application.Inventory.AdjustmentValuation.ValueScaledUnits(StockedProducts, StockPositions,
                new TalroVia.Domain.Inventory.NewAdjustment(request.LocationUid, group.Key, request.StockNote ?? string.Empty,
                    [.. group.Select(change => new TalroVia.Domain.Inventory.AdjustmentLineRequest(change.ProductUid, change.Delta, change.BatchUid, null, false))],
                    null, null, null),
                BaseCurrency))
            .DefaultIfEmpty(0)
            .Max();
        // The with expression adds the caller's prompt values to whichever request was built.
        var approval = (loss
            ? TalroVia.Application.Inventory.StockApprovalRequests.LossOrTheft(actor, value, BaseCurrency, request.SourceSummary)
            : TalroVia.Application.Inventory.StockApprovalRequests.Adjustment(actor, value, BaseCurrency, request.SourceSummary))
            with { PromptValues = promptValues };
        // ConfigureAwait(true) resumes on the captured context, so the caller continues on the
        // thread it started from, typically the UI thread.
        var decision = await approvals.RequestAsync(actor, approval, cancellationToken).ConfigureAwait(true);
        // An approved decision with no approver named falls back to the acting user's own uid; a
        // refusal yields null.
        return decision.MayProceed ? decision.ApproverUid ?? actor.UserUid : null;
    }

    private void ComposeProductsPrintScreen(NavigationDestination destination, ref Control? screen)
    {
        if (destination != NavigationDestination.ProductsPrint) return;
        // Category, brand and group-summary loaders are passed as delegates taking the actor and
        // token, so each load runs as whoever is acting at that moment. Brands exclude archived
        // ones and use PictureMoveSlice as the page size.
        var page = new PrintPriceListsViewModel(InterfaceLanguages, FormatterNow(), PriceListPrinter,
            (actor, token) => CatalogueOps.CategoryTree.InvokeAsync(
                actor, false, token),
            (actor, token) => CatalogueOps.BrandList.InvokeAsync(
                actor,
                new BrandListRequest { IncludeArchived = false, PageSize = PictureMoveSlice }, token),
            (actor, token) => GroupPrices.GroupSummaries.InvokeAsync(
                actor, new GroupPriceSummaryRequest(false), token),
            Permissions, Permissions,
            PriceListFiles ?? new AvaloniaPriceListFiles(() => MainWindow()),
            new SettingsPriceListSetups(Settings,
                () => Permissions.UserUid),
            () => PrintedBusinessNameOf(BusinessProfiles.Read()), () => Clock.Effective,
            WriteOwnership, ProductPicking);
        // This view takes its model through DataContext rather than its constructor.
        screen = new PrintPriceListsView { DataContext = page };
        // The load is started and not awaited, so the view shows while data arrives.
        page.LoadAsync();
    }

    private void ComposeProductsPromotionsScreen(NavigationDestination destination, ref Control? screen)
    {
        if (destination != NavigationDestination.ProductsPromotions) return;
        // PromotionLabelsRoute may fill this through the ref; if it does not, the page gets null
        // and has no print-labels route.
        Func<Guid, bool>? openPrintLabels = null;
        PromotionLabelsRoute(ref openPrintLabels);
        // The scan input is refreshed before the constructor reads the scanInput field, so the
        // page receives the current one.
        RefreshScanInput();
        var page = new PromotionsPageViewModel(Promotions,
            new PromotionSources(this), InterfaceLanguages, FormatterNow(), Notifier,
            () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
            DraftLeave, WriteOwnership, scanInput);
        page.AttachPrintLabels(openPrintLabels);
        screen = new PromotionsPageView(page);
    }

    private void ComposeProductsImportScreen(NavigationDestination destination, ref Control? screen)
    {
        // Without a signed-in user the import screen is not built and screen keeps its earlier
        // value.
        if (destination != NavigationDestination.ProductsImport || Permissions.UserUid is null) return;

        var interchangeHistory = NewInterchangeHistory();
        // The same record actions instance goes to both the import flow and the history services,
        // so both act on one set of import records.
        var records = NewImportRecordActions();
        // History is limited to the 100 most recent entries.
        var page = new ProductsImportPageViewModel(new ProductsImportServices(
            new ProductImportFlowServices(
                InterfaceLanguages, FormatterNow(), Permissions,
                () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
                ProductImportScreenEditionView(),
                (actor, request, cancellationToken) =>
                    ImportProducts.InvokeAsync(actor, request, cancellationToken),
                BuildProductsWorkbookAsync, BuildProductsCsvTemplate, BuildProblemRowsWorkbook, BuildSubstitutionsWorkbook,
                route => RouteToProductsPage(route), Notifier,
                (actor, sheetRows, excludedLines, cancellationToken) =>
                    ImportProducts.SummariseAsync(actor, sheetRows, excludedLines, cancellationToken),
                PictureImport, PictureRoomBytes, null, NewPictureTimer(),
                PictureOtherComputers,
                cancellationToken => ImportProducts.PicturesAttachHereAsync(cancellationToken),
                records),
            history => interchangeHistory.Recent(history, 100),
            DisplayNameOf,
            DraftLeave,
            new ImportHistoryServices(ListImportRecordsAsync, ReadImportRecordFirstAsync,
                FirstNamesOfProducts, DisplayNameOf,
                () => WriteOwnership.Read().ThisTerminalOriginates,
                records)));
        SetupNavigation.TakeArrival(NavigationDestination.ProductsImport);
        screen = new ProductsImportView(page);
        // Recent imports load in the background after the view is assigned.
        page.LoadRecentAsync();
    }

    private void ComposeProductsBulkEditScreen(NavigationDestination destination, ref Control? screen)
    {
        if (destination != NavigationDestination.ProductsBulkEdit || Permissions.UserUid is null) return;
        var intent = TakeBulkEditIntent(destination);

        // The draft and column-set stores are created on the first visit and kept for later ones.
        // Their file path is null when no user folder is set.
        bulkEditDrafts ??= new BulkEditDraftStore(
            BulkEditUserFolder is { } folder ? Path.Combine(folder, "bulk-edit-draft.json") : null,
            Diagnostics);
        bulkEditColumnSets ??= new BulkEditColumnSetStore(
            BulkEditUserFolder is { } columnsFolder ? Path.Combine(columnsFolder, "bulk-edit-columns.json") : null,
            Diagnostics);
        // The branch's sale location, one read for the set query and the sources alike:
        Func<Guid> sellable = () => SellableLocationOrNone() ?? Guid.Empty;
        // Suggestions are turned into arrays once, so the set query sees a fixed list for this
        // screen.
        var dosageSuggestions = SuggestionsOf(ProductsStringKeys.DosageFormSuggestions).ToArray();
        var storageSuggestions = SuggestionsOf(ProductsStringKeys.StorageConditionSuggestions).ToArray();
        var setQuery = new SqliteBulkEditSetQuery(writer!, Clock, Products, StockedProducts,
            Permissions, () => WriteOwnership.Read().ThisTerminalOriginates, sellable, BaseCurrency,
            TaxRatesFor, dosageSuggestions, storageSuggestions);
        // The expiry source exists only when the edition has expiry tracking; otherwise null is
        // passed.
        var sources = new SqliteBulkEditSources(writer!,
            NewProductListSource(), StockListSource,
            EditionFeatures.Has(Feature.ExpiryTracking) ? new SqliteExpiryListSource(writer!, Units, BaseCurrency) : null,
            () => BusinessCalendar().DayOf(Clock.Effective), BranchUid, sellable,
            EditionFeatures.Has(Feature.PharmacyProductAddOn));
        // Resolves one code through the products source and returns the first matching product
        // uid, or null when nothing matches.
        System.Guid? Resolve(string code)
            => sources.Resolve(new BulkEditSource(BulkEditSourceKind.Products, null, null, null, [code], null, true, null, null), false)
                .ProductUids is { Count: > 0 } resolved ? resolved[0] : null;
        // Pasted codes are resolved as a whole list in one query, and BulkEditPaste.MapCodes
        // receives both that result and the single-code Resolve.
        Func<IReadOnlyList<string>, IReadOnlyDictionary<string, Guid>> resolveCodes = codes => BulkEditPaste.MapCodes(codes,
            sources.Resolve(new BulkEditSource(BulkEditSourceKind.Products, null, null, null, codes, null, true, null, null), false), Resolve);
        var gridVm = new BulkEditGridViewModel(InterfaceLanguages, FormatterNow(), BaseCurrency,
            setQuery.LotsOf, Resolve, bulkEditColumnSets,
            bulkEditDrafts, Notifier, null, resolveCodes,
            ProductTaxRates);
        // The save and undo delegates begin a fresh action on each call and repackage the call's
        // verdict and result into BulkEditCall for the page.
        var page = new BulkEditPageViewModel(new BulkEditPageServices(sources, setQuery, BulkEditHistory,
            async (request, token) =>
            {
                var call = await SaveBulkEdit.InvokeAsync(Permissions.BeginActionAs(), request, token);
                return new BulkEditCall(call.Verdict, call.Result);
            },
            async (request, token) =>
            {
                var call = await UndoBulkEdit.InvokeAsync(Permissions.BeginActionAs(), request, token);
                return new BulkEditCall(call.Verdict, call.Result);
            },
            AskBulkEditApproverAsync,
            ReadBulkEditChooserLists,
            NamesOfProducts,
            () => bulkEditColumnSets.PrepareAsync(),
            ToggleMenuOverlay, DraftLeave, Notifier, TimeProvider.System, ProductTaxRates,
            // The recent-records provider, actor late-bound per call, so a sign-out between opens is seen.
            async (request, token) =>
            {
                var call = await ImportRecords.InvokeAsync(Permissions.BeginActionAs(), request, token);
                return new BulkEditImportsCall(call.Verdict, call.Result);
            },
            () => Permissions.Has(TalroVia.Application.Security.Permissions.ProductImport),
            BulkCreateRoute(), CurrentBusinessType),
            gridVm, bulkEditDrafts, InterfaceLanguages, FormatterNow(),
            intent);
        // The page's approvals are registered with the host's stock approvals before the view is
        // shown.
        UseStockApprovals(page.Approvals);
        screen = new BulkEditPageView(page);
        // The page load is fire-and-forget; its task is discarded.
        _ = page.LoadAsync();
    }

}
