/*
 * Holds every private field the host's partial pieces share, and builds the whole object graph in
 * one constructor that Bind calls with the clock, writer, readers, audit writer and launch facts.
 * Stores come first. Most are built over the one DatastoreWriter, together with the clock, the
 * shared clock-confidence delegate and the device ordinal. Services over those stores follow, then
 * the Construct*, Compose* and Use* groups, in an order where each reads members assigned before
 * it. Many arguments are lambdas rather than values, so they read settings, fields or properties
 * when called and can see objects assigned later, such as the branch role or the screens the
 * approval router looks for. Several Compose* helpers return their results through ref locals that
 * start as null!, and those locals are read only after the call.
 */
using System.Threading;
using TalroVia.Adapters.Hardware.Queue;
using TalroVia.Adapters.Hardware.Transports.Bluetooth;
using TalroVia.Adapters.Hardware.Transports.Usb;
using TalroVia.Adapters.Hardware.Transports;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Features.FreeLimits;
using TalroVia.Application.Features.Variants;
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
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Application.Tax;
using TalroVia.Application.Training;
using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Security;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Printing;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Persistence.Training;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;

namespace TalroVia.Composition;

/// <summary>
/// The host's own state and its constructor: every private field the pieces share, and the one
/// place the get-only members are assigned.
/// </summary>
public sealed partial class ApplicationHost
{
    /// <summary>
    /// The single writer that most Sqlite stores in the constructor are built over. The constructor
    /// also hands it to the WAL ceiling, the cost fold runner, the clock correction journal and the
    /// pending-work query.
    /// </summary>
    private TalroVia.Persistence.Engine.DatastoreWriter writer;
    /// <summary>
    /// The audit writer from Bind. The same instance is exposed as Audit and passed to the
    /// operations the constructor builds, together with BranchUid and RegisterUid.
    /// </summary>
    private TalroVia.Persistence.Audit.AuditWriterService audit;
    /// <summary>
    /// The SystemClock from Bind, also exposed as Clock. The oplog's hybrid logical clock, the
    /// approval grants and the timestamping stores are all built over this one instance.
    /// </summary>
    private TalroVia.Composition.SystemClock clock;
    private bool disposed;
    private TalroVia.Presentation.ViewModels.ShellViewModel shell;
    /// <summary>
    /// A delegate rather than a value, so each call reads the monitor's current confidence. It
    /// falls back to the reading taken at start, and then to Unknown. The constructor hands the
    /// same delegate to the stores and calls it inside each cost fold context.
    /// </summary>
    private System.Func<TalroVia.Core.Time.TimeConfidence> clockConfidence;
    private TalroVia.Application.CustomerDisplay.CustomerDisplayCoordinator? customerDisplay;
    private TalroVia.Persistence.Interchange.Library.SqliteLibraryStore? libraryStore;
    private TalroVia.Adapters.Lan.UdpPeerDiscovery? peerDiscovery;
    /// <summary>
    /// Built from the device ordinal, the device install epoch (0 when the launch carries none) and
    /// a hybrid logical clock over the system clock. It is handed to the adjustment, expense,
    /// ledger, supplier payment, purchase and sale finalisation writers.
    /// </summary>
    private TalroVia.Persistence.Stores.OplogWriter oplog;
    private System.Action<Avalonia.Controls.Control>? showScreen;
    private System.Collections.Generic.List<System.IAsyncDisposable> schedules;
    private TalroVia.Application.Licensing.LicenceMemory? licenceMemory;
    private TalroVia.Presentation.CustomerDisplay.CustomerDisplayWindow? customerDisplayWindow;
    private TalroVia.Presentation.CustomerDisplay.CustomerDisplayViewModel? customerDisplayModel;
    private TalroVia.Application.Sales.SalesCart salesCart;
    /// <summary>
    /// Book integrity checking, built over BooksIntegrity with the system TimeProvider and the log.
    /// </summary>
    private TalroVia.Application.Finance.BooksCheckHost booksCheck;
    /// <summary>
    /// The approval broker. Its prompt router reads stockApprovals, cashScreen and salesScreen
    /// through lambdas when a prompt is raised, not when the broker is built.
    /// </summary>
    private TalroVia.Application.Security.IApprovalBroker approvals;
    /// <summary>
    /// The last source the approval prompt router tries. Because the router reads it through a
    /// lambda, it takes part only once it has been assigned.
    /// </summary>
    private TalroVia.Presentation.ViewModels.SalesViewModel salesScreen;
    private bool navigationHeldByLockout;
    /// <summary>
    /// Created in the constructor, together with the Production page caching policy.
    /// </summary>
    private TalroVia.Composition.PageCache pages;
    private bool licenceJudgedOnce;
    private TalroVia.Application.Sales.SaleCorrectionReopening? correctionInProgress;
    private TalroVia.Application.Sales.CartDurabilityService? cartDurability;
    private TalroVia.Presentation.Input.ScanInputSettings scanInput;
    private System.Threading.CancellationTokenSource? replicating;
    private TalroVia.Presentation.Navigation.BarcodeLabelsIntent? pendingBarcodeLabelsIntent;
    private TalroVia.Application.Settings.SettingScopeContext? customerDisplayScope;
    private System.Net.Http.HttpClient? cloudHttpClient;
    private Avalonia.Threading.DispatcherTimer? statusClock;
    private TalroVia.Application.Catalog.SearchRebuildState searchRebuild;
    private TalroVia.Application.Features.Promotions.PromotionCatalogue promotionCatalogue;
    private TalroVia.Composition.ProductPictureFetcher productPictureFetch;
    private TalroVia.Presentation.Navigation.StockIntent? pendingStockIntent;
    private System.Guid? pendingSaleUid;
    private System.Guid? pendingReturnUid;
    private TalroVia.Presentation.Navigation.ReportsIntent? pendingReportsIntent;
    private TalroVia.Presentation.Navigation.PurchasesIntent? pendingPurchasesIntent;
    private TalroVia.Presentation.Navigation.ProductsIntent? pendingProductsIntent;
    private TalroVia.Presentation.ViewModels.OrdersDrill? pendingOrdersDrill;
    private TalroVia.Presentation.Navigation.CustomerIntent? pendingCustomerIntent;
    private System.Threading.Timer? licenceCheckTimer;
    private TalroVia.Persistence.Interchange.SqliteImportSnapshotReader importSnapshots;
    private TalroVia.Composition.ApplicationHost.CustomerDisplayProfile customerDisplayProfile;
    private Avalonia.Threading.DispatcherTimer? customerDisplayMoveTimer;
    private TalroVia.Presentation.CustomerDisplay.CustomerDisplayViewModel? customerDisplayLogoShown;
    private TalroVia.Persistence.Sync.SqliteConflictSettlement conflictSettlement;
    /// <summary>
    /// The post-sale document source. In the constructor, UseInvoices and UseStoreCreditVoucher are
    /// each called with it, so invoices and voucher pages hang off this one object.
    /// </summary>
    private TalroVia.Composition.HostCompletionDocuments completionDocuments;
    private System.Threading.Tasks.Task<TalroVia.Adapters.Lan.ChannelVerdict?>? branchChannelStarting;
    private System.Threading.Tasks.Task<bool>? branchNetworkSwitchedOn;
    /// <summary>
    /// Approval grants timed by the system clock. The broker receives this instance.
    /// </summary>
    private TalroVia.Application.Security.ApprovalGrants approvalGrants;
    private int versionReportSkips;
    private TalroVia.Application.Updates.UpdateCheckHost updateCheckHost;
    /// <summary>
    /// The first source the approval prompt router reads. The router reads it through a lambda, so
    /// whatever the field holds when a prompt is raised is what the router sees.
    /// </summary>
    private TalroVia.Presentation.ViewModels.IApprovalSurface? stockApprovals;
    private TalroVia.Core.Formatting.ValueFormatter salesFormatter;
    private TalroVia.Composition.ReplicationWake replicationWake;
    private TalroVia.Presentation.Navigation.NavigationDestination? licenceShownDestination;
    /// <summary>
    /// The shortcut map shared across the host. The interface language gets it as its Keyboard. The
    /// constructor adopts the shop-wide overrides (profile Guid.Empty) into it, and its Editing is
    /// built over the same map, so every holder works on one set of keys.
    /// </summary>
    private TalroVia.Application.Sales.ShortcutMap keyboard;
    private TalroVia.Persistence.Interchange.Library.SqliteImportCommit importCommit;
    private bool followingScanInputSettings;
    private bool followingBranchNetworkSetting;
    private TalroVia.Presentation.ViewModels.ITradeInModal? customerDisplayWatchedModal;
    private Avalonia.Controls.Window? customerDisplayWatchedMain;
    private bool customerDisplaySnapped;
    private bool customerDisplaySnapGaveUp;
    private bool customerDisplayOnSales;
    private TalroVia.Application.Sales.SalesCart? customerDisplayCart;
    private System.IAsyncDisposable? clockUpkeep;
    /// <summary>
    /// Assigned by ComposeCashManagement to the till's view model. The approval router reads it
    /// through a lambda, so till prompts can reach the cash screen only after that page has been
    /// composed once.
    /// </summary>
    private TalroVia.Presentation.ViewModels.CashManagementViewModel? cashScreen;
    private TalroVia.Application.Printing.InvoiceLogo? brarivanLogo;
    private Avalonia.Threading.DispatcherTimer? alertRefresh;
    private TalroVia.Presentation.ViewModels.TradeInScanViewModel? tradeInScanPanel;
    private TalroVia.Application.Network.SplitBrainLedger splitBrainLedger;
    private TalroVia.Composition.SharedDatasetService sharedDataset;
    /// <summary>
    /// The scheduler from Bind, the same instance as Scheduler. Authentication, the approval broker
    /// and the completion documents receive it.
    /// </summary>
    private TalroVia.Composition.BackgroundScheduler scheduler;
    private TalroVia.Presentation.Sales.SalesView? salesView;
    private System.Guid? salesKeptFor;
    private List<object> restoredLotNotices;
    private bool rejudgeInFlight;
    private System.Threading.Tasks.Task? rebuild;
    private TalroVia.Composition.PurchaseUnitNameCache purchaseUnitNames;
    private System.Guid? provenCoordinator;
    private TalroVia.Application.Features.Promotions.PromotionService? promotionService;
    private TalroVia.Application.StaffPay.IPayslipCoverageReader? payslipCoverage;
    private TalroVia.Persistence.Network.PairingService pairing;
    private TalroVia.Application.Onboarding.Access.LiteRegistrationRetry? liteRegistration;
    private System.IAsyncDisposable? licenceMemoryFlushSchedule;
    private TalroVia.Persistence.Licensing.LicenceEvidenceReader? licenceEvidence;
    private TalroVia.Composition.BranchJoin joinBranch;
    private bool issuesForThisBranch;
    private TalroVia.Persistence.Inventory.SqliteDeviceUnitWriter deviceUnitWriter;
    private Avalonia.Controls.Screens? customerDisplayWatchedScreens;
    private bool customerDisplayTextSending;
    private bool customerDisplayTextDirty;
    private long customerDisplayTenderGeneration;
    private TalroVia.Presentation.CustomerDisplay.CustomerDisplayLanguageResolver? customerDisplayLanguage;
    private System.Threading.ITimer? cardSettlementTimer;
    private TalroVia.Application.Settings.BusinessTypeVocabularyApplier businessTypeVocabulary;
    private TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditDraftStore? bulkEditDrafts;
    private TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditColumnSetStore? bulkEditColumnSets;
    private TalroVia.Persistence.Engine.DatastoreReader auditReader;
    private bool windowInputHooked;
    /// <summary>
    /// Built over the writer and the datastore path.
    /// </summary>
    private TalroVia.Persistence.Engine.WalCeiling walCeiling;
    private System.Guid? versionReportCoordinator;
    private long typedAddressAskedTicks;
    private TalroVia.Sync.SyncJournal syncJournal;
    private TalroVia.Composition.StockOnHandCartAdvisor? stockAdvisor;
    private TalroVia.Persistence.Engine.DatastoreReader? staffReportReader;
    private string splitBrainLastLogged;
    private TalroVia.Composition.SharedReconcileTrigger sharedReconcile;
    private TalroVia.Presentation.Setup.SetupNavigator? setupNavigation;
    private TalroVia.Application.Network.PeerAdvertisement selfAdvertisement;
    private TalroVia.Presentation.Input.ScanSoundCoordinator? scanSound;
    private TalroVia.Presentation.Input.ScanBeepListener? scanBeep;
    private TalroVia.Composition.ApplicationHost.CartLineEditors salesLineEditors;
    private (System.Guid branch, int heard, int asking)? reportedTargets;
    private (System.Guid? DeviceUid, int Asked, int Forgeries)? reportedCoordinator;
    private TalroVia.Composition.BranchReplication replication;
    private System.Guid? registerUid;
    private TalroVia.Application.Onboarding.Access.IConnectivityMonitor? recoveryConnectivity;
    private TalroVia.Persistence.Network.FileReceivedPepperStore receivedPeppers;
    private TalroVia.Application.PurchaseDocuments.IPurchaseDocumentFiles? purchaseDocumentOutput;
    private TalroVia.Composition.ProductTaxRates productTaxRates;
    /// <summary>
    /// Works over the print job store. It resolves printers with ResolvePrinter, records failures
    /// in PrintFailures, and consults IsHeldByPrintingOff.
    /// </summary>
    private TalroVia.Adapters.Hardware.Queue.PrintQueueWorker printWorker;
    private System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<TalroVia.Application.Network.DiscoveredPeer>>>? pictureFetchPeers;
    private bool payCommissionComposed;
    private bool pagesSawSalesOnly;
    private int pageGeneration;
    private TalroVia.Adapters.Lan.UdpPeerDiscovery? nudgeSender;
    private TalroVia.Composition.BranchNudgeEmitter nudgeEmitter;
    private TalroVia.Application.Network.NudgeAdmission nudgeAdmission;
    private bool markRepaired;
    private bool lockoutStartAudited;
    private bool lockoutDeferred;
    private bool licenceStartReached;
    private TalroVia.Composition.CoalescedRun? licenceRejudge;
    private bool licenceMemoryWired;
    private TalroVia.Persistence.Interchange.Library.SqliteLibraryDeletion libraryDeletion;
    private long lastInputTicks;
    private System.Threading.CancellationTokenSource integrityChecksCancel;
    private System.IAsyncDisposable? inactivityWatch;
    private TalroVia.Application.Security.GoogleAdministratorRecovery? googleRecovery;
    private TalroVia.Application.Onboarding.Access.GoogleReauthentication? googleReauthentication;
    private System.Net.Http.HttpClient? googleHttp;
    private TalroVia.Application.Licensing.EntitlementClock? entitlementClock;
    /// <summary>
    /// Seeded with the high-water mark read at start when the launch has one, otherwise with the
    /// mark store's current reading, so it starts from the newest known mark.
    /// </summary>
    private TalroVia.Core.Time.EffectiveTimeRecorder effectiveTime;
    private TalroVia.Persistence.Stores.SqliteDatastoreSealStore? datastoreSealStore;
    private bool customerDisplayTextStarted;
    private int customerDisplayTextQueued;
    private long customerDisplayProfileTicket;
    private int customerDisplayPoleUnreachable;
    private int customerDisplayOnMainDisplay;
    private string customerDisplayLogoApplied;
    private TalroVia.Application.Sales.SalesCart correctionWatchedCart;
    private TalroVia.Adapters.Cloud.NetworkChangeConnectivityMonitor? connectivity;
    /// <summary>
    /// The live clock monitor. Its CurrentConfidence is the first value clockConfidence tries
    /// before falling back.
    /// </summary>
    private TalroVia.Core.Time.ClockIntegrityMonitor clockMonitor;
    private int cardSettlementRunning;
    /// <summary>
    /// One of three Lock objects the constructor creates separately, together with
    /// accountFundingGate and integrityRunGate. No two of these areas share a lock, so holding one
    /// does not block the others.
    /// </summary>
    private System.Threading.Lock cardSettlementGate;
    private TalroVia.Application.Interchange.BulkCreate.BulkCreateShop bulkCreateShop;
    private bool brarivanLogoRead;
    /// <summary>
    /// Checks an approver's credentials against the same users, credentials, failure store,
    /// policies, KDF and CredentialPeppers that authentication uses. The approval broker receives
    /// it.
    /// </summary>
    private TalroVia.Application.Security.ApproverVerification approverVerification;
    private long alertsDayCheckedMinute;
    private System.DateOnly? alertsBusinessDay;
    private TalroVia.Application.Alerts.EvaluatedAlertTally alertTally;
    private TalroVia.Presentation.ViewModels.MoneyAccountFundingViewModel accountFundingModel;
    private TalroVia.Persistence.Stores.SqliteAccessSetupStore? accessSetupStore;
    private TalroVia.Application.StaffPay.ViewStaffOwedOperation? viewStaffOwed;
    private TalroVia.Application.StaffPay.ViewSalariesAndWagesOperation? viewSalariesAndWages;
    private TalroVia.Presentation.ViewModels.UpdateViewModel? updateScreen;
    private bool tradeInOnClientTill;
    private TalroVia.Persistence.Stores.SqliteTelephoneCeremonyStore? telephoneStore;
    /// <summary>
    /// Starts as a catalogue built from no groups. TaxResolver reads this field through a lambda on
    /// each resolve, so assigning a new catalogue here takes effect without rebuilding the
    /// resolver.
    /// </summary>
    private TalroVia.Application.Tax.TaxGroupCatalogue taxCatalogue;
    private TalroVia.Application.Backup.SurveyFactoryResetOperation? surveyFactoryReset;
    private TalroVia.Persistence.StaffPay.SqliteStaffPayMoneyReader? staffPayMoney;
    private TalroVia.Application.StaffPay.StaffPayDocuments? staffPayDocuments;
    private TalroVia.Application.StaffPay.StaffPayOperations? staffPay;
    private TalroVia.Application.Catalog.Search.SearchTermsChanged? searchTermsChanged;
    private TalroVia.Application.Settings.SaveRefundPolicyOperation? saveRefundPolicy;
    private TalroVia.Application.Numbering.SaveNextNumberOperation? saveNextNumber;
    private TalroVia.Application.SalespersonCommission.StaffListSalespeople? salespeople;
    private TalroVia.Application.Sales.ShortcutRouter salesRouter;
    private TalroVia.Application.Sales.ReturnService? returnService;
    private TalroVia.Application.Numbering.RestoreShippedNumberingOperation? restoreShippedNumbering;
    private TalroVia.Application.Sales.SettingsRefundPolicySource? refundPolicySource;
    private TalroVia.Composition.PurchaseDocumentPdfService? purchaseDocumentPdf;
    private TalroVia.Persistence.Stores.SqlitePromotionStore? promotionStore;
    private TalroVia.Persistence.Stores.SqlitePromotionLabelReads? promotionLabelReads;
    private TalroVia.Persistence.Stores.SqlitePromotionProductFinder? promotionFinder;
    private TalroVia.Application.Catalog.ProductsDashboardQuery? productsDashboard;
    private TalroVia.Application.Catalog.ViewProductListOperation? productList;
    private TalroVia.Application.Catalog.ViewProductHistoryOperation? productHistory;
    private TalroVia.Application.Catalog.ViewProductDetailsOperation? productDetails;
    private TalroVia.Adapters.Hardware.Transports.PrinterDiscovery? printerDiscovery;
    private int pictureStripDrawn;
    private System.Guid? pendingPayslip;
    private TalroVia.Application.Sales.OrdersDashboardQuery? ordersDashboard;
    private bool openHelpOnAbout;
    private TalroVia.Application.Customers.OpenCustomerHistoryOperation? openCustomerHistory;
    private TalroVia.Presentation.Status.UiNotifier? notifier;
    private TalroVia.Application.Numbering.NextNumberFloorReader? nextNumberFloorReader;
    private TalroVia.Composition.MasterPcConnector? masterPcConnector;
    private TalroVia.Persistence.Network.FileMasterLicenceStore? masterLicences;
    private TalroVia.Core.Time.HighWaterMarkCorrection markCorrection;
    private TalroVia.Application.Security.GuardedOperation<TalroVia.Domain.Inventory.Batch, bool>? lotEditor;
    private bool lockoutLanding;
    private TalroVia.Application.Licensing.LicenceGate? licenceGate;
    private bool licenceCheckStarted;
    private TalroVia.Application.Licensing.LicenceStandingKind lastKindBeforeLockout;
    private TalroVia.Presentation.Receipts.LabelRunSender? labelRunSender;
    private TalroVia.Persistence.Stores.SqliteLabelRunReads? labelRunReads;
    private System.Threading.Lock integrityRunGate;
    private int integrityChecksStarted;
    private TalroVia.Presentation.ViewModels.HelpViewModel? helpScreen;
    private TalroVia.Application.Catalog.GroupPricing? groupPricing;
    private TalroVia.Persistence.Stores.SqliteGroupPriceStore? groupPriceStore;
    private TalroVia.Application.Numbering.GapReportOperation? gapReportOperation;
    private TalroVia.Presentation.ViewModels.FundsGuidanceViewModel? fundsGuidance;
    private TalroVia.Application.Reporting.BranchFreshness? freshness;
    private TalroVia.Application.Backup.FactoryResetOperation? factoryReset;
    private TalroVia.Presentation.Navigation.DraftLeaveGuard draftLeave;
    /// <summary>
    /// Built over lambdas, so the document language and bilingual arrangement are read from
    /// settings on each resolve rather than once at construction.
    /// </summary>
    private TalroVia.Presentation.Receipts.DocumentLanguageResolver documentLanguages;
    private TalroVia.Application.Inventory.DeviceWarrantyContext? deviceWarrantyJudge;
    private TalroVia.Application.Customers.ViewCustomerSalesOperation? customerSales;
    private TalroVia.Application.Customers.ViewCustomerReturnsOperation? customerReturns;
    private TalroVia.Persistence.Stores.SqliteCustomerHistoryReads? customerHistoryReads;
    private TalroVia.Persistence.Stores.SqliteCustomerGroupMemberStore? customerGroupMembers;
    private TalroVia.Application.Inventory.ViewCustomerDevicesOperation? customerDevices;
    private TalroVia.Application.Customers.CustomerBookQuery? customerBook;
    /// <summary>
    /// Created once in the constructor and passed to the sale finalisation service.
    /// </summary>
    private TalroVia.Application.Sync.CounterActivity counterActivity;
    /// <summary>
    /// Built over BranchRole and the same cost fold runner that ConstructBackup receives, so the
    /// background fold and the history clean-up share one runner.
    /// </summary>
    private TalroVia.Application.Sync.CostFoldSchedule costFold;
    private TalroVia.Persistence.SalespersonCommission.SqliteSalesCommissionLedger? commissionLedger;
    private TalroVia.Persistence.Stores.SqliteDeviceCheckInStore? checkInStore;
    private TalroVia.Persistence.Finance.SqliteCardSettlementStore? cardSettlementStore;
    private System.Threading.Lock accountFundingGate;
    private TalroVia.Presentation.MoneyAccountFunding? accountFunding;
    private TalroVia.Application.Onboarding.Access.AccessSetupFlow? accessSetup;
    /// <summary>
    /// Approval attestation over ResolvePermissions and the approval policy in force. The
    /// adjustment, void, expiry override and FEFO override operations receive it.
    /// </summary>
    private TalroVia.Application.Security.ApprovalAttestation approverChecks;
    private EventHandler? printFailureNotifier;
    private TalroVia.Application.Sales.ISaleHistoryWindow? saleHistoryWindow;
    /// <summary>
    /// Run by RunReplicationcycleAsync with the caller's cancellation token.
    /// </summary>
    private BranchReplicationSchedule replicationSchedule;
    private TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditIntent? pendingBulkEditIntent;
    private ScanSoundScope? scanSoundScope;
    private Guid? pendingProductUid;
    /// <summary>
    /// Filled on the first call to LockoutFacts, and returned unchanged by every later call.
    /// </summary>
    private TalroVia.Presentation.Licensing.LicenceLockedOutFacts? lockoutFacts;
    private Task? lockoutFactsRead;
    private BranchChannel? branchChannel;
    private TalroVia.Application.Catalog.Search.SearchCatalogueHost searchCatalogueHost;
    private List<TalroVia.Domain.Sales.CartLineInput> restoredLotChoices;
    /// <summary>
    /// A ConcurrentQueue created empty in the constructor, so rejections can be enqueued and
    /// dequeued from different threads without an outer lock.
    /// </summary>
    private System.Collections.Concurrent.ConcurrentQueue<TalroVia.Application.Licensing.LicenceMemoryRejection> pendingMemoryRejections;
    private Dictionary<TalroVia.Presentation.Navigation.NavigationDestination, TalroVia.Presentation.ViewModels.ReportFamilyPageViewModel> liveReportPages;
    /// <summary>
    /// Branch authority keys kept in the keyring folder and protected through DeviceKeyring. The
    /// branch identity service is built over them.
    /// </summary>
    private TalroVia.Persistence.Keyring.BranchAuthorityKeyStore branchAuthorityKeys;
    private BranchAuthorityIssuer branchAuthority;
    /// <summary>
    /// Starts as an empty list rather than null, so it can be enumerated before any background
    /// integrity run has reported.
    /// </summary>
    private IReadOnlyList<TalroVia.Persistence.Recovery.IntegrityFinding> backgroundIntegrityFindings = [];
    private TalroVia.Application.Network.ManualAddressVerdict? typedAddressLastVerdict;
    private TalroVia.Application.Licensing.TicketlessRegistration? telephoneRegistration;
    /// <summary>
    /// The spooling receipt source, kept with its concrete type. The same instance is SaleReceipts
    /// and is passed to reprinting and to the completion documents.
    /// </summary>
    private TalroVia.Presentation.Sales.SpoolingSaleReceipts spoolingSaleReceipts;
    /// <summary>
    /// A set of (kind, device) pairs. As a HashSet it holds each pair once, so adding a pair that
    /// is already recorded changes nothing.
    /// </summary>
    private HashSet<(TalroVia.Application.Network.SplitBrainKind Kind, Guid DeviceUid)> splitBrainRecorded;
    private TalroVia.Application.StaffPay.IPayCommissionSource? payCommissionSource;
    private TalroVia.Persistence.StaffPay.IPayCommissionSettlement? payCommissionSettlement;
    private Guid? firstAdministratorHandOff;
    private TalroVia.Application.Licensing.DeviceCheckInService? checkInService;

