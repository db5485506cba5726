using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Application.Telemetry;
using TalroVia.Application.Updates;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Security;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Domain.Tax;
using TalroVia.Persistence;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Payments;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Reporting;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Startup;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Hardware.Queue;
using TalroVia.Application.Customers;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Presentation;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Reporting;
using TalroVia.Sync;
using Avalonia.Threading;
using Avalonia.Controls;

namespace TalroVia.Composition;

/// <summary>
/// The bootstrap. Constructed once at start-up in dependency order: local data
/// location; identity, device and principal; the store behind it; then the services
/// over it. Every service is constructed here and nowhere else.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    private void ConstructCustomerRefunds(IIdGenerator ids, Func<TimeConfidence> confidence)
    {
        // Expected cash is read in the base currency. The account lookup yields null when no
        // default money account exists for the code.
        Khata.UseRefunds(new CustomerRefundService(
            new CustomerRefundWriter(writer, NumberingSeries, Customers, ids, clock, confidence,
                BusinessCalendar(), new AuditTerminal(DeviceOrdinal, SystemIdentity.AppVersion),
                OpenSessionUid, session => SessionTotals.Read(session, BaseCurrency).ExpectedCash,
                code => new MoneyAccountResolver(Accounts, BranchUid).DefaultFor(code)?.Uid,
                BaseCurrency, BranchUid, RegisterUid, Operations, oplog),
            CustomerLedger, audit, BranchUid, RegisterUid, BaseCurrency));
    }

    private void ConstructCountAccuracy(SqliteStockLedgerStore ledger)
    {
        // The register is passed as a delegate so the lazily resolved register is read at use
        // rather than at construction.
        CountAccuracy = new ViewCountAccuracyOperation(
            new SqliteCountAccuracyReportStore(writer, ledger, StockedProducts, BaseCurrency),
            audit, BranchUid, () => RegisterUid);
    }

    private void ConstructLabels(IIdGenerator ids, Func<TimeConfidence> confidence, BranchRoleSource branchRole)
    {
        LabelTemplates = new SqliteLabelTemplateStore(writer, clock, confidence, DeviceOrdinal);
        LabelTemplateAssignments = new SqliteLabelTemplateAssignmentStore(writer, clock, confidence, DeviceOrdinal);
        ChangeLabelTemplate = new ChangeLabelTemplateOperation(LabelTemplates, ids, audit, BranchUid, () => RegisterUid,
            branchRole);
    }

    private void ConstructLabelPrinting(IIdGenerator ids)
    {
        // Labels spool to the label printer the barcode labels page names, not to the till's receipt printer.
        // A sheet of labels, or labels with no label printer, becomes a PDF in the folder fallback prints go to.
        PrintLabels = new PrintLabelsOperation(new ReceiptSpooler(PrintJobs, ids, LabelPrinter) { FallbackFolder = Path.Combine(Location.Folder, ReceiptFolderName) },
            audit, BranchUid, RegisterUid);
    }

    private void ConstructLabelDesigns(IIdGenerator ids, Func<TimeConfidence> confidence,
        BranchRoleSource branchRole)
    {
        LabelDesigns = new SqliteLabelDesignStore(writer, clock, confidence, DeviceOrdinal);
        LabelCustomStocks = new SqliteLabelStockStore(writer, clock, confidence, DeviceOrdinal);
        LabelDesignAssignments = new SqliteLabelDesignAssignmentStore(writer, clock, confidence, DeviceOrdinal);
        LabelSheetCursors = new SqliteLabelSheetCursorStore(writer, clock, confidence, DeviceOrdinal);
        ChangeLabelDesign = new ChangeLabelDesignOperation(LabelDesigns, LabelCustomStocks, ids, audit, BranchUid,
            () => RegisterUid, branchRole);
        ChangeLabelStock = new ChangeLabelStockOperation(LabelCustomStocks, LabelDesigns, ids, audit, BranchUid,
            () => RegisterUid, branchRole);
        AssignLabelDesign = new AssignLabelDesignOperation(LabelDesigns, LabelDesignAssignments, audit, BranchUid,
            () => RegisterUid, branchRole);
    }

    private void SeedLabelDesigns(ref int seeded)
    {
        var business = CurrentBusinessType();
        var seed = new LabelDesignSeeder(LabelDesigns).Seed(
            BusinessTypes.SeedsSizeLabels(business),
            BusinessTypes.SellsDevices(business),
            BusinessTypes.SeedsWeighedLabels(business),
            BusinessTypes.SeedsBatchLabels(business));
        // The number of designs the seeder returned is reported back through the ref parameter.
        seeded = seed.Count;
    }

    /// <summary>
    /// Each enabled kind is seeded by its own call with only that flag set. For example, a business
    /// that sells devices and batches makes two separate calls.
    /// </summary>
    private void SeedGarmentLabelDesigns()
    {
        var business = CurrentBusinessType();
        if (BusinessTypes.SeedsSizeLabels(business))
        {
            new LabelDesignSeeder(LabelDesigns).Seed(true, false, false, false);
        }
        if (BusinessTypes.SellsDevices(business))
        {
            new LabelDesignSeeder(LabelDesigns).Seed(false, true, false, false);
        }
        if (BusinessTypes.SeedsWeighedLabels(business))
        {
            new LabelDesignSeeder(LabelDesigns).Seed(false, false, true, false);
        }
        if (BusinessTypes.SeedsBatchLabels(business))
        {
            new LabelDesignSeeder(LabelDesigns).Seed(false, false, false, true);
        }
    }

    private void ConstructCustomerDisplay(EmbeddedCatalogSource catalogSource, SettingScopeContext scope)
    {
        customerDisplayLanguage = new CustomerDisplayLanguageResolver(catalogSource,
            () => Settings.Effective(SettingsCatalog.CustomerDisplayLanguage, scope).Value, MissingResourcePolicy.ReportAndMark,
            interfaceLanguage.MissingStrings);
        // Only setting changes that affect the customer display trigger a re-apply. Profile writes
        // re-apply unconditionally, and only when the profile store is the SQLite one.
        Settings.SettingChanged += (_, args) =>
        {
            if (SettingsCatalog.CustomerDisplayTabSettingIds.Contains(args.Definition.Id))
            {
                // A save may announce its change off the UI thread; the customer window is made on it.
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCustomerDisplay);
            }
        };
        if (BusinessProfiles is SqliteBusinessProfileStore profiles)
        {
            profiles.Written += (_, _) => ApplyCustomerDisplay();
        }
    }

    private void OnDestinationForCustomerDisplay(NavigationDestination destination)
    {
        // The flag is stored even while no display exists, so a display created later starts in
        // the right state.
        customerDisplayOnSales = destination == NavigationDestination.Sales;
        customerDisplay?.SetOnSalesScreen(customerDisplayOnSales);
    }

    private void ComposeCustomerDisplay(SalesCart cart, SettingScopeContext scope)
    {
        customerDisplayCart = cart;
        customerDisplayScope = scope;
        // Composition starts on the Sales screen, so the display is told it is on sales before the
        // first apply.
        customerDisplayOnSales = true;
        ApplySalesDisplay();
        ApplyCustomerDisplay();
        RefreshStatusStripAsync();
        // Open the display window only after the first frame has painted, so the
        // customer's screen never flashes while the cashier's window is still opening.
        Dispatcher.UIThread.Post(() => ReviewCustomerDisplayPlacement(false), DispatcherPriority.Background);
    }

    /// <summary>
    /// Closes the display and releases every subscription behind it. Together with the
    /// coordinator's own disposal this leaves no subscription held past shut-down.
    /// </summary>
    private void DisposeCustomerDisplay()
    {
        // Placement watching stops before the coordinator is disposed, so no placement review
        // reaches a disposed display. Each field is nulled so that a repeated call does nothing.
        UnwatchCustomerDisplayPlacement();
        customerDisplay?.Dispose();
        customerDisplay = null;
        customerDisplayModel?.Dispose();
        customerDisplayModel = null;
        customerDisplayWindow?.Close();
        customerDisplayWindow = null;
    }

    /// <summary>
    /// Mirrors the amount owed while the Payment screen is current. Opening or leaving
    /// the screen is what clears the ledger indicator: the display reads the screen
    /// itself rather than relying on every mutator to remember to clear, and the
    /// tender panel reloads its Accounts and Ledger tabs each time it is reopened, so
    /// the indicator is always recomputed from durable state.
    /// </summary>
    /// <param name="payment">The Payment screen's context.</param>
    /// <param name="session">The open session, re-read whenever a line is added.</param>
    /// <param name="screen">The screen being approved; read once per publish for its take-in count.</param>
    /// <remarks>
    /// Publishes are coalesced to one per dispatcher turn: adding a row without tendering
    /// raises LineTotal for the row itself and then SaleTotal, and each Money read opens
    /// a connection against the same serialised store, so one repaint per turn is the
    /// whole cost however many handlers fire.
    ///
    /// The price reaches the display through the same config snapshot the printed receipt
    /// reads; no view or command handler opens the store directly.
    /// </remarks>
    private void AttachCustomerDisplayToPayment(PaymentViewModel payment, PaymentSession session, SalesViewModel screen)
    {
        // Without a coordinator, no handlers are attached and the payment screen is never mirrored
        // for this attach.
        if (customerDisplay is not { } coordinator)
        {
            return;
        }
        // Disposal closes the Payment screen, so a detached coordinator would otherwise
        // hold the last tender frame past host shut-down. The generation stamps each
        // attach, so a replaced tender stops publishing.
        var mine = ++customerDisplayTenderGeneration;
        CustomerDisplayTender? lastPublished = null;
        CustomerDisplayTradeIns? lastTradeIns = null;
        // The take-in count is read live from the trade-ins already applied to this payment. It is
        // replaced on every attach, so it always reads the current payment.
        customerDisplayTradeInCount = () => session.TradeIns.Count;
        WatchTradeInModal(screen.TradeInModal, coordinator);
        void Publish()
        {
            if (mine != customerDisplayTenderGeneration || customerDisplay is null)
            {
                return;
            }
            var frame = CustomerDisplayProjector.ProjectTender(session, PaymentMethodNaming.NameOf);
            var tradeIns = CustomerDisplayProjector.ProjectTradeIns(session.TradeIns);
            // An unchanged frame is not published again, so the guest is not told twice.
            if (Equals(frame, lastPublished) && Equals(tradeIns, lastTradeIns))
            {
                return;
            }
            lastPublished = frame;
            lastTradeIns = tradeIns;
            coordinator.SetTender(frame, tradeIns);
        }
        payment.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(payment.Displayed))
            {
                Publish();
            }
        };
        payment.Settled += (_, _) => Publish();
        // One publish runs immediately, so the display shows the tender before any property change
        // or settlement fires.
        Publish();
    }

    private void ClearCustomerDisplayTender()
    {
        // Both the tender and the trade-in taking are cleared. Without a display this does
        // nothing.
        customerDisplay?.SetTender(null, null);
        customerDisplay?.SetTradeInTaking(null);
    }

    public IClock Clock { get; }

    public IMonotonicTime Monotonic { get; }

    public IIdGenerator Ids { get; }

    public IScheduler Scheduler { get; }

    public IAuditWriter Audit { get; }

    public IPendingWorkQuery PendingWork { get; }

    public ISearchRebuildState SearchRebuild => searchRebuild;

    public DataLocation Location { get; }

    public LaunchResult Launch { get; }

    private bool HoldRefusedForTradeIn(SalesViewModel screen)
    {
        var refused = false;
        HoldRefusedForTradeIn(screen, ref refused);
        return refused;
    }

    /// <summary>
    /// The flag is only ever set here, never cleared, and is set only while the payment carries a
    /// trade-in; the cashier is warned when it is.
    /// </summary>
    private void HoldRefusedForTradeIn(SalesViewModel screen, ref bool refused)
    {
        if (screen.Payment is not { Session.HasTradeIn: true })
        {
            return;
        }
        Notifier.Warning(InterfaceLanguages.Text(PaymentStringKeys.TradeInHoldRefused));
        refused = true;
    }

    /// <summary>
    /// This returns false, leaving the cart untouched, when any step rejects the basket with
    /// InvalidOperationException. Other exceptions propagate. The basket is passed by ref because
    /// each step may replace it before the restore.
    /// </summary>
    private bool RestoreOnto(SalesCart cart, CartStateProjection basket, List<string> movedCodes,
        List<object> lotNotices, List<CartLineInput> lotChoices)
    {
        try
        {
            SetAsideMovedDevices(ref basket, movedCodes);
            basket = ProductEntry.WithPictures(basket);
            ReviewRestoredLots(ref basket, lotNotices, lotChoices);
            cart.RestoreFrom(basket);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private async Task ClearAllHeldBasketsAsync(SalesViewModel screen)
    {
        // Without a register, held baskets are keyed under the store's NoRegister value, the same
        // key CurrentBasket uses.
        var registerUid = RegisterUid ?? SqliteCartStateStore.NoRegister;
        // int.MaxValue lists every held basket for this register. Discards run one after another,
        // and ConfigureAwait(true) keeps each continuation on the UI thread, so the screen updates
        // below run there.
        foreach (var held in HeldOrderStore.List(registerUid, int.MaxValue))
        {
            await HeldOrders.Discard.InvokeAsync(Permissions.BeginActionAs(),
                new DiscardHeldOrder(held.Uid, string.Empty), CancellationToken.None).ConfigureAwait(true);
        }
        screen.ReportDiscard(HeldOrderVerdict.Applied);
        // The count is re-read from the store rather than set to zero, so a discard that did not
        // remove a basket still shows.
        screen.RefreshHeldCount(HeldOrderStore.Count(registerUid));
    }

    private CartStateProjection CurrentBasket(SalesCart cart)
    {
        return cart.Projection(RegisterUid ?? SqliteCartStateStore.NoRegister, BranchUid);
    }

    private ReceiptQrVerification? ScannedReceiptVerdict(string scanned)
    {
        // Only payloads with this exact ordinal prefix are treated as receipt codes. Any other
        // scan returns null, so the caller can handle it as an ordinary barcode.
        if (!scanned.StartsWith("SP1*", StringComparison.Ordinal))
        {
            return null;
        }
        var reference = ReceiptReferenceOf(PrintedBusinessNameOf(BusinessProfiles.Read()));
        // Without a printed business name there is nothing to check the seal against. The
        // code is then reported as a seal that does not match rather than as malformed.
        if (reference.Length == 0)
        {
            return new ReceiptQrVerification(ReceiptQrVerdict.MacFailed, null);
        }
        return ReceiptQrCodec.Verify(scanned, reference, ReceiptQrKeys.All(), "SP1");
    }

    private ReturnService ComposeReturns()
    {
        return new ReturnService(
            ReturnDocuments,
            new ReturnDocumentService(StockMovementWriter, Ids,
                new AuditTerminal(DeviceOrdinal, SystemIdentity.AppVersion),
                BranchUid, RegisterUid ?? Guid.Empty, oplog, Operations),
            new VoidDocumentService(StockMovementWriter, StockLedger, Ids,
                new AuditTerminal(DeviceOrdinal, SystemIdentity.AppVersion),
                Operations, oplog, TradeInVoidsFactory()),
            SaleHistory,
            CustomerLedger,
            StockedProducts,
            StockLedger,
            StockPositions,
            ProductNames,
            uid => Customers.Find(uid)?.Name ?? string.Empty,
            session => SessionTotals.Read(session, BaseCurrency).ExpectedCash,
            OpenSessionUid,
            () =>
            {
                // The return series is looked up by branch binding only. A missing binding or one
                // that fails to build yields an empty uid and a null series instead of throwing.
                var definition = NumberingSeries.FindByBinding(NumberedDocumentType.Return, BranchUid, null);
                if (definition is null || !definition.TryBuild(out var series, out _))
                {
                    return (Guid.Empty, null);
                }
                return (definition.Uid, series);
            },
            BusinessCalendar,
            CashRefundMethod,
            RefundMethods,
            SaleReturnReasons,
            QuarantineLocationUid,
            Ids,
            Clock,
            audit,
            () => BusinessCalendar().DayOf(Clock.Effective),
            SellableLocationUid,
            BranchUid,
            RegisterUid,
            BaseCurrency,
            StoreCreditRefundMethod,
            ExchangeCreditName,
            RefundPolicySource,
            Operations,
            DeviceOrdinal,
            SaleCorrectionSource,
            ReturnCorrectionSource,
            new ReturnDocumentService(StockMovementWriter, Ids,
                new AuditTerminal(DeviceOrdinal, SystemIdentity.AppVersion),
                BranchUid, RegisterUid ?? Guid.Empty, oplog, Operations),
            ComposeNoReceipt(),
            ComposeReturnWindow(),
            ComposeReturnVoid());
    }

    /// <summary>
    /// The first selectable cash method wins. When none exists, a placeholder with an empty uid and
    /// empty name is returned, so callers never receive null.
    /// </summary>
    private RefundMethod CashRefundMethod()
    {
        var cash = PaymentMethods.List()
            .FirstOrDefault(method => method.BehaviourClass == PaymentBehaviourClass.Cash && method.IsSelectable);
        if (cash is null)
        {
            return new RefundMethod(Guid.Empty, string.Empty, PaymentBehaviourClass.Cash, 1000);
        }
        return new RefundMethod(cash.Uid, PaymentMethodNaming.NameOf(cash), cash.BehaviourClass, cash.AccountCode);
    }

    /// <summary>
    /// Every method is listed, including those that are not selectable. Cash refunds are chosen
    /// separately by CashRefundMethod.
    /// </summary>
    private IReadOnlyList<RefundMethod> RefundMethods()
    {
        return
        [
            .. PaymentMethods.List().Select(method =>
                new RefundMethod(method.Uid, PaymentMethodNaming.NameOf(method), method.BehaviourClass,
                    method.AccountCode)),
        ];
    }

    private async Task<Guid> CurrentBranchUidAsync(CancellationToken cancellationToken)
    {
        // An unresolved branch becomes Guid.Empty, so callers must treat the empty uid as having
        // no branch.
        return await BranchIdentity.CurrentAsync(cancellationToken).ConfigureAwait(false) ?? Guid.Empty;
    }

    public ILog Diagnostics { get; }

    public IUpdateCheck Updates { get; }

    public int DeviceOrdinal { get; }

    public Guid BranchUid { get; }

    /// <summary>
    /// The first register by uid order is cached once found. While the branch has no register the
    /// result is null, which the ??= does not keep, so the store is queried again on each read
    /// until one exists.
    /// </summary>
    public Guid? RegisterUid =>
        registerUid ??= Registers.ListOf(BranchUid)
            .OrderBy(register => register.Uid)
            .Select(register => (Guid?)register.Uid)
            .FirstOrDefault();

    public SettingsService Settings { get; }

    public Currency BaseCurrency { get; }

    public IInterfaceLanguage InterfaceLanguages { get; }

    public IBusinessProfileStore BusinessProfiles { get; }

    public IBranchStore Branches { get; }

    public ILocationStore Locations { get; }

    public IRegisterStore Registers { get; }

    public IUserStore Users { get; }

    public ICredentialStore Credentials { get; }

    public IUsernameReservationStore UsernameReservations { get; }

    public IAuthFailureStore AuthFailures { get; }

    public IDeviceKeyring DeviceKeyring { get; }

    public LicenceLifecycleService Licence { get; }

    internal ILicenceVerificationKeyResolver LicenceKeys { get; }

    public LicenceLifecycleResult LicenceState { get; private set; }

    internal ProductEdition? PreviousDatastoreEdition { get; }

    public CloudTelemetryService CloudTelemetry { get; private set; }

    public ICredentialPolicyStore CredentialPolicies { get; }

    public IDevicePepperStore DevicePeppers { get; }

    public CredentialPeppers CredentialPeppers { get; }

    public IMemoryHardKdf Kdf { get; }

    public IEvdeVelAccountLinkStore AccountLink { get; }

    public IRoleStore Roles { get; }

    public IUserRoleStore UserRoles { get; }

    public IPermissionCatalogVersionStore PermissionCatalogVersions { get; }

    public IShippedRoleGrantStore ShippedRoleGrants { get; }

    public IRoleMergeAuditStore RoleMergeAudit { get; }

    public IAuthenticationService Authentication { get; }

    public SessionLock Lock { get; }

    public UserAdministrationService UserAdministration { get; }

    public RoleAdministration RoleAdministration { get; }
}
