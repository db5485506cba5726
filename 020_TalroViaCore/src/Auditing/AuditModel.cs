namespace TalroVia.Core.Auditing;

// --- Enumerations --------------------------------------------------------------------------------

/// <summary>
/// A fixed set of actions, so the controlled vocabulary holds on the write path and no caller can
/// mint an unlisted one.
///
/// FROZEN where the store exists: the value is stored as its number and the chain hashes the same
/// digits, so a renumbering invalidates every record already written. Append new actions with new
/// values and never reorder, renumber or remove one.
/// </summary>
public enum AuditAction
{
    // Sessions.
    Login = 101,
    /// <summary>
    /// Values are grouped by hundreds per area (1xx sessions, 2xx sales, and so on); keep new
    /// actions inside their area's block.
    /// </summary>
    Logout = 102,
    LoginFailed = 103,
    Lockout = 104,
    SessionLocked = 105,
    SessionUnlocked = 106,
    UserSwitched = 107,
    PasswordChanged = 108,

    // Sales and the transactions that change one after the fact.
    SaleCreated = 201,
    SaleVoided = 202,
    SaleReturned = 203,
    SaleRefunded = 204,
    SaleExchanged = 205,
    DiscountApplied = 206,
    PriceOverridden = 207,
    TaxOverridden = 208,
    PostNoteAdded = 209,
    SaleCorrected = 210,
    ReceiptReprintedBeyondLimit = 211,
    DocumentBackdated = 212,
    CustomItemAdded = 213,
    SaleHeld = 214,
    SaleResumed = 215,
    HeldOrderDiscarded = 216,
    OrderLinesFiredToKitchen = 217,
    FiredOrderLineRemoved = 218,
    ReturnCorrected = 219,
    TradeInTaken = 220,
    TradeInVoided = 221,
    OtherItemSold = 222,
    ReturnVoided = 223,
    BillDiscountDropped = 224,
    BelowMinimumSold = 225,
    DiscountStackChosen = 226,

    // Cash.
    CashIn = 301,
    CashOut = 302,
    DrawerOpened = 303,
    RegisterOpened = 304,
    RegisterClosed = 305,
    RegisterReopened = 306,
    CashVarianceRecorded = 307,

    // Inventory, including the actions that change quantity by reason rather than by sale.
    StockAdjusted = 401,
    StockCountApplied = 402,
    TransferDispatched = 403,
    TransferReceived = 404,
    TransferDiscrepancyRecorded = 405,
    StockRevalued = 406,
    BatchChanged = 407,
    SerialChanged = 408,
    StockAdjustmentVoided = 409,
    StockCountOpened = 410,
    TransferRaised = 411,
    TransferApproved = 412,
    TransferCancelled = 413,
    TransferApprovalRuleChanged = 414,
    SerialReadmitted = 415,
    SerialFactsChanged = 416,
    StockCountReviewed = 417,
    StockCountStatusChanged = 418,
    /// <summary>
    /// The gap from 418 to 420 is deliberate in effect: number 419 is unused, and filling it is
    /// allowed, but reusing any listed value is not.
    /// </summary>
    SerialChecked = 420,
    SerialVariantChanged = 421,
    SerialSentToSupplier = 422,
    SerialBackFromSupplier = 423,
    SerialCostCorrected = 424,

    // Procurement.
    PurchaseOrderCreated = 501,
    PurchaseOrderApproved = 502,
    PurchaseOrderEditedAfterSend = 503,
    PurchaseReceived = 504,
    BillEntered = 505,
    BillVoided = 506,
    PurchaseReturned = 507,
    SupplierPaid = 508,
    PurchaseOrderSent = 509,
    PurchaseOrderShared = 510,
    PurchaseOrderCancelled = 511,
    PurchaseOrderClosedShort = 512,
    GoodsReceiptVoided = 513,
    PurchaseOrderDraftEdited = 514,
    PurchaseOrderReopen = 515,
    SupplierPaymentVoided = 516,

