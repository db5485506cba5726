using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The resource keys the shell itself needs — the navigation labels, the landmark names, the
/// state labels, the chrome strings — together with the keys for launch notices, stock
/// movements and sale entry.
///
/// A screen's label is found through its key, never by position.
/// </summary>
public static class StringKeys
{
    /// <summary>The language's own name.</summary>
    public static readonly ResourceKey LanguageName = ResourceKey.For("language.name");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey WindowTitle = ResourceKey.For("shell.window.title");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationLandmark = ResourceKey.For("shell.navigation.landmark");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSales = ResourceKey.For("shell.navigation.sales");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationDashboard = ResourceKey.For("shell.navigation.dashboard");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationReports = ResourceKey.For("shell.navigation.reports");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationInventory = ResourceKey.For("shell.navigation.inventory");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationStockOnHand = ResourceKey.For("shell.navigation.stock_on_hand");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationStockAdjustments = ResourceKey.For("shell.navigation.stock_adjustments");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationStockCounts = ResourceKey.For("shell.navigation.stock_counts");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationStockTransfers = ResourceKey.For("shell.navigation.stock_transfers");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationStockBatches = ResourceKey.For("shell.navigation.stock_batches");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationStockReorder = ResourceKey.For("shell.navigation.stock_reorder");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsProducts = ResourceKey.For("shell.navigation.products_products");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsDashboard = ResourceKey.For("shell.navigation.products_dashboard");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsImport = ResourceKey.For("shell.navigation.products_import");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsBulkEdit = ResourceKey.For("shell.navigation.products_bulk_edit");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsBulkCreate = ResourceKey.For("shell.navigation.products_bulk_create");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsCatalogueLibrary = ResourceKey.For("shell.navigation.products_catalogue_library");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsBarcodeLabels = ResourceKey.For("shell.navigation.products_barcode_labels");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsBarcodeDesigns = ResourceKey.For("shell.navigation.products_barcode_designs");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsCategories = ResourceKey.For("shell.navigation.products_categories");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsVariants = ResourceKey.For("shell.navigation.products_variants");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsDevices = ResourceKey.For("shell.navigation.products_devices");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsPriceLists = ResourceKey.For("shell.navigation.products_price_lists");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsPrint = ResourceKey.For("shell.navigation.products_print");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProductsPromotions = ResourceKey.For("shell.navigation.products_promotions");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationCustomers = ResourceKey.For("shell.navigation.customers");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationCustomerList = ResourceKey.For("shell.navigation.customer_list");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationCustomerGroups = ResourceKey.For("shell.navigation.customer_groups");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationCustomerCredit = ResourceKey.For("shell.navigation.customer_credit");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationCustomerStatements = ResourceKey.For("shell.navigation.customer_statements");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProducts = ResourceKey.For("shell.navigation.products");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationCashManagement = ResourceKey.For("shell.navigation.cash");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSuppliers = ResourceKey.For("shell.navigation.suppliers");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationOrders = ResourceKey.For("shell.navigation.orders");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSalesHistory = ResourceKey.For("shell.navigation.sales_history");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationReturns = ResourceKey.For("shell.navigation.returns");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationOrdersDashboard = ResourceKey.For("shell.navigation.orders_dashboard");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationMoney = ResourceKey.For("shell.navigation.money");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSettings = ResourceKey.For("shell.navigation.settings");

    // ----------------------------------------------------------------------
    // Tile badges.

    /// <summary>The capped badge text shown when a count is too large for a tile.</summary>
    public static readonly ResourceKey NavigationBadgeCapped = ResourceKey.For("shell.navigation.badge_capped");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSetupBadge = ResourceKey.For("shell.navigation.setup_badge");

    /// <summary>A tile's name together with its badge count, as one phrase.</summary>
    public static readonly ResourceKey NavigationTileWithBadge = ResourceKey.For("shell.navigation.tile_with_badge");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationNetwork = ResourceKey.For("shell.navigation.network");

    /// <summary>The name shown for a terminal that has not yet been named.</summary>
    public static readonly ResourceKey NetworkUnnamedTill = ResourceKey.For("network.unnamed-till");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationProfile = ResourceKey.For("shell.navigation.profile");