    /// <summary>The device check-in, once composed; null before then and after disposal.</summary>
    private TalroVia.Application.Licensing.DeviceCheckInService? CheckInService => checkInService;
    /// <summary>
    /// Held as a WeakReference, so keeping it does not keep the tab view model alive. A read can
    /// find that the target is already gone.
    /// </summary>
    private WeakReference<TalroVia.Presentation.CustomerDisplay.CustomerDisplayTabViewModel>? customerDisplayTab;
    private System.ComponentModel.PropertyChangedEventHandler? customerDisplayModalHandler;
    private Func<int>? customerDisplayTradeInCount;
    private ProductImageSource? productImages;
    private ProductLeaveGuard? productLeave;
    private TalroVia.Application.PriceLists.PriceListPrinting? priceListPrinting;
    private TalroVia.Application.Parties.IPartyLinkStore partyLinkStore;
    /// <summary>
    /// Seeds document series through the method group NumberingAdministration.Save for this branch.
    /// FirstRunSeeder receives it.
    /// </summary>
    private TalroVia.Application.Numbering.DocumentSeriesSeeder adjustmentSeries;
    /// <summary>
    /// A background reader opened on the datastore path in the constructor, separate from the
    /// writer. RecordCounts reads through it.
    /// </summary>
    private TalroVia.Persistence.Engine.DatastoreReader? countReader;
    private TalroVia.Application.Customers.ViewGroupMembersOperation? viewGroupMembers;
    private TalroVia.Application.Customers.ViewGroupCandidatesOperation? viewGroupCandidates;
    private TalroVia.Application.Customers.ViewCustomerMembershipOperation? viewCustomerMembership;
    private TalroVia.Application.Customers.ViewCustomerGroupsOperation? viewCustomerGroups;
    private TalroVia.Application.Customers.ChangeCustomerGroupOperation? changeCustomerGroup;
    private TalroVia.Application.Customers.AddCustomersToGroupOperation? addCustomersToGroup;
    /// <summary>
    /// The concrete interface language. InterfaceLanguages exposes the same object, and the
    /// document language resolver shares its MissingStrings log.
    /// </summary>
    private TalroVia.Presentation.Localisation.InterfaceLanguage interfaceLanguage;
    private bool customerDisplayTakingQueued;
    private TalroVia.Application.Customers.ViewStoreCreditOwedOperation? viewStoreCreditOwed;
    private TalroVia.Persistence.Customers.SqliteStoreCreditOwedReader? storeCreditOwedReader;