    // Customers and suppliers.
    PartyCreated = 601,
    PartyFinancialFieldEdited = 602,
    PartyLedgerAdjusted = 603,
    PartyBalanceWrittenOff = 604,
    PartyMerged = 605,
    PartyArchived = 606,
    PersonalDataRevealed = 607,
    CustomerLedgerViewed = 608,
    CustomerCodeIssued = 609,
    StoreCreditVoucherRevoked = 610,
    StoreCreditVoucherEdited = 611,
    PartyLinked = 612,
    PartyUnlinked = 613,

    // Pricing and catalogue.
    PriceChanged = 701,
    PriceListChanged = 702,
    PromotionCreated = 703,
    PromotionEdited = 704,
    BulkPriceOperationApplied = 705,
    ProductCreated = 706,
    ProductEdited = 707,
    ProductArchived = 708,
    ProductRestored = 709,
    CategoryChanged = 710,
    BrandChanged = 711,
    UnitChanged = 712,
    BarcodeChanged = 713,
    LabelsPrinted = 714,
    LabelTemplateChanged = 715,
    LabelTemplateAssigned = 716,
    PriceListPrinted = 717,
    LabelDesignChanged = 718,
    LabelStockChanged = 719,
    LabelDesignAssigned = 720,
    PackLevelChanged = 721,
    ProductSupplierChanged = 722,
    BulkEditSaved = 723,
    BulkEditUndone = 724,

    // Users, devices and authority. The approval actions belong here because an approval is a grant of
    // authority: who approved, for which exception, and on whose terminal is the authorisation trail.
    UserCreated = 801,
    UserEdited = 802,
    UserArchived = 803,
    RoleChanged = 804,
    PermissionChanged = 805,
    DeviceAuthorised = 806,
    DeviceRevoked = 807,
    ApprovalGranted = 808,
    ApprovalDenied = 809,
    OperationRefused = 810,
    MaintenanceGuardRaised = 811,
    MaintenanceGuardLowered = 812,
    AuditWriteFailureAcknowledged = 813,
    DeviceLockoutRecordMissing = 814,
    DeviceLockoutRecordRejected = 815,
    DeviceRegistered = 816,
    InstallEpochAdvanced = 817,
    RecoveryKeyGenerated = 818,
    RecoveryKeyRefused = 819,
    RecoveryEntryThrottled = 820,
    AdministratorPasswordResetByRecovery = 821,
    EvdeVelAccountLinked = 822,
    EvdeVelAccountLinkRefused = 823,
    HighWaterMarkCorrected = 824,

    /// <summary>Denial because this station is not the coordinator. Distinct from 810.</summary>
    OperationRefusedNotCoordinator = 825,
    FirewallRepairRun = 826,
    FirewallRepairDeclined = 827,
    /// <summary>Website reset: Google proved someone other than the enrolled account operator.</summary>
    GoogleReauthenticationDifferentAccount = 828,
    /// <summary>Website reset: a matching account lets the chosen administrator be reset.</summary>
    AdministratorPasswordResetByGoogle = 829,
    /// <summary>The approval prompt's alternative-authority grants — permission or helper, not
    /// supervisor.</summary>
    ApprovalAlternativeChosen = 830,

    // Settings and branding.
    SettingChanged = 901,

    // Integrations.
    IntegrationEnabled = 1001,
    IntegrationDisabled = 1002,
    IntegrationCredentialChanged = 1003,
    IntegrationCredentialViewed = 1004,
    IntegrationSubmissionSent = 1005,
    IntegrationSubmissionRetried = 1006,

    // Data, backup and training mode.
    DataImported = 1101,
    DataExported = 1102,
    AuditLogExported = 1103,
    BackupTaken = 1104,
    BackupRestored = 1105,
    /// <summary>
    /// Values in this block are not in numeric order (1119 sits before 1106). Only the number
    /// matters; do not sort or renumber them.
    /// </summary>
    BackupFolderChanged = 1119,
    UpdateAutoCheckChanged = 1120,
    UpdateInstallStarted = 1121,
    UpdateReported = 1122,
    BackupRestoredAtLaunch = 1127,
    FactoryResetPerformed = 1128,
    /// <summary>
    /// Out of numeric order on purpose of storage: the stored digit is what counts, not the
    /// position in the list.
    /// </summary>
    DataPurged = 1106,
    TrainingModeToggled = 1107,
    /// <summary>A read of a figure from which gross profit is computed (finding #10).</summary>
    CostOrProfitViewed = 1108,
    /// <summary>The high-water gate was satisfied by a recovery-phrase reset.</summary>
    OperationCompletedByRecovery = 1109,
    ApplicationLaunched = 1110,
    ApplicationLaunchRefused = 1111,
    OperationAbandonedByRecovery = 1112,