    // ----------------------------------------------------------------------
    // Navigation group labels.

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSectionSales = ResourceKey.For("shell.navigation.section.sales");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSectionCatalogue = ResourceKey.For("shell.navigation.section.catalogue");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSectionStock = ResourceKey.For("shell.navigation.section.stock");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSectionPeople = ResourceKey.For("shell.navigation.section.people");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSectionMoney = ResourceKey.For("shell.navigation.section.money");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSectionReports = ResourceKey.For("shell.navigation.section.reports");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey NavigationSectionSetup = ResourceKey.For("shell.navigation.section.setup");

    // ----------------------------------------------------------------------
    // The status bar.

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusFullScreen = ResourceKey.For("shell.status.full_screen");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusLandmark = ResourceKey.For("shell.status.landmark");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey ShellStoreAndRegister = ResourceKey.For("shell.store_and_register");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey ShellZoomLevel = ResourceKey.For("shell.zoom_level");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusBusiness = ResourceKey.For("shell.status.business");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusRegister = ResourceKey.For("shell.status.register");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusUser = ResourceKey.For("shell.status.user");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusClock = ResourceKey.For("shell.status.clock");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusAlerts = ResourceKey.For("shell.status.alerts");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StateOk = ResourceKey.For("shell.status.state.ok");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StateDegraded = ResourceKey.For("shell.status.state.degraded");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StateFailed = ResourceKey.For("shell.status.state.failed");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StateUnknown = ResourceKey.For("shell.status.state.unknown");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey ConnectivityOnline = ResourceKey.For("shell.status.connectivity.online");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey ConnectivityOffline = ResourceKey.For("shell.status.connectivity.offline");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey SyncPending = ResourceKey.For("shell.status.sync.pending");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusAlertsNone = ResourceKey.For("shell.status.alerts.none");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusAlertsBadge = ResourceKey.For("shell.status.alerts.badge");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusAlertsBadgeOverflow = ResourceKey.For("shell.status.alerts.badge.overflow");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey StatusDetailOpen = ResourceKey.For("shell.status.detail.open");

    // ----------------------------------------------------------------------
    // States a screen region can be in besides "here is the screen".

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey SessionUnauthenticated = ResourceKey.For("shell.session.unauthenticated");

    /// <summary>Shell chrome — window title, landmarks, navigation and status strings.</summary>
    public static readonly ResourceKey ScreenNotBuilt = ResourceKey.For("shell.screen.not-built");

    // ----------------------------------------------------------------------
    // Launch — startup recovery and the startup refusal surface.

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalTitle = ResourceKey.For("launch.refusal.title");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryTitle = ResourceKey.For("launch.recovery.title");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchAcknowledge = ResourceKey.For("launch.acknowledge");

    /// <summary>The database folder is on a network path.</summary>
    public static readonly ResourceKey LaunchRefusalNetworkPath = ResourceKey.For("launch.refusal.network-path");

    /// <summary>The database folder is on a mapped drive.</summary>
    public static readonly ResourceKey LaunchRefusalMappedDrive = ResourceKey.For("launch.refusal.mapped-drive");

    /// <summary>The database folder is cloud-synced.</summary>
    public static readonly ResourceKey LaunchRefusalCloudSynced = ResourceKey.For("launch.refusal.cloud-synced");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalFolderUnusable = ResourceKey.For("launch.refusal.folder-unusable");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalUnopenable = ResourceKey.For("launch.refusal.unopenable");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalCorrupt = ResourceKey.For("launch.refusal.corrupt");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalDurability = ResourceKey.For("launch.refusal.durability");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalMigration = ResourceKey.For("launch.refusal.migration");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalRecovery = ResourceKey.For("launch.refusal.recovery");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRefusalInUse = ResourceKey.For("launch.refusal.in-use");

    /// <summary>A refusal with no named category; the reason text carries the detail.</summary>
    public static readonly ResourceKey LaunchRefusalUnclassified = ResourceKey.For("launch.refusal.unclassified");

