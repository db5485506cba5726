/*
 * Navigation destinations, each numbered by hand, with None at 0 as the default. Numbers come from
 * the explicit values, not from position, so reordering members changes nothing stored or passed
 * as an int. The numbering is not contiguous: 2, 9, 13 and 29 carry no member. Declaration order
 * also differs from numeric order. A new member needs a number no other member uses.
 */
namespace TalroVia.Presentation.Navigation;

public enum NavigationDestination
{
    None = 0,

    Sales = 1,

    Reports = 3,

    Inventory = 4,

    Customers = 5,

    Products = 6,

    Settings = 7,

    Profile = 8,

    CashManagement = 10,

    Suppliers = 11,

    Money = 12,

    Help = 14,

    Network = 15,

    Orders = 16,

    SalesHistory = 17,

    Returns = 18,

    OrdersDashboard = 19,

    CustomerList = 20,

    CustomerGroups = 21,

    CustomerCredit = 22,

    CustomerStatements = 23,

    StockOnHand = 24,

    StockAdjustments = 25,

    StockCounts = 26,

    StockTransfers = 27,

    StockBatches = 28,

    StockReorder = 30,

    ProductsProducts = 31,

    ProductsCategories = 32,

    ProductsVariants = 33,

    ProductsDevices = 34,

    ProductsPriceLists = 35,

    ProductsPrint = 36,

    PurchasesSuppliers = 37,

    PurchasesOrders = 38,

    PurchasesReceipts = 39,

    PurchasesBills = 40,

    PurchasesReturns = 41,

    PurchasesPayments = 42,

    PurchasesQuick = 43,

    ReportsDashboard = 44,

    ReportsSales = 45,

    ReportsStock = 46,

    ReportsCustomers = 47,

    ReportsSuppliers = 48,

    ReportsFinancial = 49,

    ReportsStaff = 50,

    Staff = 51,

    StaffMembers = 52,

    StaffRoles = 53,

    MoneyAccounts = 54,

    MoneyExpenses = 55,

    MoneyTransfers = 56,

    MoneyOwed = 57,

    MoneyStatements = 58,

    StaffAttendance = 59,

    StaffPay = 60,

    SetupBusiness = 61,

    SetupPointOfSale = 62,

    SetupReturns = 63,

    SetupNumbering = 64,

    SetupHardware = 65,

    SetupBackup = 66,

    SetupImportExport = 67,

    SetupLicence = 68,

    SetupMore = 69,

    SetupReceiptDesign = 70,

    SetupInvoiceDesign = 71,

    SetupIntegrations = 72,

    SetupChecklist = 73,

    SetupNetwork = 74,

    SetupAlerts = 75,

    ProductsDashboard = 76,

    ProductsImport = 77,

    ProductsBarcodeLabels = 78,

    /// <summary>
    /// Declared between 78 and 79 but numbered 81; its explicit value, not its position, decides
    /// what it means.
    /// </summary>
    ProductsBarcodeDesigns = 81,

    MoneyStoreCredits = 79,

    ReportsAlerts = 80,

    SetupAppearance = 82,

    ProductsPromotions = 83,

    ProductsBulkEdit = 84,

    ProductsCatalogueLibrary = 85,

    /// <summary>
    /// 86 is the highest number assigned, so the next free value above the range is 87.
    /// </summary>
    ProductsBulkCreate = 86
}
