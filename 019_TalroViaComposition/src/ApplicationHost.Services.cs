/*
 * Exposes the composed services of the application host as read-only properties, and builds a few
 * wrappers on first read, caching them in backing fields. It also holds the post-restore and
 * launch-time integrity runs, the filter-menu helpers for sale history, the licence transport
 * intake, and the static Bind factory. Bind is the only entry point. It checks that the launch
 * really started, opens the read side of the datastore, moves ownership of the writer from the
 * launch to the host, and only then constructs the host. If any of those steps fails, whatever it
 * had opened is disposed.
 */
using TalroVia.Adapters.Hardware.Queue;
using TalroVia.Adapters.Hardware.Transports;
using TalroVia.Adapters.Hardware.Transports.Bluetooth;
using TalroVia.Adapters.Hardware.Transports.Usb;
using TalroVia.Adapters.Hardware.Transports.Windows;
using TalroVia.Application.Backup;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Numbering;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Parties;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Application.Training;
using TalroVia.Application.Integration;
using TalroVia.Application.Updates;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Time;
using TalroVia.Core.Security;
using TalroVia.Domain.Licensing;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation.Catalog;
using TalroVia.Persistence;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Composition;

/// <summary>
/// The composition root, and the single point through which the application's mutable state is
/// reachable. The UI receives a <see cref="ApplicationHost"/>; it does not construct it.
///
/// The graph exists ONLY for a launch that reached steady state. <c>Program</c> constructs one solely
/// on <see cref="TalroVia.Persistence.Startup.LaunchResult.Started"/>; the refusals are shown through
/// the presentation layer's refusal adapter, which takes the <c>LaunchResult</c> and never an
/// <c>ApplicationHost</c>. That is the structural half — what a refusal offers to do cannot name an
/// object that did not exist.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    public PermissionSession Permissions { get; }

    public IUnitStore Units { get; }
    public CatalogGroupAdministration CatalogGroups { get; }
    public ICategoryStore Categories { get; }
    public IBrandStore Brands { get; }
    public CustomerAdministration CustomerAdmin { get; }
    public ICustomerStore Customers { get; }
    public ICustomerGroupStore CustomerGroups { get; }
    public ISupplierStore Suppliers { get; }
    public PartyLinkService PartyLinks { get; }
    public IPurchaseBillWriter PurchaseBills { get; }
    public IPurchaseBillStore PurchaseBillBalances { get; }
    public ISupplierPaymentWriter SupplierPayments { get; }
    public ISupplierPaymentStore SupplierPaymentHistory { get; }
    public IPurchaseReturnStore PurchaseReturnable { get; }
    public IPurchaseReturnWriter PurchaseReturns { get; }
    public IPurchaseBillVoidWriter PurchaseBillVoids { get; }
    public IProductNameQuery ProductNames { get; }
    public IExpenseCategoryStore ExpenseCategories { get; }
    public IFinancialAccountStore Accounts { get; }
    public IFinancialLedgerQuery FinancialLedger { get; }
    public IExpenseStore Expenses { get; }
    public FinanceSeeding FinanceSeeder { get; }
    public ViewMoneyPositionOperation MoneyPosition { get; }
    public IAccountMovementStore AccountMovements { get; }
    public IMoneyAccounts MoneyAccounts { get; }
    public ViewMoneyAccountsOperation ViewMoneyAccounts { get; }
    public ViewAccountStatementOperation ViewAccountStatement { get; }
    public SaveAccountOperation SaveAccount { get; }
    public ArchiveAccountOperation ArchiveAccount { get; }
    public SetUsedAtCounterOperation SetUsedAtCounter { get; }
    /// <summary>
    /// Built on the first read and cached in the freshness field, so Clock and clockConfidence are
    /// captured at that moment. Two separate SqliteBranchDirectory instances are created over the
    /// same writer: one goes directly to BranchFreshness and the other to the seeding source.
    /// </summary>
    public IDataFreshnessSource DataFreshness
        => freshness ??= new BranchFreshness(
            new SqliteBranchDirectory(writer),
            new SqliteBranchSeedingSource(writer, new SqliteBranchDirectory(writer)),
            Clock,
            clockConfidence);
    public ProcurementQueries Procurement { get; }
    public CreditAdministration CustomerCredit { get; }

    /// <summary>
    /// Reads through CustomerCredit.Limits on every call, so a changed shop default shows up
    /// immediately. The value stays in scaled units and is never converted to a decimal amount.
    /// </summary>
    internal long ShopDefaultCreditLimitScaledUnits()
        => CustomerCredit.Limits.ShopDefault.ScaledUnits;

    public IPartyLedgerStore CustomerLedger { get; }
    public ICreditInvoiceStore CreditInvoices { get; }
    public ICustomerCodeSequenceStore CustomerCodes { get; }
    public IKhataIntegrity KhataIntegrity { get; }
    public IPurchaseMoneyIntegrity PurchaseMoneyIntegrity { get; }
    public IBooksIntegrity BooksIntegrity { get; }
    /// <summary>
    /// Exposes the same booksCheck field that RunLaunchIntegrity and ReconcileAfterRestore run, so
    /// the UI and the launch checks share one instance.
    /// </summary>
    public BooksCheckHost BooksCheck => booksCheck;
    public RegisterSessionService Sessions { get; }
    public IRegisterSessionStore RegisterSessions { get; }
    public ISessionTotalsQuery SessionTotals { get; }
    public CashMovementService Cash { get; }

    /// <summary>
    /// ComposeReturns runs only on the first read. Later reads return the cached returnService,
    /// even if the services it was built from have changed since.
    /// </summary>
    public ReturnService Returns => returnService ??= ComposeReturns();

    public IReturnStore ReturnDocuments { get; }
    public IStoreCreditStore StoreCredits { get; }
    public HeldOrderService HeldOrders { get; }
    public IHeldOrderStore HeldOrderStore { get; }
    public ICashMovementStore CashMovements { get; }

    /// <summary>The receipt-print policy's current value.</summary>
    public bool AlwaysPrintsReceipts =>
        PrintPolicyDecision.Parse(Settings.Effective(
            SettingsCatalog.PrintPolicy,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value) == PrintPolicy.Always;

    public SavePaymentMethodOperation ConfigurePaymentMethod { get; }

    public ITaxGroupStore TaxGroups { get; }
    public TaxGroupResolver TaxResolver { get; }

    /// <summary>
    /// Resolves rates for the product's tax group and category at the effective clock time, in Unix
    /// seconds. A resolution that fails yields an empty list rather than an error, so the caller
    /// treats the line as carrying no tax.
    /// </summary>
    private IReadOnlyList<TalroVia.Core.Monetary.TaxRate> TaxRatesFor(
        Guid? group, Guid? category)
    {
        var resolution = TaxResolver.Resolve(group, category, Clock.Effective.ToUnixTimeSeconds());
        return resolution.IsResolved ? resolution.Rates : Array.Empty<TalroVia.Core.Monetary.TaxRate>();
    }

    public ActivateTaxGroupOperation AdoptTaxGroup { get; }
    public EnsureSalesTaxGroupOperation EnsureSalesTaxGroup { get; }
    public ChangeTaxSettingOperation ChangeTaxSetting { get; }

    public IBarcodeStore Barcodes { get; }
    public IPackLevelStore PackLevels { get; }
    public PackStockReader PackStock { get; }

    public TalroVia.Presentation.Catalog.IProductPictureRenderer? PictureRenderer { get; set; }
    public IProductImageStore ProductImageStore { get; }
    public ProductPictureFile ProductPictures { get; }

    /// <summary>
    /// The renderer is passed by value on the first read. If PictureRenderer is set after
    /// ProductImages has been read once, the cached source keeps the old renderer, which may be
    /// null. Assign the renderer before anything touches this property.
    /// </summary>
    public IProductImageSource ProductImages
        => productImages ??= new ProductImageSource(ProductImageStore, PictureRenderer);

    /// <summary>
    /// Settable from outside the constructor; this file never reads or validates it.
    /// </summary>
    public int BranchChannelPort { get; set; }

    public IBranchIdentity BranchIdentity { get; }
    public IBranchRole BranchRole { get; }
    /// <summary>
    /// A new reader is built on every read. Its role delegate blocks the calling thread on
    /// BranchRole.CurrentAsync each time it is invoked. The coordinator delegate reads
    /// provenCoordinator through a closure, so the reader sees the field's value at call time, not
    /// at construction.
    /// </summary>
    public IWriteOwnershipQuery WriteOwnership => new WriteOwnershipReader(
        () => BranchRole.CurrentAsync().GetAwaiter().GetResult(),
        () => provenCoordinator,
        new SqliteBranchDirectory(writer));
    public IBarcodeSequenceStore BarcodeSequence { get; }
    public IBarcodeTemplateStore BarcodeTemplates { get; }
    public ISearchIndexStore SearchIndex { get; }
    /// <summary>
    /// Returns the searchCatalogueHost field as is; unlike the lazy properties, this one involves
    /// no construction.
    /// </summary>
    public ISearchCatalogueHost SearchCatalogue => searchCatalogueHost;
    public IProductStore Products { get; }
    public IStockOnHandQuery StockOnHand { get; }

    public SqliteCartStateStore CartState { get; }

    /// <summary>
    /// Only this class can set it. Callers read the most recent cart durability failure and get
    /// null if none has been recorded.
    /// </summary>
    public Exception? LastCartDurabilityFailure { get; private set; }

    public IStockedProductQuery StockedProducts { get; }
    public IStockPositionQuery StockPositions { get; }
    public IStockLedgerQuery StockLedger { get; }
    public ISaleCorrectionSource SaleCorrectionSource { get; }
    public IReturnCorrectionSource ReturnCorrectionSource { get; }
    public IProductMovementHistory StockMovementHistory { get; }
    public IReplenishmentStore ReorderLevels { get; }
    public IStockIntegrityFindingStore StockIntegrityFindings { get; }
    public StockLedgerWriter StockMovementWriter { get; }
    public StockAdjustmentService AdjustmentWriter { get; }
    public CreateAdjustmentOperation Adjustments { get; }
    public SqliteAdjustmentHistory AdjustmentHistory { get; }
    public InventoryHistoryQueries AdjustmentList { get; }
    public VoidAdjustmentOperation VoidAdjustment { get; }
    public StockIntegrityCheck StockIntegrity { get; }
    public InventoryQueries Inventory { get; }
    public IBatchPositionQuery BatchPositions { get; }
    public IBatchStore BatchRecords { get; }
    public ISerialStore SerialRecords { get; }
    public CatalogAdministration Catalog { get; }
    public ProductSearchOperation ProductSearch { get; }
    public IParentStockHeld ParentStockHeld { get; }
    public IProductPicking ProductPicking { get; }
    public IParentVariantSource ParentVariants { get; }
    public BarcodeLookupOperation BarcodeLookup { get; }
    public GtinFormLookupOperation GtinFormLookup { get; }
    public CurrentCartLineEntry CartLines { get; }
    public AddCartLineOperation CartLineAdds { get; }
    public InMemoryUnresolvedScanLog UnresolvedScans { get; }
    public AddCustomItemOperation CustomItems { get; }
    public ProductEntryRouter ProductEntry { get; }

    /// <summary>
    /// Only the exact, case-sensitive string "Production" yields keys; "production" or any other
    /// value returns null. If UpdateSigningKeys.Production throws ArgumentException, the result is
    /// also null. A malformed key set therefore leaves updates with no trusted keys instead of
    /// stopping the launch.
    /// </summary>
    private static UpdateSigningKeys? TrustedUpdateKeys(string trust)
    {
        if (!string.Equals(trust, "Production", StringComparison.Ordinal))
        {
            return null;
        }

        try { return UpdateSigningKeys.Production(); }
        catch (ArgumentException) { return null; }
    }
    public IPrintJobStore PrintJobs { get; }
    public IReprintLog Reprints { get; }
    public IPrinterConfigurationStore Printers { get; }
    public ConfigurePrinterOperation ConfigurePrinter { get; }
    public TestPrintOperation TestPrint { get; }

    /// <summary>The enumerate/connect seam behind the printer picker, built once over the sources above.</summary>
    public IPrinterDiscovery PrinterDiscovery
        => printerDiscovery ??= new PrinterDiscovery(UsbPrinters, BluetoothPrinters, WindowsPrinters);
    public IReceiptQrKeyStore ReceiptQrKeys { get; }
    public IReceiptSpooler ReceiptSpooler { get; }

    public PrintFailureLog PrintFailures { get; }

    /// <summary>
    /// Drains what the spooler accepted, so a queued receipt prints without waiting for the next click.
    /// </summary>
    public Task<int> DrainPrintQueueAsync(CancellationToken cancellationToken = default)
        => printWorker.DrainAsync(cancellationToken);

    /// <summary>Checkpoints the datastore's WAL on request.</summary>
    public Task<WalCheckpointResult> CheckpointWalAsync(CancellationToken cancellationToken = default)
        => walCeiling.CheckpointAsync(cancellationToken);
    public ReprintService ReprintService { get; }
    public TalroVia.Presentation.Receipts.SpoolingReprints Reprinting { get; }
    public NoSaleDrawerOpen NoSaleDrawer { get; }
    public SqliteShortcutOverrideStore ShortcutOverrides { get; }
    public SaveShortcutProfileOperation SaveShortcutProfile { get; }
    public IPaymentMethodStore PaymentMethods { get; }
    public IPaymentMethodNaming PaymentMethodNaming { get; }
    public OperationJournal Operations { get; }
    public OpenPaymentOperation PaymentOpen { get; }
    public PaymentDialogs PaymentCancellation { get; }
    public INumberingSeriesStore NumberingSeries { get; }
    public ISaleFinalisation SaleFinalisation { get; }
    public ISaleReceiptHandoff SaleReceipts { get; }
    public SaleCompletion Checkout { get; }
    public ISaleHistoryStore SaleHistory { get; }
    public ISaleWarrantyReader SaleWarranty { get; }
    public ISaleUnitFactsReader SaleUnitFacts { get; }
    public SaleHistoryQuery SaleSearch { get; }
    public LastSaleQuery LastSale { get; }
    public SaleListQuery SaleList { get; }
    public SaleDetailQuery SaleDetails { get; }

    /// <summary>Staff and locations for History's filter menus.</summary>
    public IReadOnlyList<SaleHistoryChoice> SaleHistoryStaff()
    {
        var staff = new List<SaleHistoryChoice>();
        // The display name is preferred and the full name is used only when the display name is
        // empty. For example, a user with DisplayName "" and FullName "Sam Ode" appears as "Sam
        // Ode".
        staff.AddRange(Users.List().Select(each => new SaleHistoryChoice(
            each.Uid, each.DisplayName.Length > 0 ? each.DisplayName : each.FullName)));
        return staff.AsReadOnly();
    }

    public IReadOnlyList<SaleHistoryChoice> SaleHistoryLocations()
    {
        var locations = new List<SaleHistoryChoice>();
        // Gathers locations from every branch into one list and keeps only those flagged
        // IsSellableFrom. Non-selling locations never appear as a History filter, even though they
        // belong to a listed branch.
        locations.AddRange(Branches.List().SelectMany(branch => Locations.ListOf(branch.Uid))
            .Where(location => location.IsSellableFrom)
            .Select(location => new SaleHistoryChoice(location.Uid, location.Name)));
        return locations.AsReadOnly();
    }
    public ReturnableSaleQuery ReturnableSaleRead { get; }
    /// <summary>
    /// Set privately after construction, so it may still be null when the UI first reads it;
    /// callers have to handle the null.
    /// </summary>
    public IBackupVerification? Backups { get; private set; }
    public IBackupHistoryStore? BackupHistory { get; private set; }
    public IRecordCounts RecordCounts { get; }
    /// <summary>
    /// Taken from Location on every read rather than copied at bind time.
    /// </summary>
    public string BackupFolder => Location.BackupFolder;
    public bool IsTrainingSession { get; }
    public IOutboundGateway OutboundGateway { get; }
    public int TrainingSeriesConverged { get; private set; }
    public SetTrainingModeOperation SetTrainingMode { get; }
    public ResumeTrainingOperation ResumeTraining { get; }
    public ClearTrainingDataOperation ClearTrainingData { get; }
    /// <summary>
    /// Private to the host; the UI reaches the backup folder but not the datastore path itself.
    /// </summary>
    private string DatastorePath { get; }
    public RestoreVerdict? RestoreApplied { get; }

    /// <summary>
    /// Returns null when the launch applied no restore, which lets a caller tell "no restore" apart
    /// from a clean report. Otherwise the books check runs first. The khata check and then the
    /// stock check follow as the tuple is evaluated left to right, all with the AfterRestore
    /// trigger.
    /// </summary>
    public (KhataIntegrityReport Khata, StockIntegrityReport Stock, BooksIntegrityReport Books)? ReconcileAfterRestore()
    {
        if (RestoreApplied is null)
        {
            return null;
        }

        var books = booksCheck.Run(BooksCheckTrigger.AfterRestore);
        return (KhataIntegrity.Run(KhataCheckTrigger.AfterRestore),
            StockIntegrity.Run(IntegrityCheckTrigger.AfterRestore), books);
    }

    /// <summary>
    /// After a restore, all three checks run through ReconcileAfterRestore and the books check is
    /// not run a second time as Scheduled. Without a restore, only the books check runs. The
    /// reports are discarded in both cases.
    /// </summary>
    private void RunLaunchIntegrity()
    {
        if (RestoreApplied is not null)
        {
            ReconcileAfterRestore();
            return;
        }

        booksCheck.Run(BooksCheckTrigger.Scheduled);
    }
    public SettingsAdministration SettingsAdministration { get; }
    public BusinessConfiguration BusinessConfiguration { get; }
    public INumberingCounterQuery NumberingCounters { get; }
    public NumberingQueries NumberingQueries { get; }
    public NumberingAdministration NumberingAdministration { get; }
    public IOnboardingStateStore OnboardingState { get; }
    public IBusinessHistoryProbe BusinessHistory { get; }
    public ApplyFoundationSettingOperation FoundationSettings { get; }
    public ChangeBusinessCountryOperation ChangeBusinessCountry { get; }
    public FirstRunSeeder FirstRunSeeder { get; }
    public DiskSpaceMonitor DiskSpace { get; }
    public DiskSpaceReading? LatestDiskSpace { get; private set; }
    public WalCheckpointResult? LatestWalCheckpoint { get; private set; }

    /// <summary>
    /// Binds the object graph over a launch that started. A partially built host is never handed to
    /// the UI.
    /// </summary>
    public static ApplicationHost Bind(
        SystemClock clock,
        IMonotonicTime monotonic,
        IIdGenerator ids,
        BackgroundScheduler scheduler,
        LaunchResult launch,
        IAuditAlertSink alerts,
        IMemoryHardKdf? kdf = null,
        ILog? log = null,
        ILicenceVerificationKeyResolver? licenceKeys = null)
    {
        // The first six arguments are required. The KDF, the log and the licence key resolver are
        // optional, and a missing log is replaced by NullLog.Instance when the host is
        // constructed.
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(monotonic);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(alerts);

        // A started flag alone is not enough: the writer, location, clock monitor and high-water
        // marks must all be present. Any one missing produces an ArgumentException before any
        // resource is opened.
        if (!launch.Started
            || launch.Writer is null
            || launch.Location is null
            || launch.ClockMonitor is null
            || launch.HighWaterMarks is null)
        {
            throw new ArgumentException(
                "The object graph is only bound over a launch that started. A refusal is rendered from " +
                "the LaunchResult alone.",
                nameof(launch));
        }

        var writer = launch.Writer;
        var location = launch.Location;
        var monitor = launch.ClockMonitor;
        var marks = launch.HighWaterMarks;
        var deviceOrdinal = launch.DeviceOrdinal;

        // The confidence delegate is evaluated for each audit entry. It takes the monitor's
        // current confidence if it has one, otherwise the confidence recorded at start, and
        // otherwise Unknown, so the audit is never left without a confidence value.
        var audit = new AuditWriterService(writer, clock, ids, alerts,
            () => monitor.CurrentConfidence
                  ?? launch.ClockAtStart?.Clock.Confidence
                  ?? TimeConfidence.Unknown,
            new AuditTerminal(deviceOrdinal, SystemIdentity.AppVersion));

        DatastoreReads? reads = null;
        try
        {
            // Opened inside the try so that a failure here still disposes the audit service and
            // the writer.
            reads = DatastoreReads.Open(location.DatastorePath, writer, monotonic);

            // The writer gets its read side attached before the launch gives it up. DetachWriter
            // is called only after the reads opened successfully, so a failed open leaves the
            // hand-off undone.
            writer.AttachReads(reads);
            launch.DetachWriter();
            return new ApplicationHost(clock, monotonic, ids, scheduler, writer, reads, audit, monitor,
                marks, location, launch, deviceOrdinal, kdf, log ?? NullLog.Instance, licenceKeys);
        }
        catch
        {
            // Cleanup runs in reverse order of creation: reads first (when they got as far as
            // opening), then audit, then the writer. The writer is disposed even if the failure
            // came from the host constructor after DetachWriter, because at that point no other
            // object owns it. The original exception is rethrown unchanged.
            reads?.Dispose();
            audit.Dispose();
            writer.Dispose();
            throw;
        }
    }

    public LicenceLifecycleResult AcceptLicenceTransport(string transport, byte[] deviceBinding)
    {
        // Calling this after disposal throws ObjectDisposedException; the host does not quietly
        // ignore a late licence.
        ObjectDisposedException.ThrowIf(disposed, this);
        // A launch with no device UID cannot bind a licence. LicenceState is overwritten with a
        // WrongDevice refusal and returned without calling Licence.
        if (Launch.DeviceUid is not { } deviceUid)
        {
            LicenceState = LicenceLifecycleResult.Refused(LicenceLifecycleFailure.WrongDevice);
            return LicenceState;
        }
        var result = Licence.AcceptTransport(transport, new LicenceValidationContext(
            deviceUid, deviceBinding, Clock.Effective));
        // Only an accepted result replaces LicenceState and triggers LicenceAccepted. A refused
        // token leaves the previous state in place, so one bad paste does not revoke a valid
        // licence.
        if (result.Accepted)
        {
            LicenceState = result;
            LicenceAccepted();
        }
        else
        {
            // A refusal is logged at Warning under "licence.ingress" with the failure name. The
            // result is still returned so the caller can show the reason.
            Diagnostics.Write(LogLevel.Warning, "licence.ingress", "token_refused",
                LogField.Text("failure", result.Failure.ToString()));
        }

        return result;
    }

    /// <summary>
    /// Set only inside this class. Until it is assigned it holds the default value of
    /// RegisterClaimOutcome.
    /// </summary>
    public RegisterClaimOutcome RegisterClaimed { get; private set; }
}