    /// <summary>The database is newer than this software.</summary>
    public static readonly ResourceKey LaunchRefusalNewerVersion = ResourceKey.For("launch.refusal.newer-version");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchOfferChooseFolder = ResourceKey.For("launch.offer.choose-folder");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchOfferRepairOrExport = ResourceKey.For("launch.offer.repair-or-export");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchOfferRetry = ResourceKey.For("launch.offer.retry");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchOfferFreeDiskSpace = ResourceKey.For("launch.offer.free-disk-space");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchOfferContactSupport = ResourceKey.For("launch.offer.contact-support");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchOfferReinstallOrRestore = ResourceKey.For("launch.offer.reinstall-or-restore");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchCorruptPreserved = ResourceKey.For("launch.corrupt.preserved");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryNothingFound = ResourceKey.For("launch.recovery.nothing-found");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryCompleted = ResourceKey.For("launch.recovery.completed");

    /// <summary>The one-sale variant of the completed-sales line.</summary>
    public static readonly ResourceKey LaunchRecoveryCompletedSale = ResourceKey.For("launch.recovery.completed-sale");

    /// <summary>Completed sales that did not print.</summary>
    public static readonly ResourceKey LaunchRecoveryUnprinted = ResourceKey.For("launch.recovery.unprinted");

    /// <summary>The one-sale variant of the unprinted-sales line.</summary>
    public static readonly ResourceKey LaunchRecoveryUnprintedSale = ResourceKey.For("launch.recovery.unprinted-sale");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryUnprintedMore = ResourceKey.For("launch.recovery.unprinted-more");

    /// <summary>The neutral interrupted-operation line when the kind is not known.</summary>
    public static readonly ResourceKey LaunchRecoveryInterrupted = ResourceKey.For("launch.recovery.interrupted");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryInterruptedCredit = ResourceKey.For("launch.recovery.interrupted_credit");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryInterruptedVoid = ResourceKey.For("launch.recovery.interrupted_void");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryInterruptedReturn = ResourceKey.For("launch.recovery.interrupted_return");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryInterruptedKhata = ResourceKey.For("launch.recovery.interrupted_khata");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryInterruptedDocument = ResourceKey.For("launch.recovery.interrupted_document");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryIncidents = ResourceKey.For("launch.recovery.incidents");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryNotExamined = ResourceKey.For("launch.recovery.not-examined");

    /// <summary>The install has no network listener for a per-user install.</summary>
    public static readonly ResourceKey LaunchInstallNoLanPerUser = ResourceKey.For("launch.install.no-lan-per-user");

    /// <summary>The firewall rule is blocked by policy.</summary>
    public static readonly ResourceKey LaunchInstallFirewallBlockedByPolicy = ResourceKey.For("launch.install.firewall-blocked-by-policy");

    /// <summary>The firewall rule could not be written.</summary>
    public static readonly ResourceKey LaunchInstallFirewallFailed = ResourceKey.For("launch.install.firewall-failed");

    /// <summary>The disk's write cache does not honour flushes.</summary>
    public static readonly ResourceKey LaunchInstallWriteCacheNotHonoured = ResourceKey.For("launch.install.write-cache-not-honoured");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryCartRestored = ResourceKey.For("launch.recovery.cart-restored");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryCartDiscarded = ResourceKey.For("launch.recovery.cart-discarded");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryHeldOrders = ResourceKey.For("launch.recovery.held-orders");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoveryHeldOrdersClaimed = ResourceKey.For("launch.recovery.held-orders-claimed");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchRecoverySessionOpen = ResourceKey.For("launch.recovery.session-open");

    // ----------------------------------------------------------------------
    // Launch — disk exhaustion.

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchDiskExhausted = ResourceKey.For("launch.disk.exhausted");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchDiskAtFloor = ResourceKey.For("launch.disk.at-floor");

    /// <summary>Launch — startup recovery and the startup refusal surface.</summary>
    public static readonly ResourceKey LaunchDiskWarning = ResourceKey.For("launch.disk.warning");
    // ----------------------------------------------------------------------
    // Stock movement reasons, location kinds, stock conditions and cost bases.

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonOpeningStock = ResourceKey.For("inventory.reason.opening-stock");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonSale = ResourceKey.For("inventory.reason.sale");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonSaleReturn = ResourceKey.For("inventory.reason.sale-return");