    /// <summary>A per-employee rollup of unexplained stock shrinkage was produced (hygiene
    /// finding #18) — read against <see cref="AuditEntityType.Report"/>.</summary>
    StaffShrinkageReportViewed = 1113,
    /// <summary>A per-employee analytical total of completed sales was produced (hygiene finding
    /// #18) — the sibling grouping to <see cref="StaffShrinkageReportViewed"/>, without that one's
    /// exception filter, read against <see cref="AuditEntityType.Report"/>.</summary>
    StaffSalesReportViewed = 1116,
    /// <summary>Someone's pay rate or pay-slip was read (hygiene finding #18) — wages, not an
    /// activity count, the strongest disclosure tier; read against
    /// <see cref="AuditEntityType.PaySettings"/>, whose subject's name is in the reason.</summary>
    StaffPayViewed = 1117,
    SyncConflictSettled = 1118,
    /// <summary>
    /// 1114 and 1115 follow 1118 in the listing; their numbers stay as written.
    /// </summary>
    SearchIndexRebuilt = 1114,
    AlertAcknowledged = 1115,

    // Financial periods, accounts and costs.
    PeriodClosed = 1201,
    PeriodReopened = 1202,
    AccountCreated = 1203,
    AccountArchived = 1204,
    AccountTransferMade = 1205,
    AccountEdited = 1206,
    ExpenseRecorded = 1207,
    /// <summary>… into gross profit.</summary>
    CostFoldPosted = 1208,
    /// <summary>… refused: a recognised cost must not also sit in expenses.</summary>
    CostFoldRefused = 1209,
    /// <summary>
    /// 1220 and 1215 sit among the 12xx financial block while 1210 to 1228 also hold staff pay;
    /// check the whole block for a clash before choosing a new 12xx value.
    /// </summary>
    ExpenseVoided = 1220,
    AccountTransferVoided = 1215,

    /// <summary>
    /// Shares the 12xx range with staff pay entries; the number, not the comment heading, decides
    /// nothing about category here.
    /// </summary>
    CardSettlementSkipped = 1241,

    /// <summary>Money movement NOT tied to a sale — "Money in": capital introduced,
    /// a refund from a supplier, petty recovered. A PERSON's name in the reason, never their
    /// PIN/credential; <see cref="AuditEntityType.AccountTransfer"/> / the destination
    /// <see cref="AuditEntityType.Account"/>.</summary>
    AccountMoneyPutIn = 1250,

    /// <summary>Money movement NOT tied to a sale — "Money out" the store WITHDRAWS for an
    /// amount that is not a cost to learn against gross profit: owner's
    /// drawings, a cash withdrawal to a bank account, supplier float.</summary>
    AccountMoneyTakenOut = 1251,

    // Staff attendance and pay.
    AttendanceMarked = 1210,
    /// <summary>… through an edit after the day's work is over (<see cref="AuditEntityType.Attendance"/>).</summary>
    AttendanceChangedAfterTheDay = 1211,
    AttendancePunchRecorded = 1212,
    PayBasisSet = 1213,
    PayProfileSet = 1214,
    PaySettingsChanged = 1216,
    HolidayAdded = 1217,
    HolidayRemoved = 1218,
    PayslipMade = 1219,
    PayslipVoided = 1221,
    /// <summary>"Paid" from the pay-slip screen — money LEAVING
    /// an account, not a figure being corrected; <see cref="AuditEntityType.CashMovement"/>.</summary>
    StaffPaymentMade = 1222,
    /// <summary>A drawn advance — <see cref="AuditEntityType.StaffAdvance"/>.</summary>
    StaffAdvanceGiven = 1223,
    /// <summary>A named lump the store expects back — <see cref="AuditEntityType.StaffAdvance"/>.</summary>
    StaffLoanGiven = 1224,
    /// <summary>Money came back onto a loan — <see cref="AuditEntityType.CashMovement"/>.</summary>
    StaffLoanRepaid = 1225,
    StaffLoanInstalmentChanged = 1226,
    /// <summary>Forgiving a balance is no different from taking money for one.</summary>
    StaffBalanceWrittenOff = 1227,
    /// <summary>The one-off "what they already owe/are owed the day we started on Brarivan" entry
    /// — a dated record, not a calendar day of work.</summary>
    StaffOpeningBalancesEntered = 1228,
    /// <summary>A pay-slip that was shared off the tablet.</summary>
    PayslipShared = 1240,
    StaffFinalPayMade = 1235,

