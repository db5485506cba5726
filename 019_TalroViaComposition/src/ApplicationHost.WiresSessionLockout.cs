/*
 * Handles the licence lockout for a host that is a master-PC client, with the services around it.
 * Input on the main window is stamped as monotonic ticks. The licence is re-judged on a worker
 * task and the verdict is posted back to the UI thread. The lockout screen hands over to sign-in
 * once it reports itself unlocked. The licence memory is flushed on request, every hour and at
 * teardown. The other members build numbering, price-list and promotion operations lazily with
 * ??=, add alert sources, and send an alert to the page it points at.
 */
using System.Runtime.ExceptionServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Features.Promotions;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Licensing;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>The lockout runs where this host is a master-PC client.</summary>
    private bool LockoutRunsOnClient => IsMasterPcClient;

    public TimeSpan LicenceLockoutIdleHold { get; set; }

    /// <summary>
    /// Notes user input on the main window; the window's key, pointer and wheel handlers
    /// call this.
    /// </summary>
    public void NoteWindowInput() => Interlocked.Exchange(ref lastInputTicks, Clock.Monotonic.Elapsed.Ticks);

    /// <summary>True while the lockout holds the navigation.</summary>
    public bool IsLockedOutScreenShown => navigationHeldByLockout;

    /// <summary>Whether the salesperson is mid-sale.</summary>
    private bool SaleInProgress()
    {
        SalesCart? cart = salesCart;
        // && binds tighter than ||, so this reads: the cart has lines, or a sales screen exists
        // with a dialog open. For example, an empty cart with the payment dialog open gives true.
        return cart is not null && !cart.IsEmpty || salesScreen is { } screen
            && (screen.IsPaymentOpen || screen.IsCompletionOpen || screen.IsApprovalOpen || screen.IsReturnFlowOpen);
    }

    /// <summary>
    /// Re-reads the licence off the UI thread and applies the verdict back on it.
    /// </summary>
    private void RejudgeForLockout()
    {
        // The flag is set before the worker starts and cleared only inside the posted callback on
        // the UI thread.
        rejudgeInFlight = true;
        _ = Task.Run(() =>
        {
            LicenceStanding? judged = null;
            Exception? failure = null;
            try
            {
                // Judging runs on the thread pool, so a slow licence read does not block the UI.
                judged = LicenceGate.Judge(LicenceBoundary.LicenceCheck);
            }
            catch (Exception e)
            {
                // The exception is kept, not thrown here, so it can be raised on the UI thread.
                failure = e;
            }
            // After disposal nothing is posted back, so the verdict is dropped.
            if (disposed)
            {
                return;
            }
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before any rethrow, so a failed judgement still ends the
                // in-flight state.
                rejudgeInFlight = false;
                if (failure is not null)
                {
                    // ExceptionDispatchInfo rethrows the captured exception on the UI thread with
                    // its original stack trace.
                    ExceptionDispatchInfo.Throw(failure);
                }
                if (judged is not null)
                {
                    ApplyRejudgedLicence(judged);
                }
            });
        });
    }

    /// <summary>
    /// Leaves the lockout: clears the held facts and shows the sign-in screen through
    /// <paramref name="show"/>. Idempotent.
    /// </summary>
    private void ReleaseLockout(Action<Control> show)
    {
        // This guard makes repeated unlock notifications no-ops after the first release.
        if (!navigationHeldByLockout)
        {
            return;
        }
        navigationHeldByLockout = false;
        lockoutFacts = null;
        lockoutFactsRead = null;
        // The sign-in screen gets the same show delegate, so it can replace itself later.
        show(ComposeSignInScreen(show));
    }

    private LicenceLockedOutView ComposeLockedOutScreen(Action<Control> show, LicenceLockedOutFacts facts)
    {
        // Phone activation is built only when the facts allow it. The last lambda runs a fresh
        // licence check and reports unlocked only when the verdict is Active.
        var viewModel = new LicenceLockedOutViewModel(
            InterfaceLanguages, FormatterNow(), facts,
            TryOpenWhatsAppAsync,
            LicenceCheckForThisComputer(),
            facts.CanActivateByPhone ? BuildTelephoneActivation() : null,
            () => JudgeLicence(LicenceBoundary.LicenceCheck).Kind == LicenceStandingKind.Active);
        // Unlocking routes back through ReleaseLockout with the same show delegate.
        viewModel.Unlocked += (_, _) => ReleaseLockout(show);
        return new LicenceLockedOutView(viewModel);
    }

    /// <summary>Why the screen shows: a trial that has ended or is still ending, and
    /// payment needed when there is no trial.</summary>
    private LicenceLockedOutReason ReasonOf(LicenceMemoryView? view)
    {
        // With no view or no trial end, the reason is payment.
        if (view?.TrialEnd is not { } trialEnd)
        {
            return LicenceLockedOutReason.PaymentNeeded;
        }
        // Either condition gives TrialEnded: StartsAfterEnd below 20, or the entitlement clock at
        // or past trialEnd plus TrialLockoutGrace. For example, with StartsAfterEnd 25 and the
        // clock still inside the grace, the reason is TrialEnding.
        return view.StartsAfterEnd < 20
            || EntitlementTime.Effective >= trialEnd + TalroVia.Application.Licensing.LicenceStanding.TrialLockoutGrace
                ? LicenceLockedOutReason.TrialEnded
                : LicenceLockedOutReason.TrialEnding;
    }

    /// <summary>
    /// Hooks user input on the main window. Tunnelling and with handled events too, so
    /// the input an inner control handles is still noted. Idempotent.
    /// </summary>
    private void HookWindowInput()
    {
        // With no window yet, the method returns without setting the flag, so a later call can
        // still hook it.
        if (windowInputHooked || MainWindow() is not { } window)
        {
            return;
        }
        windowInputHooked = true;
        // Tunnel routing lets the window see each event before its children, and handledEventsToo
        // keeps events a child marks handled.
        window.AddHandler(InputElement.KeyDownEvent, OnKeyInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        window.AddHandler(InputElement.PointerPressedEvent, OnPointerInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        window.AddHandler(InputElement.PointerMovedEvent, OnPointerInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        window.AddHandler(InputElement.PointerWheelChangedEvent, OnWheelInput, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>
    /// All three handlers only stamp the time of the latest input and ignore the event details.
    /// </summary>
    private void OnKeyInput(object? sender, KeyEventArgs e) => NoteWindowInput();

    private void OnPointerInput(object? sender, PointerEventArgs e) => NoteWindowInput();

    private void OnWheelInput(object? sender, PointerWheelEventArgs e) => NoteWindowInput();

    /// <summary>The clock entitlement is judged by: the host clock unless another is set.</summary>
    internal IClock EntitlementTime => entitlementClock ?? Clock;

    /// <summary>
    /// Flushes the licence memory through the scheduler whenever it asks for it. Idempotent.
    /// </summary>
    private void WireLicenceMemory()
    {
        LicenceMemory? memory = licenceMemory;
        // With no memory yet, nothing is wired, so a later call can still wire it.
        if (memory is null || licenceMemoryWired)
        {
            return;
        }
        licenceMemoryWired = true;
        // Each request queues a flush on the scheduler instead of flushing on the raising thread.
        // The cancellation token is not used.
        memory.FlushRequested += (_, _) => Scheduler.Run(token =>
        {
            memory.Flush();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Hourly backstop flush of the licence memory. Idempotent.
    /// </summary>
    private void ScheduleLicenceMemoryFlush()
    {
        LicenceMemory? memory = licenceMemory;
        if (memory is null || licenceMemoryFlushSchedule is not null)
        {
            return;
        }
        // The hourly flush catches memory that changed without raising a request.
        licenceMemoryFlushSchedule = Scheduler.SchedulePeriodic(TimeSpan.FromHours(1), token =>
        {
            memory.Flush();
            return Task.CompletedTask;
        });
        // Adding it to schedules keeps it with the host's other periodic schedules.
        schedules.Add(licenceMemoryFlushSchedule);
    }

    /// <summary>
    /// Last-resort flush on the final teardown, so a quit between flushes loses nothing
    /// the memory already holds.
    /// </summary>
    private void FlushLicenceMemoryAtDispose()
    {
        // Only ObjectDisposedException is caught. Any other flush failure still propagates out of
        // teardown.
        try
        {
            licenceMemory?.Flush();
        }
        catch (ObjectDisposedException)
        {
            // The memory is already gone.
        }
    }

    /// <summary>
    /// Each numbering operation is built on first read and cached in its field. Every one gets its
    /// own SqliteNumberingOccupancyStore over the same writer.
    /// </summary>
    private SaveNextNumberOperation SaveNextNumberOp => saveNextNumber ??= new SaveNextNumberOperation(
        NumberingSeries,
        NumberingCounters,
        new SqliteNumberingOccupancyStore(writer, NumberingSeries, BusinessCalendar),
        new SqliteNumberingCounterSeeder(writer, DeviceOrdinal),
        Audit,
        BranchUid,
        RegisterUid);

    private NextNumberFloorReader NextNumberFloorReaderOp => nextNumberFloorReader ??= new NextNumberFloorReader(
        NumberingSeries,
        NumberingCounters,
        new SqliteNumberingOccupancyStore(writer, NumberingSeries, BusinessCalendar));

    private RestoreShippedNumberingOperation RestoreShippedNumberingOp =>
        restoreShippedNumbering ??= new RestoreShippedNumberingOperation(NumberingSeries, Audit, BranchUid,
            RegisterUid);

    private GapReportOperation GapReportOp => gapReportOperation ??= new GapReportOperation(
        NumberingSeries,
        new SqliteNumberingOccupancyStore(writer, NumberingSeries, BusinessCalendar),
        Audit,
        BranchUid,
        RegisterUid);

    /// <summary>
    /// The scope context is filled from the user signed in when this runs, not re-read later.
    /// </summary>
    private void AddPointOfSaleSections(List<IPointOfSaleSection> sections) =>
        sections.Add(new Presentation.Features.SalespersonCommission.SalesCommissionSection(
            InterfaceLanguages, Settings, new SettingScopeContext(BranchUid, RegisterUid, Permissions.UserUid), FormatterNow()));

    /// <summary>
    /// The setting specs come from the section's static list, so no instance is needed.
    /// </summary>
    private void AddPointOfSaleSectionSpecs(List<SettingSpec> specs) =>
        specs.AddRange(Presentation.Features.SalespersonCommission.SalesCommissionSection.AllSpecs);

    private ShortcutSettingsView ComposeShortcutSettings()
    {
        // The last argument lets a saved profile take effect right away by passing it to
        // keyboard.Adopt.
        var viewModel = new ShortcutSettingsViewModel(
            InterfaceLanguages,
            SaveShortcutProfile,
            ShortcutOverrides,
            Permissions,
            profile => keyboard.Adopt(profile));

        return new ShortcutSettingsView(viewModel);
    }

    /// <summary>The price-list file writer, when the host has one.</summary>
    public Presentation.Features.PrintPriceLists.IPriceListFiles? PriceListFiles { get; set; }

    /// <summary>The price-list printing operation, built once on first use.</summary>
    public TalroVia.Application.PriceLists.PriceListPrinting PriceListPrinter => priceListPrinting ??= new(
        new SqlitePrintableProductSource(writer),
        Categories,
        GroupPrices,
        CustomerGroups,
        new Adapters.Hardware.Pdf.PdfPriceListRenderer(),
        Audit,
        BranchUid,
        () => RegisterUid,
        searchCatalogueHost);

    public ProductSupplierOperations? ProductSuppliers { get; private set; }

    /// <summary>The promotion store, built once per host so every user of it shares one instance.</summary>
    internal SqlitePromotionStore PromotionStore => promotionStore ??= new SqlitePromotionStore(
        writer, clock, clockConfidence, DeviceOrdinal, Ids, BaseCurrency);

    internal SqlitePromotionProductFinder PromotionProductFinder =>
        promotionFinder ??= new SqlitePromotionProductFinder(writer, BaseCurrency, searchCatalogueHost);

    /// <summary>
    /// Callers see the lazily built service only through its interface.
    /// </summary>
    public IPromotions Promotions => PromotionService;
    private PromotionService PromotionService
    {
        get
        {
            // Once built, the service is reused, so every promotion operation shares one store and
            // one finder.
            if (promotionService is not null)
            {
                return promotionService;
            }
            SqlitePromotionStore store = PromotionStore;
            SqlitePromotionProductFinder finder = PromotionProductFinder;
            // Today is recomputed on each call from the business calendar, so a date change is
            // seen without rebuilding.
            Func<DateOnly> today = () => BusinessCalendar().DayOf(clock.Effective);
            Func<Guid?> register = () => RegisterUid;
            // The assignment inside the return caches the service for later reads.
            return promotionService = new PromotionService(
                RoundingMode.HalfAwayFromZero,
                today,
                new SavePromotionOperation(store, today, Audit, BranchUid, register,
                    new BranchRoleSource(token => BranchRole.CurrentAsync(token)), new PromotionSignal(this)),
                new DuplicatePromotionOperation(store, Audit, BranchUid, register),
                new ViewPromotionsOperation(store, Audit, BranchUid, register),
                new ViewPromotionOperation(store, store, Audit, BranchUid, register),
                new FindPromotionProductsOperation(finder, Audit, BranchUid, register),
                new ReadPromotionProductsOperation(finder, Audit, BranchUid, register));
        }
    }

    internal IPromotionChangeSignal PromotionChanges
    {
        get;
        set;
    }

    public PurchaseBillOperations Billing { get; private set; }

    public ViewReorderListOperation ReorderList { get; private set; }

    public SetLevelsInBulkOperation BulkLevels { get; private set; }

    public CreateOrdersFromReorderOperation CreateOrdersFromReorder { get; private set; }

    /// <summary>Name and unit for the levels dialog; null when the product or its stock
    /// record is gone.</summary>
    private ReorderLevelsSeed? ResolveLevelsProduct(Guid productUid)
    {
        // Both the catalogue product and its stock record must exist, or the dialog gets null.
        Domain.Catalog.Product? product = Products.Find(productUid);
        if (product is null)
        {
            return null;
        }
        StockedProduct? stocked = StockedProducts.Find(productUid);
        if (stocked is null)
        {
            return null;
        }
        // No levels are known here, so the dialog opens with none set yet.
        return new(productUid, product.Name, stocked.Value.BaseUnit, OnHand: null, Levels: null!);
    }

    private void ConstructExpiryAlertSources(List<TalroVia.Application.Alerts.IAlertSource> sources)
    {
        // Both expiry sources read the same ExpiryList. Only the filter differs: near-expiry for
        // one, expired for the other.
        sources.Add(new TalroVia.Application.Inventory.ExpiryAlertSource(
            TalroVia.Application.Alerts.AlertCatalog.ExpiringProducts, ExpiryList,
            TalroVia.Application.Inventory.ExpiryListFilter.NearExpiry));
        sources.Add(new TalroVia.Application.Inventory.ExpiryAlertSource(
            TalroVia.Application.Alerts.AlertCatalog.ExpiredProducts, ExpiryList,
            TalroVia.Application.Inventory.ExpiryListFilter.Expired));
    }

    private void ConstructCreditAlertSources(List<TalroVia.Application.Alerts.IAlertSource> sources)
    {
        // Today and the business's offset from UTC in minutes, both from the host's calendar.
        sources.Add(new TalroVia.Application.Customers.CustomersOverdueAlertSource(
            new TalroVia.Persistence.Customers.SqliteReceivablesAgeingStore(
                writer, BaseCurrency, ShopDefaultCreditLimitScaledUnits),
            () => BusinessCalendar().DayOf(Clock.Effective),
            () => (int)BusinessCalendar().TimeZone.ToBusinessLocal(Clock.Effective).Offset.TotalMinutes));
    }

    private void ConstructSerialsAlertSources(List<TalroVia.Application.Alerts.IAlertSource> sources)
    {
        // Incomplete-work alerts come straight from the SQLite source over the shared writer.
        sources.Add(new TalroVia.Application.Inventory.IncompleteWorkAlertSource(
            new TalroVia.Persistence.Inventory.SqliteIncompleteWorkSource(writer, BaseCurrency)));
    }

    private void ConstructLibraryAlertSources(List<TalroVia.Application.Alerts.IAlertSource> sources)
    {
        sources.Add(new TalroVia.Application.Interchange.Library.ImportedProductsNeverStockedAlertSource(libraryStore));
    }

    public TalroVia.Application.Alerts.IAlertStateStore AlertState { get; private set; }

    public TalroVia.Application.Alerts.ViewAlertHistoryOperation AlertHistory { get; private set; }

    /// <summary>Opens the page an alert points at: a few alerts have their own
    /// destination, the rest go through the shell's navigation, and a stale held order
    /// also opens the held sales.</summary>
    internal bool OpenFromAlert(TalroVia.Application.Reporting.ReportIntent intent)
    {
        // Alert ids are compared ordinally. Three alerts open their own page and return that
        // page's routing result.
        if (string.Equals(intent.AlertId, TalroVia.Application.Alerts.AlertCatalog.DevicesToComplete.Id, StringComparison.Ordinal))
        {
            return RouteToStockPage(TalroVia.Presentation.Navigation.StockIntent.IncompleteDevices());
        }
        if (string.Equals(intent.AlertId, TalroVia.Application.Alerts.AlertCatalog.ImportedProductsNeverStocked.Id, StringComparison.Ordinal))
        {
            return RouteToProductsPage(
                TalroVia.Presentation.Navigation.ProductsIntent.Worklist(TalroVia.Presentation.Navigation.ProductListChip.NeverStocked));
        }
        if (string.Equals(intent.AlertId, TalroVia.Application.Alerts.AlertCatalog.SupplierPaymentsDue.Id, StringComparison.Ordinal))
        {
            return RouteToPurchasesPage(TalroVia.Presentation.Navigation.PurchasesIntent.BillsToPay());
        }
        // Every other alert goes through the shell's navigation.
        bool navigated = ComposeShell().RequestNavigation(intent);
        // Held sales are resumed only after navigation succeeded. The command is posted to the UI
        // thread, and nothing runs if no sales screen exists.
        if (navigated && string.Equals(intent.AlertId, TalroVia.Application.Alerts.AlertCatalog.HeldOrderStale.Id, StringComparison.Ordinal))
        {
            Dispatcher.UIThread.Post(() => salesScreen?.RequestCommand(TalroVia.Application.Sales.SalesCommand.ResumeHeldSale));
        }
        return navigated;
    }

    public TalroVia.Application.Alerts.EvaluateAlertsOperation Alerts { get; private set; }

    public TalroVia.Application.Alerts.IAlertAcknowledgementStore AlertAcknowledgements { get; private set; }

    public TalroVia.Application.Alerts.AcknowledgeAlertOperation AcknowledgeAlert { get; private set; }

    private void ComposeAlertBackUpNow(ref Func<CancellationToken, Task<bool>> backUpNow)
    {
        // The caller's delegate is replaced through the ref parameter with the host's backup
        // routine.
        backUpNow = TakeAlertBackupAsync;
    }

    private bool SetAlertStripHidden(string alertId, bool hidden)
    {
        // Only a signed-in user has an alert strip preference of their own.
        if (Permissions.UserUid is not { } user)
        {
            // Without a signed-in user nothing is saved and false is returned.
            return false;
        }
        SettingKey key = new(
            TalroVia.Application.Settings.SettingsCatalog.AlertStripHidden.Id, SettingScope.User, user);
        TalroVia.Application.Settings.SettingValue? stored = Settings.StoredAt(key);
        // A stored value that is not text is treated as no current choice.
        string? current = stored is { Kind: SettingValueKind.Text } text ? text.AsText() : null;
        // AlertStripChoice.With merges this alert's hidden flag into the current stored value, and
        // the result of saving it is returned.
        return Settings.SetOwnPreference(user, TalroVia.Application.Settings.SettingsCatalog.AlertStripHidden,
            TalroVia.Application.Alerts.AlertStripChoice.With(current, alertId, hidden));
    }
}