    /// <summary>A movement that reverses a voided sale.</summary>
    public static readonly ResourceKey InventoryReasonVoidReversal = ResourceKey.For("inventory.reason.void-reversal");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonPurchaseReceipt = ResourceKey.For("inventory.reason.purchase-receipt");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonPurchaseReturn = ResourceKey.For("inventory.reason.purchase-return");

    /// <summary>Stock shipped out on a transfer.</summary>
    public static readonly ResourceKey InventoryReasonTransferOut = ResourceKey.For("inventory.reason.transfer-out");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonTransferIn = ResourceKey.For("inventory.reason.transfer-in");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonTransferLoss = ResourceKey.For("inventory.reason.transfer-loss");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonCountAdjustment = ResourceKey.For("inventory.reason.count-adjustment");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonDamage = ResourceKey.For("inventory.reason.damage");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonLossOrTheft = ResourceKey.For("inventory.reason.loss-or-theft");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonExpiryWriteOff = ResourceKey.For("inventory.reason.expiry-write-off");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonWastage = ResourceKey.For("inventory.reason.wastage");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonInternalUse = ResourceKey.For("inventory.reason.internal-use");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonFound = ResourceKey.For("inventory.reason.found");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonCorrection = ResourceKey.For("inventory.reason.correction");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonAssemblyConsume = ResourceKey.For("inventory.reason.assembly-consume");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonAssemblyProduce = ResourceKey.For("inventory.reason.assembly-produce");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonCustomerExchange = ResourceKey.For("inventory.reason.customer-exchange");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonSampleOrTesting = ResourceKey.For("inventory.reason.sample-or-testing");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonDonation = ResourceKey.For("inventory.reason.donation");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonCountingError = ResourceKey.For("inventory.reason.counting-error");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonStockCorrection = ResourceKey.For("inventory.reason.stock-correction");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonVariantChange = ResourceKey.For("inventory.reason.variant-change");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryReasonCostCorrection = ResourceKey.For("inventory.reason.cost-correction");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationKindShopFloor = ResourceKey.For("inventory.location-kind.shop-floor");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationKindStoreroom = ResourceKey.For("inventory.location-kind.storeroom");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationKindWarehouse = ResourceKey.For("inventory.location-kind.warehouse");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationKindInTransit = ResourceKey.For("inventory.location-kind.in-transit");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationKindDamaged = ResourceKey.For("inventory.location-kind.damaged");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationKindQuarantine = ResourceKey.For("inventory.location-kind.quarantine");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationKindVirtual = ResourceKey.For("inventory.location-kind.virtual");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryStockConditionInStock = ResourceKey.For("inventory.stock-condition.in-stock");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryStockConditionLowStock = ResourceKey.For("inventory.stock-condition.low-stock");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryStockConditionOutOfStock = ResourceKey.For("inventory.stock-condition.out-of-stock");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryCostBasisWeightedAverage = ResourceKey.For("inventory.cost-basis.weighted-average");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryCostBasisFallback = ResourceKey.For("inventory.cost-basis.fallback");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryCostBasisUncosted = ResourceKey.For("inventory.cost-basis.uncosted");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryCostBasisReceipt = ResourceKey.For("inventory.cost-basis.receipt");

    /// <summary>A computed integrity figure that does not agree with its expected counterpart.</summary>
    public static readonly ResourceKey InventoryIntegrityDiscrepancy = ResourceKey.For("inventory.integrity.discrepancy");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryMovementOpening = ResourceKey.For("inventory.movement.opening");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryMovementClosing = ResourceKey.For("inventory.movement.closing");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationTotal = ResourceKey.For("inventory.location.total");

    /// <summary>Product stock on hand and movements — reasons, locations, conditions.</summary>
    public static readonly ResourceKey InventoryLocationHasStock = ResourceKey.For("inventory.location.has-stock");