    // Licence and entitlement.
    LicenceActivated = 1301,
    LicenceReactivated = 1302,
    LicenceActivatedManually = 1303,
    EntitlementStateChanged = 1304,
    LicenceTierSwitched = 1305,
    LicenceDeviceRevoked = 1306,

    /// <summary>The operator forced blocked state on or off.</summary>
    LicenceBlocked = 1307,
    LicenceUnblocked = 1308,
    LicenceEditionApplied = 1309,

    /// <summary>The enforcement layer's one refusal for billing states: a
    /// money-out was stopped without an approval because the subscription is lapsed.</summary>
    OperationRefusedLicenceLocked = 1310,

    /// <summary>The compatibility shield's last use — the window it rode
    /// on is gone on this device, and the grant of it is logged.</summary>
    TelephoneGrantRetired = 1311,

    /// <summary>A business-name edit that would have reached the server is refused because the
    /// device is entitled — a launch-cached entitlement not yet seen online
    /// to be genuine counts.</summary>
    BusinessRenameRefusedLicensed = 1312,

    /// <summary>A business-name edit is refused because the local record is missing or unreadable
    /// — a failure rule, distinct from
    /// 1312: this one refuses whatever the answer turned out to be.</summary>
    BusinessRenameRefused = 1313,

    /// <summary>Device-local monotonic memory could not be read, so the counter restarts from its
    /// committed form — a settings-store fault, not a clock fraud, and its own number so analysis can tell them apart.</summary>
    LicenceMemoryRejected = 1314,

    /// <summary>The first rejected clock imposed a lockout — one per imposition, so a repeat rejection is not re-logged.</summary>
    LicenceLockoutImposed = 1315,

    /// <summary>The lockout observed at start-up, once per launch.</summary>
    LicenceLockedOutStart = 1316,

    /// <summary>
    /// A 11xx number placed after the licence block; it is still a data action by number, whatever
    /// its position.
    /// </summary>
    CatalogueLibraryUpdated = 1141,

    /// <summary>Products left the shared library for this store — ONE entry per store
    /// that was actually cleaned, never per row.</summary>
    ProductsMovedToLibrary = 1142,

    /// <summary>An import finished and its record was written. ONLY the completed
    /// write — a dry-run has committed nothing and writes nothing here.</summary>
    ImportRecordCompleted = 1143,

    /// <summary>
    /// New actions go after the highest value in their area, never into a number already used
    /// anywhere in this enum.
    /// </summary>
    CatalogueLibraryItemsDeleted = 1144,
}