    /// <summary>The variants a serial device may be moved to, set with the serial pages.</summary>
    public TalroVia.Application.Inventory.IDeviceVariantChoices DeviceVariantChoices { get; private set; }
    private StartupFacts? startupFacts;
    private TalroVia.Presentation.Status.UpdateReportAnnouncer? updateAnnouncer;
    private TalroVia.Presentation.ViewModels.ShellViewModel? statusStripShell;
    private List<TalroVia.Presentation.Status.IStatusChipSource>? statusChipSources;
    private bool pictureStripWatched;
    private int updateNoticeDrawn;
    /// <summary>
    /// The same instance as SupplierPayments, kept here with its concrete type.
    /// </summary>
    private SupplierPaymentService supplierPaymentService;
    private TalroVia.Application.Customers.ReceivablesAgeingQuery? receivablesAgeing;
    private TalroVia.Application.Inventory.ViewAdjustmentLineOperation? adjustmentLines;
    private TalroVia.Application.Inventory.ViewAdjustmentDocumentOperation? adjustmentDocument;
    private TalroVia.Application.Onboarding.Access.AccessFinishingService? accessFinishingService;

    /// <summary>
    /// Builds the graph over a started launch. Only <see cref="Bind"/> calls this; the stores come
    /// first, then the services over them, then the Construct* groups in the order they read each
    /// other's members.
    /// </summary>
    private ApplicationHost(SystemClock clock, IMonotonicTime monotonic, IIdGenerator ids, BackgroundScheduler scheduler,
        DatastoreWriter writer, DatastoreReads reads, AuditWriterService audit, ClockIntegrityMonitor monitor,
        IHighWaterMarkStore marks, DataLocation location, LaunchResult launch, int deviceOrdinal, IMemoryHardKdf? kdf,
        ILog log, ILicenceVerificationKeyResolver? licenceKeys)
    {
        // What Bind hands over.
        this.clock = clock;
        this.scheduler = scheduler;
        this.writer = writer;
        this.audit = audit;
        clockMonitor = monitor;
        // Clock, Scheduler and Audit receive the same objects as the private fields just set, so
        // the field and the member name reach one instance.
        Clock = clock;
        Monotonic = monotonic;
        Ids = ids;
        Scheduler = scheduler;
        Audit = audit;
        Reads = reads;
        Location = location;
        Launch = launch;
        DeviceOrdinal = deviceOrdinal;
        Diagnostics = log;
        // Either argument may be null. The fallbacks are a new Argon2idKdf and the production
        // licence key registry.
        Kdf = kdf ?? new Argon2idKdf();
        LicenceKeys = licenceKeys ?? LicenceVerificationKeyRegistry.Production();
        // BranchUid comes from the launch's system branch. It is set before any store because most
        // stores and operations below take it.
        BranchUid = launch.SystemBranchUid;
        DatastorePath = location.DatastorePath;
        RestoreApplied = launch.RestoreApplied;
        // Whether this is a training session depends only on the data folder. Later steps pick the
        // receipt spooler, the live folder and the clearing rule from this flag.
        IsTrainingSession = TrainingMode.IsTrainingFolder(location.Folder);
        // The same confidence the audit writer reads: the live monitor, then the reading taken at
        // start, and Unknown rather than an assumed good clock.
        clockConfidence = () => monitor.CurrentConfidence
                                ?? launch.ClockAtStart?.Clock.Confidence
                                ?? TimeConfidence.Unknown;
        // A local alias for the same delegate, handed to each store below.
        var confidence = clockConfidence;
        // The document terminal identity: this device's ordinal plus the app version. The clock
        // correction authoriser and sale finalisation receive it.
        var terminal = new AuditTerminal(deviceOrdinal, SystemIdentity.AppVersion);
        // A launch with no recorded install epoch gives 0 here. The hybrid logical clock is built
        // over the system clock, and ids come from the shared generator.
        oplog = new OplogWriter(deviceOrdinal, launch.DeviceInstallEpoch ?? 0, new HybridLogicalClock(clock), ids);
        // The recorder starts from the mark taken when the launch checked the clock. Only if there
        // was none does it read the mark store now.
        effectiveTime = new EffectiveTimeRecorder(clock, marks, launch.ClockAtStart?.Mark ?? marks.Read());
        // The collections and caches start empty here rather than null, so they are non-null from
        // construction on.
        schedules = [];
        pages = new PageCache();
        PageCaching = PageCachePolicy.Production;
        liveReportPages = [];
        restoredLotNotices = [];
        restoredLotChoices = [];
        pendingMemoryRejections = new();
        splitBrainRecorded = [];
        splitBrainLedger = new SplitBrainLedger();
        searchRebuild = new SearchRebuildState();
        counterActivity = new CounterActivity();
        purchaseUnitNames = new PurchaseUnitNameCache();
        // Grants are timed by the system clock. The same object goes to the approval broker later
        // in this constructor.
        approvalGrants = new ApprovalGrants(clock);
        keyboard = new ShortcutMap();
        accountFundingGate = new Lock();
        cardSettlementGate = new Lock();
        integrityRunGate = new Lock();
        // The WAL ceiling watches the writer against the datastore file at DatastorePath.
        walCeiling = new WalCeiling(writer, location.DatastorePath);
        // The lambda reads the BranchRole member only when invoked, and BranchRole is assigned
        // further down from the branch identity service. This wrapper can be handed out now, but
        // it must not be invoked before that assignment.
        var branchRole = new BranchRoleSource(token => BranchRole.CurrentAsync(token));

        // Settings and the shop's place: branch, registers, currency.
        Settings = new SettingsService(new SqliteSettingStore(writer, clock, confidence, deviceOrdinal, ids), audit, BranchUid, null);
        BusinessProfiles = new SqliteBusinessProfileStore(writer, clock, confidence, deviceOrdinal);
        Branches = new SqliteBranchStore(writer, clock, confidence, deviceOrdinal);
        Locations = new SqliteLocationStore(writer, clock, confidence, deviceOrdinal);
        Registers = new SqliteRegisterStore(writer, clock, confidence, deviceOrdinal);
        // The base currency is resolved once, at this point, from the branch and register scope.
        // The money-carrying stores and services built after it receive this resolved value.
        BaseCurrency = FormatProfileResolver.ResolveCurrency(Settings, new SettingScopeContext(BranchUid, RegisterUid, null));
        // The edition this datastore was last opened as is read before this build records its own.
        var editions = new SqliteDatastoreEditionStore(writer);
        PreviousDatastoreEdition = editions.Read();
        // The highest edition ever recorded, read before this build records itself.
        // ProductAvailability is opened with it further down.
        var highestEdition = editions.ReadHighest();
        editions.Record(BuildEditionOrBasic, clock.Effective);
        // Only editions with the FreeLimits feature get a history window. It is measured from the
        // business day of the effective clock at each use. Otherwise the window is null, and that
        // null is passed to each sale and return query below.
        saleHistoryWindow = EditionFeatures.Has(Feature.FreeLimits)
            ? new SevenDayHistoryWindow(() => BusinessCalendar().DayOf(Clock.Effective))
            : null;

        // The device, its keys and the branch identity.
        DeviceKeyring = new DpapiDeviceKeyring(location.KeyringFolder);
        branchAuthorityKeys = new BranchAuthorityKeyStore(location.KeyringFolder, DeviceKeyring);
        // One BranchIdentityService serves as both BranchIdentity and BranchRole. From here on,
        // the branchRole lambda created above resolves through it.
        var identity = new BranchIdentityService(writer, branchAuthorityKeys, BranchUid);
        BranchIdentity = identity;
        BranchRole = identity;
        PendingWork = new SqlitePendingWorkQuery(writer);
        ClaimRegistry = new SqliteClaimRegistry(writer, clock, confidence, deviceOrdinal, BranchUid);
        UsbPrinters = new WindowsUsbPrinterEnumerator();
        BluetoothPrinters = new WindowsBluetoothDirectory();
        // No Windows print spooler is built here; null is the value the printer code reads as
        // "no Windows queue", which is what every other platform has.
        WindowsPrinters = null;

        // Languages.
        var catalogSource = new EmbeddedCatalogSource();
        // The interface language reads and stores its choice through settings, reports and marks
        // missing strings, and receives the shortcut map as its Keyboard.
        interfaceLanguage = new InterfaceLanguage(catalogSource, new SettingsInterfaceLanguageStore(Settings),
            MissingResourcePolicy.ReportAndMark, new MissingStringLog(), BusinessLanguage) { Keyboard = keyboard };
        InterfaceLanguages = interfaceLanguage;
        // Both lambdas rebuild the branch and register scope on each call, so a changed document
        // language or bilingual arrangement is picked up without rebuilding the resolver.
        documentLanguages = new DocumentLanguageResolver(catalogSource,
            () => Settings.Effective(SettingsCatalog.DocumentLanguage, new SettingScopeContext(BranchUid, RegisterUid, null)).Value,
            () => Settings.Effective(SettingsCatalog.DocumentBilingualArrangement, new SettingScopeContext(BranchUid, RegisterUid, null)).Value,
            MissingResourcePolicy.ReportAndMark, interfaceLanguage.MissingStrings);
        // Applied only after both the interface and document language objects exist.
        ApplyBusinessLanguage();

        // People: users, roles, credentials, the session.
        Credentials = new SqliteCredentialStore(writer, clock, confidence, deviceOrdinal,
            () => BranchRole.CurrentAsync().GetAwaiter().GetResult() == TalroVia.Application.Network.BranchRole.Coordinator);
        UsernameReservations = new SqliteUsernameReservationStore(writer, clock, confidence, deviceOrdinal);
        var authFailures = new SqliteAuthFailureStore(writer, deviceOrdinal);
        // With a device uid, failures go through a device-bound store that also keeps lockouts in
        // the keyring folder and reads the register lazily. Without one, the plain Sqlite failure
        // store is used.
        AuthFailures = launch.DeviceUid is { } deviceUid
            ? new DeviceBoundAuthFailureStore(new KeyringDeviceLockoutStore(location.KeyringFolder, deviceUid), authFailures,
                audit, BranchUid, () => RegisterUid)
            : authFailures;
        CredentialPolicies = new SqliteCredentialPolicyStore(writer, deviceOrdinal);
        AccountLink = new SqliteEvdeVelAccountLinkStore(writer, clock, confidence, deviceOrdinal);
        // Roles, user roles and users are each wrapped with NotifyPermissionsChanged. UserRoles is
        // built over the already wrapped Roles.
        Roles = new PermissionChangeNotifyingRoleStore(new SqliteRoleStore(writer, clock, confidence, deviceOrdinal), NotifyPermissionsChanged);
        UserRoles = new PermissionChangeNotifyingUserRoleStore(
            new SqliteUserRoleStore(writer, Roles, clock, confidence, deviceOrdinal), NotifyPermissionsChanged);
        Users = new PermissionChangeNotifyingUserStore(new SqliteUserStore(writer, clock, confidence, deviceOrdinal), NotifyPermissionsChanged);
        PermissionCatalogVersions = new SqlitePermissionCatalogVersionStore(writer, clock, confidence, deviceOrdinal);
        ShippedRoleGrants = new SqliteShippedRoleGrantStore(writer, clock, confidence, deviceOrdinal);
        RoleMergeAudit = new SqliteRoleMergeAuditStore(writer);
        // The pepper sits beside the datastore, where a training copy takes it from.
        DevicePeppers = new SidecarDevicePepperStore(Path.Combine(location.Folder, "device.pepper"));
        // ComposeReceivedPeppers assigns the received-pepper store through the ref argument.
        // CredentialPeppers then pairs it with this device's own pepper, read from the sidecar
        // file.
        IReceivedPepperStore received = null!;
        ComposeReceivedPeppers(location.KeyringFolder, ref received);
        CredentialPeppers = new CredentialPeppers(DevicePeppers.Read(), received);
        // The entitlement lock stays null unless ComposeEntitlementLock assigns one.
        // PermissionSession receives whichever value results.
        IEntitlementLock? entitlementLock = null;
        ComposeEntitlementLock(ref entitlementLock);
        Permissions = new PermissionSession(ResolvePermissions, entitlementLock);
        Authentication = new AuthenticationService(Users, Credentials, AuthFailures, CredentialPolicies, Kdf, CredentialPeppers,
            clock, audit, BranchUid, RegisterUid, branchRole, scheduler);
        approverVerification = new ApproverVerification(Users, Credentials, AuthFailures, CredentialPolicies, Kdf,
            CredentialPeppers, clock, audit, BranchUid, RegisterUid);
        approverChecks = new ApprovalAttestation(ResolvePermissions, ApprovalPolicyNow);
        // The session lock needs a register uid. A device with no register gets Guid.Empty.
        Lock = new SessionLock(audit, BranchUid, RegisterUid ?? Guid.Empty);
        // User administration takes the device pepper read directly, while authentication and
        // approver verification use CredentialPeppers, which also carries the received peppers.
        UserAdministration = new UserAdministrationService(Users, UsernameReservations, Credentials, CredentialPolicies, Kdf,
            DevicePeppers.Read(), clock, ids, audit, BranchUid, RegisterUid, branchRole);
        RoleAdministration = new RoleAdministration(Roles, UserRoles, ids, audit, BranchUid, RegisterUid, branchRole);
        // An approval is asked on the page in front: a stock page's approvals, the cash screen, then the
        // sales screen.
        approvals = new ApprovalBroker(
            new ApprovalPromptRouter(() => InterfaceLanguages, () => stockApprovals, () => cashScreen, () => salesScreen),
            approverVerification, ResolvePermissions, ApprovalPolicyNow, audit, BranchUid, RegisterUid,
            new SignInDirectory(Users, Credentials, UserRoles), scheduler, approvalGrants);

        // The licence.
        ILicenceTokenStore asideLicence = null!;
        Func<LicenceTokenClaims, bool> licenceFits = null!;
        // ComposeLicenceFit supplies the aside token store and the fit check through refs. Both
        // are used only after the call returns.
        ComposeLicenceFit(location.KeyringFolder, ref asideLicence, ref licenceFits);
        // The licence token and its device binding are files in the keyring folder. The
        // verification keys are the ones chosen at the start of the constructor.
        Licence = new LicenceLifecycleService(new FileLicenceTokenStore(location.KeyringFolder, "licence.token"),
            new FileLicenceDeviceBindingStore(location.KeyringFolder, "licence.binding"), LicenceKeys, asideLicence, licenceFits);
        // The startup judgement: what the licence gate's first read hands back.
        LicenceState = launch.DeviceUid is { } licensedDevice
            ? Licence.LoadPersisted(licensedDevice, Clock.Effective)
            : LicenceLifecycleResult.Refused(LicenceLifecycleFailure.MissingLocalLicence);
        // Licence memory is constructed after LicenceState exists.
        ConstructLicenceMemory(location);

        // Numbering and the operation journal.
        NumberingSeries = new SqliteNumberingSeriesStore(writer, clock, confidence, deviceOrdinal);
        // The counter access is kept as a local so the same object becomes NumberingCounters and
        // is passed to numbering administration.
        var numberingCounters = new SqliteNumberingCounterAccess(writer, deviceOrdinal);
        NumberingCounters = numberingCounters;
        NumberingQueries = new NumberingQueries(NumberingSeries, NumberingCounters, clock);
        // Administration runs with no numbering regime constraints, and with a branch directory
        // read through the writer.
        NumberingAdministration = new NumberingAdministration(NumberingSeries, Branches, Registers, ids,
            INumberingRegimeConstraints.None, numberingCounters,
            new SqliteBranchDirectory(writer), audit, BranchUid, RegisterUid);
        Operations = new OperationJournal(new WriterOperationStore(writer), ids);
        OnboardingState = new SqliteOnboardingStateStore(writer, clock, confidence, deviceOrdinal);
        BusinessHistory = new SqliteFinancialHistoryProbe(writer);
        // Opened in the BackgroundReader role with the monotonic clock, so record counts are read
        // apart from the writer's connection.
        countReader = DatastoreReader.Open(location.DatastorePath, DatastoreRole.BackgroundReader, monotonic);
        RecordCounts = new RecordCountStore(countReader);
        DiskSpace = new DiskSpaceMonitor(location.Folder);
        // LatestDiskSpace starts from the reading the launch took, while DiskSpace monitors the
        // data folder.
        LatestDiskSpace = launch.DiskSpace;

        // Catalogue stores.
        Units = new SqliteUnitStore(writer, clock, confidence, deviceOrdinal);
        Categories = new SqliteCategoryStore(writer, clock, confidence, deviceOrdinal);
        Brands = new SqliteBrandStore(writer, clock, confidence, deviceOrdinal);
        // One change signal is shared by the product store, the search index store and the search
        // catalogue host, so the host learns of search-term changes from either store.
        searchTermsChanged = new SearchTermsChanged();
        Products = new SqliteProductStore(writer, BaseCurrency, clock, confidence, deviceOrdinal, searchTermsChanged);
        Barcodes = new SqliteBarcodeStore(writer, clock, deviceOrdinal);
        BarcodeSequence = new SqliteBarcodeSequenceStore(writer, clock, confidence, deviceOrdinal);
        BarcodeTemplates = new SqliteBarcodeTemplateStore(writer, clock, confidence, deviceOrdinal);
        PackLevels = new SqlitePackLevelStore(writer, BaseCurrency, clock, confidence, deviceOrdinal);
        SearchIndex = new SqliteSearchIndexStore(writer, clock, confidence, deviceOrdinal, searchTermsChanged);
        // Product pictures live in their own pictures.db beside the datastore. The image store
        // reads them through the writer plus this file.
        ProductPictures = new ProductPictureFile(Path.Combine(location.Folder, "pictures.db"));
        ProductImageStore = new SqliteProductImageStore(writer, ProductPictures);
        ProductNames = new SqliteProductNameQuery(writer);
        TaxGroups = new SqliteTaxGroupStore(writer, BaseCurrency, clock, confidence, deviceOrdinal);
        // Starts from no groups and an empty mapping. TaxResolver reads the field through its
        // lambda and takes the default group code from settings on each call.
        taxCatalogue = TaxGroupCatalogue.Build([], new Dictionary<Guid, Guid>());
        TaxResolver = new TaxGroupResolver(() => taxCatalogue,
            () => Settings.Effective(SettingsCatalog.TaxDefaultGroupCode, new SettingScopeContext(BranchUid, RegisterUid, null)).Value);
        // Both tax operations receive RebuildTaxCatalogue to call after they change tax groups.
        AdoptTaxGroup = new ActivateTaxGroupOperation(TaxGroups, RebuildTaxCatalogue, audit, BranchUid, RegisterUid, branchRole);
        EnsureSalesTaxGroup = new EnsureSalesTaxGroupOperation(TaxGroups, ids, clock, RebuildTaxCatalogue, audit, BranchUid,
            RegisterUid, branchRole);
        // The permission lambda checks for a signed-in user first. Because && short-circuits,
        // BeginAction runs only when a user exists, and only a user holding SettingsTax can ensure
        // a sales tax group from here.
        productTaxRates = new ProductTaxRates(
            () => Clock.Effective.ToUnixTimeSeconds(),
            IsTaxRegistered,
            () => Permissions.UserUid is not null
                  && Permissions.BeginAction().Has(TalroVia.Application.Security.Permissions.SettingsTax),
            (rate, token) => EnsureSalesTaxGroup.InvokeAsync(Permissions.BeginActionAs(), rate, token),
            StartChargingSalesTaxAsync);

        // Stock.
        StockedProducts = new SqliteStockedProductReader(writer, Units, BaseCurrency);
        StockPositions = new SqliteStockPositionStore(writer, BaseCurrency);
        // One Sqlite ledger serves as both StockLedger and StockMovementHistory, and it is later
        // passed to the variant operations and to count accuracy.
        var ledger = new SqliteStockLedgerStore(writer, StockedProducts, BaseCurrency);
        StockLedger = ledger;
        StockMovementHistory = ledger;
        StockOnHand = new InventoryStockOnHandQuery(StockPositions, BaseCurrency);
        ReorderLevels = new SqliteReplenishmentStore(writer, clock, confidence, deviceOrdinal);
        StockIntegrityFindings = new SqliteStockIntegrityFindingStore(writer);
        // One batch store serves as both BatchPositions and BatchRecords, and it is handed to
        // batch administration and replication.
        var batches = new SqliteBatchStore(writer, clock, BaseCurrency);
        BatchPositions = batches;
        BatchRecords = batches;
        ISerialStore serialStore = null!;
        IUnitRows unitRows = null!;
        IPurchasedDevices purchasedDevices = null!;
        // ComposeUnits fills the serial store, the unit rows and the purchased-devices source
        // through refs. Adjustments and purchases use them below.
        ComposeUnits(ref serialStore, ref unitRows, ref purchasedDevices, ids, branchRole);
        SerialRecords = serialStore;
        // ComposeBatchAdministration sets the lotEditor field through its ref argument.
        ComposeBatchAdministration(batches, ids, branchRole, ref lotEditor);
        UseBatchReplication(batches, ids);
        ParentStockHeld = new SqliteParentStockHeld(writer);
        PackStock = new PackStockReader(PackLevels, StockedProducts, Units);
        // BusinessCalendar() is called at this point and its result handed over. Each later writer
        // that takes a calendar makes its own call.
        StockMovementWriter = new StockLedgerWriter(writer, StockedProducts, ids, clock, confidence, BusinessCalendar(),
            BaseCurrency, deviceOrdinal);
        // The adjustment service writes through StockMovementWriter inside the writer's audit
        // scope, and numbers documents from the shared series.
        AdjustmentWriter = new StockAdjustmentService(StockMovementWriter, writer, NumberingSeries, StockedProducts, StockLedger,
            SerialRecords, unitRows, ids, BusinessCalendar(), BaseCurrency, BranchUid, deviceOrdinal, Operations, oplog,
            withinAudit: WithinAudit(ids));
        UseDeviceUnitReplication();
        AdjustmentHistory = new SqliteAdjustmentHistory(writer);
        Adjustments = new CreateAdjustmentOperation(AdjustmentWriter, StockedProducts, StockPositions, audit, approverChecks,
            BaseCurrency, BranchUid, RegisterUid);
        AdjustmentList = new InventoryHistoryQueries(AdjustmentHistory, new SqliteNegativePositionQuery(writer), StockLedger,
            StockedProducts, audit, BranchUid, RegisterUid);
        VoidAdjustment = new VoidAdjustmentOperation(AdjustmentHistory, AdjustmentWriter, StockLedger, approverChecks, audit,
            BranchUid, RegisterUid);
        StockIntegrity = new StockIntegrityCheck(writer, StockIntegrityFindings, BaseCurrency, clock);
        Inventory = new InventoryQueries(StockPositions, StockLedger, StockedProducts, ReorderLevels, audit, BranchUid,
            RegisterUid, branchRole);

        // Catalogue services.
        ProductAvailability = NewestProductsAvailability.Open(highestEdition, new SqliteNewestProductReader(writer),
            FreeLimitsPolicy.MaxProducts);
        IVariantOptionWords optionWords = null!;
        IFindOptionVocabulary findVocabulary = null!;
        ComposeVariantStore(writer, clock, confidence, ref optionWords, ref findVocabulary);
        // With an availability, search only offers products it allows. Without one, the plain
        // Sqlite catalogue source is searched. Both read the business day through BusinessDayNow.
        searchCatalogueHost = new SearchCatalogueHost(
            ProductAvailability is { } availability
                ? new AvailableOnlyCatalogueSource(new SqliteSearchCatalogueSource(writer, BusinessDayNow), availability)
                : new SqliteSearchCatalogueSource(writer, BusinessDayNow),
            searchTermsChanged, TimeProvider.System, log);
        CatalogGroups = new CatalogGroupAdministration(Categories, Brands, ids, audit, BranchUid, RegisterUid, branchRole);
        Catalog = new CatalogAdministration(Products, Barcodes, BarcodeSequence, Units, StockOnHand, StockMovementHistory, ids,
            audit, BranchUid, RegisterUid, branchRole, PackLevels);
        // Counter stock takes SellableLocationOrNone as a method group, so the selling location is
        // looked up at each read.
        var counterStock = new CounterStockReader(Units, StockPositions, ReorderLevels, SellableLocationOrNone);
        // The group prices are read when a search asks for them, by which time the customer groups exist.
        ProductSearch = new ProductSearchOperation(SearchIndex, Products, audit, BranchUid, RegisterUid, counterStock, Units,
            optionWords, searchCatalogueHost, PackLevels,
            () =>
            {
                ICartGroupPrices prices = null!;
                ReadGroupPricesForSearch(ref prices);
                return prices;
            },
            ParentStockHeld, Barcodes, Categories, Brands, ProductAvailability);
        // The lambda begins an action as the signed-in user at each pick, not once at
        // construction.
        ProductPicking = new ProductPicking(ProductSearch, () => Permissions.BeginActionAs());
        IParentVariantSource parentVariants = null!;
        // ComposeParentVariants supplies the source through a ref, and CartLineAdds later uses it
        // to tell parent products apart.
        ComposeParentVariants(ref parentVariants);
        ParentVariants = parentVariants;
        // Barcode lookup also consults the barcode templates and pack levels, and the GTIN form
        // lookup builds on it.
        BarcodeLookup = new BarcodeLookupOperation(Barcodes, Products, BarcodeTemplates, audit, BranchUid, RegisterUid, PackLevels);
        GtinFormLookup = new GtinFormLookupOperation(Barcodes, BarcodeLookup, audit, BranchUid, RegisterUid);
        ComposeVariantOperations(ids, branchRole, ledger);

        // Parties: customers, suppliers, their ledgers.
        CustomerGroups = new SqliteCustomerGroupStore(writer, clock, confidence, deviceOrdinal);
        Customers = new SqliteCustomerStore(writer, BaseCurrency, ids, clock, confidence, deviceOrdinal);
        CustomerCodes = new SqliteCustomerCodeSequenceStore(writer, clock, confidence, deviceOrdinal);
        // Customer codes come from their own sequence store, and customer settings are read
        // through Settings.
        CustomerAdmin = new CustomerAdministration(Customers, CustomerGroups, ids, audit, BranchUid, RegisterUid, BaseCurrency,
            CustomerCodes, Settings, branchRole);
        Suppliers = new SqliteSupplierStore(writer, ids, clock, confidence, deviceOrdinal);
        // The party ledger writes oplog entries, so customer balance changes take part in
        // replication with the other oplog writers.
        CustomerLedger = new SqlitePartyLedgerStore(writer, BaseCurrency, clock, confidence, deviceOrdinal, oplog, ids);
        partyLinkStore = new SqlitePartyLinkStore(writer, clock, confidence, deviceOrdinal);
        // Party links keep their concrete store in partyLinkStore and join customers, suppliers
        // and the customer ledger.
        PartyLinks = new PartyLinkService(partyLinkStore, Customers, Suppliers, CustomerLedger, ids, audit, BranchUid,
            RegisterUid, branchRole, new SqliteCustomerSellerReads(writer));
        CustomerCredit = new CreditAdministration(Customers, CustomerLedger, Settings, CustomerGroups, audit, BranchUid,
            RegisterUid, BaseCurrency, branchRole);
        CreditInvoices = new SqliteCreditInvoiceStore(writer, clock, confidence, deviceOrdinal, ids, BranchUid);
        KhataIntegrity = new SqliteKhataIntegrity(writer, BaseCurrency);
        IStoreCreditStore storeCredits = null!;
        // ComposeStoreCredits assigns the store through its ref argument before StoreCredits is
        // set.
        ComposeStoreCredits(ref storeCredits);
        StoreCredits = storeCredits;

        // Money: accounts, expenses, the books.
        ExpenseCategories = new SqliteExpenseCategoryStore(writer, clock, confidence, deviceOrdinal);
        // Accounts and expenses take WithinAudit(ids), so their writes run inside an audit scope.
        Accounts = new SqliteFinancialAccountStore(writer, clock, confidence, deviceOrdinal, BaseCurrency, WithinAudit(ids));
        Expenses = new SqliteExpenseStore(writer, BaseCurrency, clock, confidence, deviceOrdinal, BusinessCalendar(), BranchUid, ids,
            oplog, WithinAudit(ids));
        FinancialLedger = new SqliteFinancialLedgerQuery(writer);
        AccountMovements = new SqliteAccountMovementStore(writer);
        PaymentMethods = new SqlitePaymentMethodStore(writer, clock, confidence, deviceOrdinal);
        PaymentMethodNaming = new CatalogPaymentMethodNaming(InterfaceLanguages, catalogSource);
        // This finance seeder gets its own PaymentMethodSeeder, and FirstRunSeeder gets a second
        // one below. Both work over the same PaymentMethods store.
        FinanceSeeder = new FinanceSeeding(ExpenseCategories, Accounts, ids, new PaymentMethodSeeder(PaymentMethods, ids));
        MoneyPosition = new ViewMoneyPositionOperation(Accounts, audit, BranchUid, RegisterUid);
        MoneyAccounts = new MoneyAccounts(Accounts, PaymentMethods, PaymentMethodNaming, AccountMovements, BranchUid, BaseCurrency);
        ViewMoneyAccounts = new ViewMoneyAccountsOperation(MoneyAccounts, audit, BranchUid, RegisterUid);
        IAccountLineNamer accountLines = null!;
        // ProvideAccountLineNamer assigns the namer through its ref argument, and the statement
        // operation uses it to name lines.
        ProvideAccountLineNamer(ref accountLines);
        ViewAccountStatement = new ViewAccountStatementOperation(MoneyAccounts, audit, BranchUid, RegisterUid, accountLines);
        // Saving an account reads the business day of the effective clock when it runs.
        SaveAccount = new SaveAccountOperation(Accounts, ids, audit, BranchUid, RegisterUid, branchRole, PaymentMethods, clock,
            () => BusinessCalendar().DayOf(Clock.Effective));
        ArchiveAccount = new ArchiveAccountOperation(Accounts, PaymentMethods, ids, audit, BranchUid, RegisterUid, branchRole);
        SetUsedAtCounter = new SetUsedAtCounterOperation(Accounts, PaymentMethods, ids, audit, BranchUid, RegisterUid, branchRole);
        ConfigurePaymentMethod = new SavePaymentMethodOperation(PaymentMethods, ids, audit, BranchUid, RegisterUid, branchRole,
            Accounts);
        BooksIntegrity = new SqliteBooksIntegrity(writer);
        booksCheck = new BooksCheckHost(BooksIntegrity, TimeProvider.System, log);

        // Purchases.
        PurchaseBillBalances = new SqlitePurchaseBillStore(writer, BaseCurrency);
        // The explicit cast requires the purchase bill store to implement ISupplierPaymentStore as
        // well. Otherwise it throws InvalidCastException here, during construction.
        SupplierPaymentHistory = (ISupplierPaymentStore)PurchaseBillBalances;
        // One supplier payment service backs both the field and SupplierPayments, and purchase
        // bills pay through the same instance.
        var supplierPayments = new SupplierPaymentService(writer, NumberingSeries, Suppliers, Operations, oplog, clock, confidence,
            ids, BusinessCalendar(), BaseCurrency, BranchUid, RegisterUid, deviceOrdinal, WithinAudit(ids));
        supplierPaymentService = supplierPayments;
        SupplierPayments = supplierPayments;
        // Purchase bills check lot and expiry through RequiresLotAndExpiryOnReceipt and resolve
        // the business country through BusinessCountryOf, both passed as delegates.
        PurchaseBills = new PurchaseBillService(StockMovementWriter, NumberingSeries, Suppliers, StockedProducts, BatchRecords,
            Accounts, Operations, oplog, clock, ids, BusinessCalendar(), BaseCurrency, BranchUid, deviceOrdinal,
            supplierPayments, purchasedDevices, BusinessCountryOf, requireLotAndExpiry: RequiresLotAndExpiryOnReceipt,
            withinAudit: WithinAudit(ids));
        PurchaseBillVoids = new PurchaseBillVoidService(StockMovementWriter, writer, StockLedger, Operations, oplog, ids,
            BaseCurrency, BranchUid, deviceOrdinal, WithinAudit(ids));
        PurchaseReturnable = new SqlitePurchaseReturnStore(writer, BaseCurrency, StockedProducts);
        PurchaseReturns = new SqlitePurchaseReturnWriter(writer, StockMovementWriter, ids, clock, confidence, deviceOrdinal,
            BaseCurrency, Operations, oplog, WithinAudit(ids));
        PurchaseMoneyIntegrity = new SqlitePurchaseMoneyIntegrity(writer, BaseCurrency, deviceOrdinal);
        // Procurement queries gather every purchase store built above. The ageing boundaries come
        // from the lambda below.
        Procurement = new ProcurementQueries(Suppliers, PurchaseBills, PurchaseBillBalances, SupplierPayments,
            SupplierPaymentHistory, PurchaseReturns, PurchaseReturnable, PurchaseBillVoids,
            // The payables ageing boundaries in days: not overdue, 1-30, 31-60, 61-90, 91+.
            () => [30, 60, 90], CustomerLedger, ids, audit, BaseCurrency, BranchUid, RegisterUid, branchRole);

        // Printing.
        PrintJobs = new SqlitePrintJobStore(writer, clock, deviceOrdinal);
        Reprints = new SqliteReprintLog(writer, clock);
        ReceiptQrKeys = new SqliteReceiptQrKeyStore(writer, clock);
        Printers = new SqlitePrinterConfigurationStore(writer);
        PrintFailures = new PrintFailureLog();
        printWorker = new PrintQueueWorker(PrintJobs, ResolvePrinter, PrintFailures, IsHeldByPrintingOff);
        // Whether the receipt printer is shared is read from settings each time the configure
        // operation asks.
        ConfigurePrinter = new ConfigurePrinterOperation(Printers, ids, deviceOrdinal, audit, BranchUid, RegisterUid,
            () => Settings.Effective(SettingsCatalog.ReceiptPrinterShared, new SettingScopeContext(BranchUid, RegisterUid, null)).Value);
        TestPrint = new TestPrintOperation(new PrinterTester(BuildPrinter), audit, BranchUid, RegisterUid);
        // With no printer a document becomes a PDF in the receipts folder, as each printer's own spooler does.
        var receiptSpooler = new ReceiptSpooler(PrintJobs, ids, ReceiptPrinterIfOn) { FallbackFolder = Path.Combine(Location.Folder, ReceiptFolderName) };
        // In a training session the spooler is wrapped so receipts carry the training band text in
        // the interface language.
        ReceiptSpooler = IsTrainingSession
            ? new TrainingReceiptSpooler(receiptSpooler, () => InterfaceLanguages.Text(TrainingStringKeys.ReceiptBand))
            : receiptSpooler;
        // The free reprint count is read once here and cast to int. The same number goes to both
        // the reprint operation and the reprint service.
        var reprintFreeCopies = (int)Settings.Effective(SettingsCatalog.ReprintFreeCopies,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;
        ReprintService = new ReprintService(
            new ReprintOperation(Reprints, ids, clock, reprintFreeCopies, audit, BranchUid, RegisterUid),
            new ReprintExcessAuthorisation(audit, BranchUid, RegisterUid), Reprints, reprintFreeCopies);
        NoSaleDrawer = new NoSaleDrawerOpen(ReceiptSpooler, ids, audit, BranchUid, RegisterUid);
        // Receipt composition is read on demand: once with no width, and once for a given paper
        // width. QR keys are fetched at each use.
        spoolingSaleReceipts = new SpoolingSaleReceipts(ReceiptSpooler,
            () => ReceiptCompositionNow(new SettingScopeContext(BranchUid, RegisterUid, null)),
            () => ReceiptQrKeys.Current(), HasThermalReceiptPrinter, DrawerOpensOnSaleOn,
            width => ReceiptCompositionNow(new SettingScopeContext(BranchUid, RegisterUid, null), width));
        SaleReceipts = spoolingSaleReceipts;
        // The business name printed on documents is read from the business profile at each use,
        // and customers are looked up by uid.
        completionDocuments = new HostCompletionDocuments(ReceiptPrinterIfOn, spoolingSaleReceipts,
            uid => Customers.Find(uid), () => PrintedBusinessNameOf(BusinessProfiles.Read()), scheduler,
            () => MainWindow(), ReceiptPrintersIfOn, ReceiptSpoolerFor);
        // The A4 invoice after a sale, saved in the folder Settings → Invoice design names.
        UseInvoices(completionDocuments, new SettingScopeContext(BranchUid, RegisterUid, null));
        // A store credit voucher's own page, for the PDF and the share of a document that carries one.
        UseStoreCreditVoucher(completionDocuments, new SettingScopeContext(BranchUid, RegisterUid, null));

        // The counter: sessions, cash, held orders, payments, the cart.
        RegisterSessions = new SqliteRegisterSessionStore(writer, BaseCurrency, clock, confidence, deviceOrdinal);
        SessionTotals = new SqliteSessionTotalsQuery(writer);
        // The variance tolerance is stored in scaled units and converted to Money in the base
        // currency on each call, so a changed setting applies to the next count.
        Sessions = new RegisterSessionService(RegisterSessions, SessionTotals, ids, clock, audit, BranchUid, () => RegisterUid,
            BaseCurrency, () => Money.FromScaledUnits(Settings.Effective(SettingsCatalog.SessionVarianceToleranceScaledUnits,
                new SettingScopeContext(BranchUid, RegisterUid, null)).Value, BaseCurrency));
        CashMovements = new SqliteCashMovementStore(writer, BaseCurrency, clock, confidence, deviceOrdinal);
        // The reason list is chosen by direction: In reads CashInReasons, and any other direction
        // reads CashOutReasons. The default money account for a code is resolved at each use and
        // is null when there is none.
        Cash = new CashMovementService(CashMovements, ExpectedCashOf, OpenSessionUid, ids, clock, audit,
            (path, content) => File.WriteAllTextAsync(path, content), BranchUid, () => RegisterUid, BaseCurrency,
            direction => Settings.Effective(direction == TalroVia.Domain.Payments.CashDirection.In ? SettingsCatalog.CashInReasons
                : SettingsCatalog.CashOutReasons, new SettingScopeContext(BranchUid, RegisterUid, null)).Value,
            () => BusinessCalendar().DayOf(Clock.Effective),
            code => new MoneyAccountResolver(Accounts, BranchUid).DefaultFor(code)?.Uid);
        HeldOrderStore = new SqliteHeldOrderStore(writer, clock, confidence, deviceOrdinal);
        // Whether a hold needs a name is read from settings at each hold, and arbitration goes
        // through the host itself.
        HeldOrders = new HeldOrderService(HeldOrderStore, ids, clock, audit, BranchUid, RegisterUid, () => Settings.Effective(SettingsCatalog.HoldNameRequired,
                new SettingScopeContext(BranchUid, RegisterUid, null)).Value,
            new HostHeldOrderArbitration(this));
        PaymentOpen = new OpenPaymentOperation(Operations, PaymentMethods, PaymentMethodNaming, clock, ReadTenderConfiguration,
            deviceOrdinal, audit, BranchUid, RegisterUid);
        PaymentCancellation = new PaymentDialogs(Operations, clock);
        CartState = new SqliteCartStateStore(writer, clock, confidence, deviceOrdinal);
        CartLines = new CurrentCartLineEntry();
        // A product counts as a parent when ParentVariants returns an entry for its uid. The add
        // also checks held parent stock and product availability.
        CartLineAdds = new AddCartLineOperation(CartLines, uid => ParentVariants.Read([uid]).ContainsKey(uid), audit, BranchUid,
            RegisterUid, CurrentBusinessType, ParentStockHeld.Holds, ProductAvailability);
        UnresolvedScans = new InMemoryUnresolvedScanLog();
        CustomItems = new AddCustomItemOperation(CartLines, PriceIsTaxInclusiveByConvention, audit, BranchUid, RegisterUid,
            OtherItemsAreOffered);
        IPromotionLookup promotions = null!;
        // ComposePromotionLookup assigns the lookup through its ref argument before the router is
        // built.
        ComposePromotionLookup(ref promotions);
        // The product entry router combines lookup, search and adding lines. It reads the
        // ask-quantity setting and the business day when entries are made.
        ProductEntry = new ProductEntryRouter(Permissions, BarcodeLookup, ProductSearch, Products, Units, CartLineAdds,
            UnresolvedScans, monotonic, Settings, TaxResolver, clock, SellableLocationUid, BaseCurrency,
            new SettingScopeContext(BranchUid, RegisterUid, null), PackLevels, promotions,
            () => BusinessCalendar().DayOf(Clock.Effective), ParentStockHeld, GtinFormLookup,
            () => Settings.Effective(SettingsCatalog.AskQuantityOnAdd, new SettingScopeContext(BranchUid, RegisterUid, null)).Value,
            ProductAvailability);
        // Variants and serials attach after ProductEntry exists, and the variant hook shares
        // counterStock with product search.
        AttachCounterVariants(counterStock);
        AttachCounterSerials();
        // The till's lots: which batch to sell, and the expiry and FEFO overrides a pick may need.
        ProductEntry.UseBatches(Batches, new OverrideExpiryOperation(audit, BranchUid, RegisterUid, approverChecks,
                () => Settings.Effective(SettingsCatalog.ExpiryOverrideReasonRequired, new SettingScopeContext(BranchUid, RegisterUid, null)).Value),
            new OverrideFefoOperation(audit, BranchUid, RegisterUid, approverChecks), BusinessCalendar());
        ShortcutOverrides = new SqliteShortcutOverrideStore(writer, clock, confidence, deviceOrdinal);
        // The shop's own keys from the start: the window answers them on every page, not only once the till is composed.
        keyboard.Adopt(ShortcutOverlay.EffectiveFor(Guid.Empty, ShortcutOverrides.All()));
        // The roles are those of the signed-in user, read at each save. With no user the list is
        // empty.
        SaveShortcutProfile = new SaveShortcutProfileOperation(ShortcutOverrides, () => Permissions.UserUid is { } user
                ? UserRoles.RolesOf(user).Select(role => role.Uid).ToList()
                : [], audit, BranchUid, RegisterUid,
            branchRole);
        // The keyboard's own editing, so the F1 guide's "Change keys" and Settings → Shortcuts share one working copy.
        keyboard.Editing = new ShortcutEditing(SaveShortcutProfile, ShortcutOverrides, Permissions, keyboard);

        // Sales and returns.
        SaleHistory = new SqliteSaleHistoryStore(writer, BaseCurrency);
        Reprinting = new SpoolingReprints(ReprintService, SaleHistory, spoolingSaleReceipts, ReceiptSpoolerFor);
        SaleWarranty = new SqliteSaleWarrantyReader(writer);
        SaleUnitFacts = new SqliteSaleUnitFactsReader(writer);
        SaleCorrectionSource = new SqliteSaleCorrectionSource(writer);
        ReturnCorrectionSource = new SqliteReturnCorrectionSource(writer);
        // The return store also serves as ReturnDocuments and feeds the returnable-sale query.
        var returnStore = new SqliteReturnStore(writer, BaseCurrency, Unit.CreateBase);
        ReturnDocuments = returnStore;
        // SaleSearch, LastSale and ReturnableSaleRead take RegisterUid as read now. The list and
        // detail queries take a lambda that reads it at each query.
        SaleSearch = new SaleHistoryQuery(SaleHistory, audit, BranchUid, RegisterUid, saleHistoryWindow);
        LastSale = new LastSaleQuery(SaleHistory, audit, BranchUid, RegisterUid);
        SaleList = new SaleListQuery(SaleHistory, audit, BranchUid, () => RegisterUid, saleHistoryWindow);
        SaleDetails = new SaleDetailQuery(SaleHistory, audit, BranchUid, () => RegisterUid, saleHistoryWindow);
        ReturnableSaleRead = new ReturnableSaleQuery(SaleHistory, ReturnDocuments, audit, BranchUid, RegisterUid, saleHistoryWindow);
        ReturnList = new ReturnListQuery(returnStore, audit, BranchUid, () => RegisterUid, saleHistoryWindow);
        ReturnDetails = new ReturnDetailQuery(returnStore, audit, BranchUid, () => RegisterUid, saleHistoryWindow);

        // Settings administration and first run.
        BusinessConfiguration = new BusinessConfiguration(BusinessProfiles, Branches, Locations, Registers, StockPositions, ids,
            audit, BranchUid, RegisterUid, branchRole);
        // One cost fold runner serves the background job and the history clean-up, which posts the pending cost first.
        var costFoldRunner = new SqliteCostFoldRunner(writer, clock, ids, Operations, oplog, async token => new CostFoldBranchContext(
            await CurrentBranchUidAsync(token).ConfigureAwait(false), DeviceOrdinal, launch.DeviceInstallEpoch ?? 0, BaseCurrency,
            SystemIdentity.SystemActorUid, SystemIdentity.AppVersion, clockConfidence()));
        // Backups are constructed before SettingsAdministration, which takes Backups.
        ConstructBackup(ids, monotonic, new SettingScopeContext(BranchUid, RegisterUid, null), location, costFoldRunner);
        SettingsAdministration = new SettingsAdministration(Settings, Backups, BusinessHistory, audit, BranchUid, RegisterUid,
            branchRole);
        ChangeTaxSetting = new ChangeTaxSettingOperation(Settings, Backups, BusinessHistory, audit, BranchUid, RegisterUid, branchRole);
        FoundationSettings = new ApplyFoundationSettingOperation(Settings, OnboardingState, BusinessHistory, audit, BranchUid,
            RegisterUid, branchRole);
        // The role seeder reads the shop's money scale from settings when it needs it.
        var roleSeeder = new RoleSeeder(Roles, PermissionCatalogVersions, ShippedRoleGrants, audit, SystemIdentity.SystemActorUid,
            BranchUid, () => ShopMoneyScale.ScaleOf(Settings), RoleMergeAudit);
        // Country presets apply through settings administration and foundation settings, and they
        // rescale money defaults with the same role seeder.
        var countryPresets = new CountryPresetApplier(SettingsAdministration, FoundationSettings,
            new MoneyDefaultsRescaler(Settings, SettingsAdministration, roleSeeder));
        ChangeBusinessCountry = new ChangeBusinessCountryOperation(CountryPresets.Shipped, countryPresets,
            Settings, BusinessHistory, audit, BranchUid, RegisterUid, branchRole);
        // The series seeder saves through NumberingAdministration.Save for this branch.
        adjustmentSeries = new DocumentSeriesSeeder(NumberingSeries, NumberingAdministration.Save, BranchUid);
        // The first-run seeder receives the stores and administration services built above, plus
        // its own PaymentMethodSeeder.
        FirstRunSeeder = new FirstRunSeeder(Users, Branches, Locations, Registers, NumberingSeries, PaymentMethods,
            BusinessProfiles, new LocalisedOnboardingShopNames(InterfaceLanguages), Settings, SettingsAdministration,
            BusinessConfiguration, NumberingAdministration, businessTypeVocabulary, UserAdministration, RoleAdministration,
            new PaymentMethodSeeder(PaymentMethods, ids),
            roleSeeder, adjustmentSeries,
            countryPresets, SystemIdentity.SystemActorUid, BranchUid);

        // Training.
        // Training mode switches the data folder at the next launch; the live folder is the one a
        // training session shadows.
        var liveFolder = IsTrainingSession ? TrainingMode.LiveFolderOf(location.Folder) : location.Folder;
        // true enters training from the live folder's datastore in the given mode, and false
        // leaves the training folder. Set and resume both use this one function.
        Func<bool, TrainingEntryMode, TrainingEntryResult> applyTraining = (wanted, mode) => wanted
            ? TrainingMode.Enter(liveFolder, Path.Combine(liveFolder, DataLocation.DatastoreFileName), monotonic, mode)
            : LeaveTrainingFolder(liveFolder);
        SetTrainingMode = new SetTrainingModeOperation(applyTraining, audit, BranchUid, RegisterUid);
        ResumeTraining = new ResumeTrainingOperation(applyTraining, audit, BranchUid, RegisterUid);
        // Clearing works on the live folder and checks IsTrainingSession through a lambda.
        ClearTrainingData = new ClearTrainingDataOperation(() => TrainingMode.Clear(liveFolder), () => IsTrainingSession, audit,
            BranchUid, RegisterUid);

        // The clock's repair path and the remaining host state.
        markCorrection = new HighWaterMarkCorrection(marks, new WriterClockCorrectionJournal(writer),
            new ClockCorrectionAuthoriser(writer, Permissions, ids, BranchUid, terminal));
        // The cost fold schedule uses the same runner that ConstructBackup received.
        costFold = new CostFoldSchedule(BranchRole, costFoldRunner);
        scanInput = new ScanInputSettings();
        // Update signing keys come from an override feed when present, then from the trusted keys
        // for the build, and finally from the production keys. The appcast URL is taken only from
        // an override.
        var updateFeed = UpdateFeedOverride.Read();
        Updates = new NetSparkleUpdateCheck(updateFeed?.Keys ?? TrustedUpdateKeys(SystemIdentity.UpdateTrust) ?? UpdateSigningKeys.Production(),
            SystemIdentity.AppVersion, Path.Combine(location.Folder, UpdateFolderName), new UpdateChannel(BuildEditionOrBasic), log, updateFeed?.AppcastUrl);

        // The groups the pieces compose, each after the members it reads.
        ConstructBranchAuthority(ids, confidence);
        ConstructBranchJoin(ids, confidence, location);
        ConstructBranchSignals(monotonic, confidence);
        // The trade-in buyer writes a sale's trade-ins into stock inside the sale's own transaction.
        Func<ISaleTradeIns> tradeInBuyer = null!;
        // UseTradeIns assigns the factory through the ref argument, and finalisation receives it
        // below.
        UseTradeIns(ids, clock, confidence, ref tradeInBuyer);
        // Kept as one scope so the returns-window lambda below reuses it for each read.
        var finalisationScope = new SettingScopeContext(BranchUid, RegisterUid, null);
        // The return document service is created by a factory each time one is asked for, using
        // Guid.Empty when there is no register. A credit rule exists only for a customer that is
        // found, and is null otherwise.
        var finalisation = new SaleFinalisationService(writer, NumberingSeries, StockMovementWriter, ids, clock, confidence,
            BusinessCalendar(), terminal, oplog, counterActivity,
            () => new ReturnDocumentService(StockMovementWriter, Ids, terminal, BranchUid, RegisterUid ?? Guid.Empty, oplog,
                Operations),
            new VoidDocumentService(StockMovementWriter, StockLedger, Ids, terminal, Operations, oplog, TradeInVoidsFactory()),
            new FinalisationRules(NegativeStockPolicyNow,
                customerUid => Customers.Find(customerUid) is { } customer
                    ? new FinalisationCreditRule(CustomerCredit.Limits.EffectiveTerms(customer), CustomerCredit.BusinessDefaultPolicy)
                    : null,
                BusinessCountryOf, () => (int)Settings.Effective(SettingsCatalog.ReturnsWindowDays, finalisationScope).Value,
                ProductAvailability),
            tradeInBuyer);
        // The pieces expect the emitter in front of the finalisation: a sale that wrote documents
        // nudges the branch's other computers.
        SaleFinalisation = new NudgingSaleFinalisation(finalisation, nudgeEmitter);
        ITradeInAdmission tradeInAdmission = null!;
        // UseTradeInAdmission assigns the admission through its ref argument before checkout uses
        // it.
        UseTradeInAdmission(ref tradeInAdmission);
        // Checkout joins finalisation through the nudging wrapper, receipts and trade-in
        // admission.
        Checkout = new SaleCompletion(SaleFinalisation, SaleReceipts, audit, BranchUid, RegisterUid, tradeInAdmission);
        // Replication is constructed before its schedule, pairing and revocation.
        ConstructReplication(ids);
        ConstructReplicationSchedule();
        ConstructPairing(ids, confidence, location, branchRole);
        ConstructRevocation(branchRole);
        ConstructFirewallRepair();
        ConstructKhata(ids);
        ConstructStatements();
        ConstructExpenses();
        ConstructCustomerRefunds(ids, confidence);
        ConstructCatalogueOperations(ids, branchRole);
        ConstructVariantGrid(branchRole);
        ConstructLabels(ids, confidence, branchRole);
        ConstructLabelPrinting(ids);
        ConstructLabelDesigns(ids, confidence, branchRole);
        // Count accuracy receives the same ledger object as StockLedger.
        ConstructCountAccuracy(ledger);
        ConstructBatchTrace(location, monotonic);
        ConstructTransfers(ids, confidence);
        ConstructStockCounts(ids, confidence);
        ConstructStockPages(branchRole);
        ConstructProductSuppliers(ids, confidence, branchRole);
        // Purchasing uses the purchased-devices source that ComposeUnits filled earlier.
        ConstructPurchasing(ids, confidence, purchasedDevices);
        ConstructStockPageReorder(branchRole);
        ConstructStockPageSerials(branchRole);
        ConstructStockPageExpiry();
        ConstructVariantDistribution(branchRole);
        ConstructInterchange();
        ConstructSalesReports();
        ConstructDashboardLayouts();
        ConstructDashboard();
        // The Staff reports' audit reader is opened before the registry, whose staff runner reads it.
        ConstructStaffReportReader(location, monotonic);
        ConstructReportRegistry();
        // The customer display shares the embedded catalogue source with the language objects.
        ConstructCustomerDisplay(catalogSource, new SettingScopeContext(BranchUid, RegisterUid, null));
        ConstructUpdateFlow();
        ComposeAlerts();
        ComposeCloudAccess(location, launch, log);
        // The factory reset store is composed last, over the data location and the writer.
        ComposeFactoryResetStore(location, writer);
        // A setting that changes what pages show (hidden pages, the country) rebuilds them and the menu.
        Settings.SettingChanged += OnSettingChangedForPages;
    }
}