    // ----------------------------------------------------------------------
    // The sale-entry screen.

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesRegionEntry = ResourceKey.For("sales.region.entry");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesRegionBrowse = ResourceKey.For("sales.region.browse");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesRegionToolbar = ResourceKey.For("sales.region.toolbar");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesRegionCart = ResourceKey.For("sales.region.cart");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesRegionCustomer = ResourceKey.For("sales.region.customer");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesRegionTotals = ResourceKey.For("sales.region.totals");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesEntryWatermark = ResourceKey.For("sales.entry.watermark");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesEntryUnavailable = ResourceKey.For("sales.entry.unavailable");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesEntryUnresolved = ResourceKey.For("sales.entry.unresolved");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesEntryAdded = ResourceKey.For("sales.entry.added");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartEmpty = ResourceKey.For("sales.cart.empty");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartColumnProduct = ResourceKey.For("sales.cart.column.product");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartColumnQuantity = ResourceKey.For("sales.cart.column.quantity");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartColumnPrice = ResourceKey.For("sales.cart.column.price");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartColumnDiscount = ResourceKey.For("sales.cart.column.discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartColumnTax = ResourceKey.For("sales.cart.column.tax");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartColumnTotal = ResourceKey.For("sales.cart.column.total");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartSelected = ResourceKey.For("sales.cart.selected");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartNote = ResourceKey.For("sales.cart.note");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartPriceOverridden = ResourceKey.For("sales.cart.price_overridden");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartStockWarning = ResourceKey.For("sales.cart.stock_warning");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartItems = ResourceKey.For("sales.cart.items");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCartQuantityTotal = ResourceKey.For("sales.cart.quantity_total");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCustomerWalkin = ResourceKey.For("sales.customer.walkin");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsSubtotal = ResourceKey.For("sales.totals.subtotal");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsItemDiscounts = ResourceKey.For("sales.totals.item_discounts");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsMrpDiscount = ResourceKey.For("sales.totals.mrp_discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsInvoiceDiscount = ResourceKey.For("sales.totals.invoice_discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsGroupDiscount = ResourceKey.For("sales.totals.group_discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsPromotions = ResourceKey.For("sales.totals.promotions");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsTaxable = ResourceKey.For("sales.totals.taxable");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsTax = ResourceKey.For("sales.totals.tax");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsServiceCharge = ResourceKey.For("sales.totals.service_charge");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsDeliveryCharge = ResourceKey.For("sales.totals.delivery_charge");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsRoundOff = ResourceKey.For("sales.totals.round_off");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsTotal = ResourceKey.For("sales.totals.total");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsAmountReceived = ResourceKey.For("sales.totals.amount_received");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsChangeDue = ResourceKey.For("sales.totals.change_due");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsOutstanding = ResourceKey.For("sales.totals.outstanding");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesTotalsAmount = ResourceKey.For("sales.totals.amount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesModeReturn = ResourceKey.For("sales.mode.return");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesModeExchange = ResourceKey.For("sales.mode.exchange");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesModeHeld = ResourceKey.For("sales.mode.held");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesModeQuotation = ResourceKey.For("sales.mode.quotation");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesModeTraining = ResourceKey.For("sales.mode.training");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoAddLine = ResourceKey.For("sales.undo.add_line");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoRemoveLine = ResourceKey.For("sales.undo.remove_line");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoChangeQuantity = ResourceKey.For("sales.undo.change_quantity");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoChangePrice = ResourceKey.For("sales.undo.change_price");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoApplyDiscount = ResourceKey.For("sales.undo.apply_discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoApplyInvoiceDiscount = ResourceKey.For("sales.undo.apply_invoice_discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoChangeCustomer = ResourceKey.For("sales.undo.change_customer");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoAddNote = ResourceKey.For("sales.undo.add_note");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoChangeSaleType = ResourceKey.For("sales.undo.change_sale_type");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoClearCart = ResourceKey.For("sales.undo.clear_cart");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoNothing = ResourceKey.For("sales.undo.nothing");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoRefusedFinalised = ResourceKey.For("sales.undo.refused_finalised");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesUndoNoLongerPossible = ResourceKey.For("sales.undo.no_longer_possible");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesConfirmClearTitle = ResourceKey.For("sales.confirm.clear.title");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesConfirmYes = ResourceKey.For("sales.confirm.yes");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesConfirmNo = ResourceKey.For("sales.confirm.no");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesGuideTitle = ResourceKey.For("sales.guide.title");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesGuideGroupSelling = ResourceKey.For("sales.guide.group.selling");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesGuideGroupPayment = ResourceKey.For("sales.guide.group.payment");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesGuideGroupCash = ResourceKey.For("sales.guide.group.cash");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesGuideGroupNavigation = ResourceKey.For("sales.guide.group.navigation");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesGuideEmpty = ResourceKey.For("sales.guide.empty");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeySeparator = ResourceKey.For("sales.key.separator");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyControl = ResourceKey.For("sales.key.control");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyShift = ResourceKey.For("sales.key.shift");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyAlt = ResourceKey.For("sales.key.alt");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyDelete = ResourceKey.For("sales.key.delete");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyUp = ResourceKey.For("sales.key.up");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyDown = ResourceKey.For("sales.key.down");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyEnter = ResourceKey.For("sales.key.enter");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyEscape = ResourceKey.For("sales.key.escape");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyEnd = ResourceKey.For("sales.key.end");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyPlus = ResourceKey.For("sales.key.plus");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesKeyMinus = ResourceKey.For("sales.key.minus");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandNewSale = ResourceKey.For("sales.command.new_sale");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandHoldSale = ResourceKey.For("sales.command.hold_sale");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandResumeHeldSale = ResourceKey.For("sales.command.resume_held_sale");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandSelectCustomer = ResourceKey.For("sales.command.select_customer");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandChooseSalesperson = ResourceKey.For("sales.command.choose_salesperson");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOtherItem = ResourceKey.For("sales.command.other_item");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandProductSearch = ResourceKey.For("sales.command.product_search");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandChangeQuantity = ResourceKey.For("sales.command.change_quantity");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandChangePrice = ResourceKey.For("sales.command.change_price");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandClearSale = ResourceKey.For("sales.command.clear_sale");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandDeleteSelectedLine = ResourceKey.For("sales.command.delete_selected_line");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandApplyDiscount = ResourceKey.For("sales.command.apply_discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandApplyInvoiceDiscount = ResourceKey.For("sales.command.apply_invoice_discount");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandNextCartLine = ResourceKey.For("sales.command.next_cart_line");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandPreviousCartLine = ResourceKey.For("sales.command.previous_cart_line");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandIncreaseQuantity = ResourceKey.For("sales.command.increase_quantity");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandDecreaseQuantity = ResourceKey.For("sales.command.decrease_quantity");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandUndoLastAction = ResourceKey.For("sales.command.undo_last_action");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandStartReturn = ResourceKey.For("sales.command.start_return");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenPayment = ResourceKey.For("sales.command.open_payment");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandReprintLastReceipt = ResourceKey.For("sales.command.reprint_last_receipt");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandPrintUnpaidBill = ResourceKey.For("sales.command.print_unpaid_bill");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandSendUnpaidBillJpg = ResourceKey.For("sales.command.send_unpaid_bill_jpg");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenCashDrawer = ResourceKey.For("sales.command.open_cash_drawer");
    public static readonly ResourceKey SalesCommandOpenCashManagement = ResourceKey.For("sales.command.open_cash_management");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenDashboard = ResourceKey.For("sales.command.open_dashboard");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenReports = ResourceKey.For("sales.command.open_reports");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenInventory = ResourceKey.For("sales.command.open_inventory");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenCustomers = ResourceKey.For("sales.command.open_customers");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenSuppliers = ResourceKey.For("sales.command.open_suppliers");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenAccounting = ResourceKey.For("sales.command.open_accounting");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandOpenSettings = ResourceKey.For("sales.command.open_settings");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandGlobalSearch = ResourceKey.For("sales.command.global_search");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandShortcutGuide = ResourceKey.For("sales.command.shortcut_guide");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandLockOrSwitchUser = ResourceKey.For("sales.command.lock_or_switch_user");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandToggleNavigation = ResourceKey.For("sales.command.toggle_navigation");

    /// <summary>Sale entry — the regions, the words the totals panel prints, the modes, the
    /// confirmation, and the chord guide.</summary>
    public static readonly ResourceKey SalesCommandFireToKitchen = ResourceKey.For("sales.command.fire_to_kitchen");

    // Keys the screens ask for that this class had not declared.
    public static readonly ResourceKey ChangesError = ResourceKey.For("settings.changes.error");
    public static readonly ResourceKey ChangesNone = ResourceKey.For("settings.changes.none");
    public static readonly ResourceKey ChangesPartlySaved = ResourceKey.For("settings.changes.partly_saved");
    public static readonly ResourceKey ChangesSaved = ResourceKey.For("settings.changes.saved");
}