/// <summary>
/// Where a named entity lives, so an entry can say what it is about rather than pointing at a `0`.
///
/// FROZEN the same way, and the same caution applies: append, never reorder or renumber.
/// </summary>
public enum AuditEntityType
{
    /// <summary>
    /// None is 1, not 0, so an unset default of zero is not a valid member and cannot pass as "no
    /// entity".
    /// </summary>
    None = 1,
    Sale = 2,
    SaleLine = 3,
    Payment = 4,
    RegisterSession = 5,
    Register = 6,
    Branch = 7,
    Product = 8,
    PriceList = 9,
    Promotion = 10,
    StockMovement = 11,
    Batch = 12,
    Serial = 13,
    StockTransfer = 14,
    Customer = 15,
    Supplier = 16,
    PartyLedgerEntry = 17,
    PurchaseOrder = 18,
    Bill = 19,
    User = 20,
    Role = 21,
    Device = 22,
    ApprovalRequest = 23,
    Setting = 24,
    NumberingSeries = 25,
    Integration = 26,
    Backup = 27,
    FinancialPeriod = 28,
    Account = 29,
    Licence = 30,
    Operation = 31,
    MaintenanceGuard = 32,
    AuditWriteFailure = 33,
    Report = 34,
    TaxGroup = 35,
    Category = 36,
    Brand = 37,
    StockAdjustment = 38,
    CashMovement = 39,
    ReturnDocument = 40,
    VoidRecord = 41,
    HeldOrder = 42,
    Expense = 43,
    /// <summary>
    /// Values here jump ahead (68, 69, 73, 71, 72) before 44 resumes; the numbers are what is
    /// stored, so leave each as written.
    /// </summary>
    LabelDesign = 68,
    LabelStock = 69,
    BulkEdit = 73,
    CardSettlement = 71,
    SoftwareUpdate = 72,
    StockCount = 44,
    TrainingMode = 45,
    LabelTemplate = 46,
    Alert = 47,
    Unit = 48,
    GoodsReceipt = 49,
    /// <summary>
    /// 50 to 59 are unused; a new type may take one, but never a number already listed.
    /// </summary>
    AccountTransfer = 60,
    Attendance = 61,
    PayBasis = 62,
    PaySettings = 63,
    Payslip = 64,
    StaffAdvance = 65,
    StaffOpeningBalance = 66,
    SyncConflict = 67,
    StoreCreditVoucher = 70,
    /// <summary>
    /// Values 74 to 89 are unused between the last numbered types and these.
    /// </summary>
    CatalogueLibrary = 90,
    ImportRecord = 91,
    /// <summary>
    /// One bulk-create run, audited apart from an ordinary file import (<see cref="ImportRecord"/>).
    /// </summary>
    BulkCreateRun = 92,
    /// <summary>A stock location of a branch.</summary>
    Location = 93,
}

/// <summary>
/// The coarse area of the application an action belongs to, from which the recorded category is
/// derived by construction rather than supplied by the caller.
///
/// FROZEN like the others, and for the same reason: it is stored by number.
/// </summary>
public enum AuditCategory
{
    /// <summary>
    /// Starts at 1, so zero is never a valid stored category.
    /// </summary>
    Authentication = 1,
    Sales = 2,
    Cash = 3,
    Inventory = 4,
    Procurement = 5,
    CustomerAndSupplier = 6,
    Pricing = 7,
    UsersAndSecurity = 8,
    Settings = 9,
    Integrations = 10,
    Data = 11,
    Financial = 12,
    Licence = 13,
}

/// <summary>
/// The state the till was in when the action began, captured in <see cref="AuditEvent"/>.
///
/// Unknown is its own value and is not the same as offline, because the two say different things —
/// one states what was true, the other that the substrate could not say.
/// </summary>
public enum AuditOnlineState
{
    /// <summary>
    /// Starts at 1, so a zero left in storage is not mistaken for Offline.
    /// </summary>
    Offline = 1,
    Online = 2,
    Unknown = 3,
}

// --- Severity and value shapes -------------------------------------------------------------------

/// <summary>
/// The shape of a captured figure, which decides how it is held. CHECK-bound to the text form by the
/// table, so a row cannot say a value is Money while the text that should say which currency is
/// empty — the same principle as every other fact the table refuses to lie about.
/// </summary>
public enum AuditValueKind
{
    /// <summary>
    /// Absent is the explicit "no figure" value; zero is not a member.
    /// </summary>
    Absent = 1,
    Money = 2,
    Number = 3,
    Text = 4,
    Flag = 5,
    Identifier = 6,
}

/// <summary>
/// Why an event could not be appended, as far as the substrate said. The detail beside it is for a
/// person reading a diagnostic and is never shown on a sale.
/// </summary>
public enum AuditWriteFailureKind
{
    /// <summary>
    /// Unclassified is the catch-all when the substrate gives no usable reason.
    /// </summary>
    DatastoreRejected = 1,
    DiskFull = 2,
    WriterShutDown = 3,
    EntryInvalid = 4,
    Unclassified = 5,
}
