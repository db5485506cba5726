/*
 * Turns a fixed table of menu entries and a user's permission set into the navigation rail: a flat
 * row list, a list of categories with their pages, the foot rows, and the first screen to open.
 * Catalogue holds one entry per destination with its label key, required permission and icon.
 * CategoryCatalogue and FootOrder place those destinations in the rail, and the static constructor
 * refuses to load the type if any catalogue destination is unplaced or placed twice. Every
 * generator passes each row through IsPermitted, which applies the build check, the till check,
 * the all-pages-deferred check for category heads, and the permission test widened by UnionHeads.
 * LandingScreen walks LandingOrder through that same filter after its direct Sales check. None of
 * these methods writes to the tables, so each result depends only on its arguments and on the
 * state fixed at type initialisation.
 */
using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// Pure generator: the fixed menu catalogue + a permission set -> the rail's rows. No
/// Avalonia, no window. The rail is one level of category headings with the pages under
/// them; the two pages that stay out of grouped state (Profile, then Help) sit at its foot.
/// Visibility is decided wholly here, at generation: every branch filters on permissions.
/// The same table drives the landing screen, so the destination the user lands on is a
/// destination the rail answers to.
/// </summary>
public static partial class NavigationGenerator
{
    /// <summary>The whole fixed menu. <see cref="Generate"/> returns its rows in this
    /// order.</summary>
    private static readonly NavigationEntry[] Catalogue =
    [
        // ---------- Sales ----------
        new(
            NavigationDestination.Sales,
            StringKeys.NavigationSales,
            Permissions.SalesCreate,
            Icon: "BrarivanNavSell"),

        new(
            NavigationDestination.Orders,
            StringKeys.NavigationOrders,
            Permissions.OrderView,
            Icon: "BrarivanNavOrders"),

        new(
            NavigationDestination.OrdersDashboard,
            StringKeys.NavigationOrdersDashboard,
            Permissions.SalesViewOwn,
            Icon: "BrarivanNavOrders"),

        new(
            NavigationDestination.SalesHistory,
            StringKeys.NavigationSalesHistory,
            Permissions.SalesViewOwn,
            Icon: "BrarivanNavOrders"),

        new(
            NavigationDestination.Returns,
            StringKeys.NavigationReturns,
            Permissions.OrderView,
            Icon: "BrarivanNavOrders"),

        // ---------- Reports ----------
        new(
            NavigationDestination.Reports,
            StringKeys.NavigationReports,
            Permissions.DashboardView,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsDashboard,
            StringKeys.NavigationDashboard,
            Permissions.DashboardView,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsSales,
            ReportsMenuStringKeys.NavigationSales,
            Permissions.ReportViewSales,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsStock,
            ReportsMenuStringKeys.NavigationStock,
            Permissions.ReportViewInventory,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsCustomers,
            ReportsMenuStringKeys.NavigationCustomers,
            Permissions.ReportViewCustomer,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsSuppliers,
            ReportsMenuStringKeys.NavigationSuppliers,
            Permissions.ReportViewSupplier,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsFinancial,
            ReportsMenuStringKeys.NavigationFinancial,
            Permissions.ReportViewFinancial,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsStaff,
            ReportsMenuStringKeys.NavigationStaff,
            Permissions.ReportViewEmployee,
            Icon: "BrarivanNavReports"),

        new(
            NavigationDestination.ReportsAlerts,
            AlertCentreStringKeys.NavigationAlerts,
            Permissions.DashboardView,
            Icon: "BrarivanNavReports"),

        // ---------- Stock ----------
        new(
            NavigationDestination.Inventory,
            StringKeys.NavigationInventory,
            Permissions.InventoryView,
            Icon: "BrarivanNavStock"),

        new(
            NavigationDestination.StockOnHand,
            StringKeys.NavigationStockOnHand,
            Permissions.InventoryView,
            Icon: "BrarivanNavStock"),

        new(
            NavigationDestination.StockAdjustments,
            StringKeys.NavigationStockAdjustments,
            Permissions.InventoryView,
            Icon: "BrarivanNavStock"),

        new(
            NavigationDestination.StockCounts,
            StringKeys.NavigationStockCounts,
            Permissions.InventoryCountEnter,
            Icon: "BrarivanNavStock"),

        new(
            NavigationDestination.StockTransfers,
            StringKeys.NavigationStockTransfers,
            Permissions.InventoryTransferCreate,
            Icon: "BrarivanNavStock"),

        new(
            NavigationDestination.StockBatches,
            StringKeys.NavigationStockBatches,
            Permissions.InventoryView,
            Icon: "BrarivanNavStock"),

        new(
            NavigationDestination.StockReorder,
            StringKeys.NavigationStockReorder,
            Permissions.InventoryView,
            Icon: "BrarivanNavStock"),

        // ---------- Customers ----------
        new(
            NavigationDestination.Customers,
            StringKeys.NavigationCustomers,
            Permissions.CustomerView,
            Icon: "BrarivanNavCustomers"),

        new(
            NavigationDestination.CustomerList,
            StringKeys.NavigationCustomerList,
            Permissions.CustomerView,
            Icon: "BrarivanNavCustomers"),

        new(
            NavigationDestination.CustomerGroups,
            StringKeys.NavigationCustomerGroups,
            Permissions.CustomerEdit,
            Icon: "BrarivanNavCustomers"),

        new(
            NavigationDestination.CustomerCredit,
            StringKeys.NavigationCustomerCredit,
            Permissions.CustomerViewBalance,
            Icon: "BrarivanNavCustomers"),

        new(
            NavigationDestination.CustomerStatements,
            StringKeys.NavigationCustomerStatements,
            Permissions.CustomerViewBalance,
            Icon: "BrarivanNavCustomers"),

        // ---------- Products ----------
        new(
            NavigationDestination.Products,
            StringKeys.NavigationProducts,
            Permissions.ProductEdit,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsDashboard,
            StringKeys.NavigationProductsDashboard,
            Permissions.ProductEdit,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsProducts,
            StringKeys.NavigationProductsProducts,
            Permissions.ProductEdit,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsCategories,
            StringKeys.NavigationProductsCategories,
            Permissions.ProductEdit,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsVariants,
            StringKeys.NavigationProductsVariants,
            Permissions.ProductEdit,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsDevices,
            StringKeys.NavigationProductsDevices,
            Permissions.InventorySerialManage,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsPriceLists,
            StringKeys.NavigationProductsPriceLists,
            Permissions.PricingManage,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsPrint,
            StringKeys.NavigationProductsPrint,
            Permissions.ProductEdit,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsPromotions,
            StringKeys.NavigationProductsPromotions,
            Permissions.PromotionManage,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsImport,
            StringKeys.NavigationProductsImport,
            Permissions.ProductImport,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsBulkEdit,
            StringKeys.NavigationProductsBulkEdit,
            Permissions.ProductBulkEdit,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsBulkCreate,
            StringKeys.NavigationProductsBulkCreate,
            Permissions.ProductCreate,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsCatalogueLibrary,
            StringKeys.NavigationProductsCatalogueLibrary,
            Permissions.ProductCreate,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsBarcodeLabels,
            StringKeys.NavigationProductsBarcodeLabels,
            Permissions.LabelPrint,
            Icon: "BrarivanNavProducts"),

        new(
            NavigationDestination.ProductsBarcodeDesigns,
            StringKeys.NavigationProductsBarcodeDesigns,
            Permissions.LabelTemplateManage,
            Icon: "BrarivanNavProducts"),

        // ---------- Staff ----------
        new(
            NavigationDestination.Staff,
            StaffStringKeys.NavigationStaff,
            Permissions.UserManage,
            Icon: "BrarivanNavStaff"),

        new(
            NavigationDestination.StaffMembers,
            StaffStringKeys.NavigationMembers,
            Permissions.UserManage,
            Icon: "BrarivanNavStaff"),

        new(
            NavigationDestination.StaffAttendance,
            StaffStringKeys.NavigationAttendance,
            Permissions.AttendanceMark,
            Icon: "BrarivanNavStaff"),

        new(
            NavigationDestination.StaffPay,
            StaffStringKeys.NavigationPay,
            Permissions.PayView,
            Icon: "BrarivanNavStaff"),

        new(
            NavigationDestination.StaffRoles,
            StaffStringKeys.NavigationRoles,
            Permissions.RoleManage,
            Icon: "BrarivanNavStaff"),

        // ---------- Cash ----------
        new(
            NavigationDestination.CashManagement,
            StringKeys.NavigationCashManagement,
            Permissions.CashView,
            Icon: "BrarivanNavMoney"),

        // ---------- Suppliers ----------
        new(
            NavigationDestination.Suppliers,
            PurchasesStringKeys.NavigationPurchases,
            Permissions.SupplierView,
            Icon: "BrarivanNavPurchases"),

        new(
            NavigationDestination.PurchasesSuppliers,
            StringKeys.NavigationSuppliers,
            Permissions.SupplierView,
            Icon: "BrarivanNavPurchases"),

        new(
            NavigationDestination.PurchasesOrders,
            PurchasesStringKeys.NavigationOrders,
            Permissions.PurchaseView,
            Icon: "BrarivanNavPurchases"),

        new(
            NavigationDestination.PurchasesReceipts,
            PurchasesStringKeys.NavigationReceipts,
            Permissions.PurchaseView,
            Icon: "BrarivanNavPurchases"),

        new(
            NavigationDestination.PurchasesBills,
            PurchasesStringKeys.NavigationBills,
            Permissions.PurchaseView,
            Icon: "BrarivanNavPurchases"),

        new(
            NavigationDestination.PurchasesReturns,
            PurchasesStringKeys.NavigationReturns,
            Permissions.PurchaseReturnGoods,
            Icon: "BrarivanNavPurchases"),

        new(
            NavigationDestination.PurchasesPayments,
            PurchasesStringKeys.NavigationPayments,
            Permissions.PurchasePay,
            Icon: "BrarivanNavPurchases"),

        new(
            NavigationDestination.PurchasesQuick,
            PurchasesStringKeys.NavigationQuick,
            Permissions.PurchaseBillCreate,
            Icon: "BrarivanNavPurchases"),

        // ---------- Money ----------
        new(
            NavigationDestination.Money,
            StringKeys.NavigationMoney,
            Permissions.FinanceView,
            Icon: "BrarivanNavMoney"),

        new(
            NavigationDestination.MoneyAccounts,
            MoneyStringKeys.MenuAccounts,
            Permissions.FinanceView,
            Icon: "BrarivanNavMoney"),

        new(
            NavigationDestination.MoneyExpenses,
            MoneyStringKeys.MenuExpenses,
            Permissions.ExpenseView,
            Icon: "BrarivanNavMoney"),

        new(
            NavigationDestination.MoneyTransfers,
            MoneyStringKeys.MenuTransfers,
            Permissions.FinanceView,
            Icon: "BrarivanNavMoney"),

        new(
            NavigationDestination.MoneyOwed,
            MoneyStringKeys.MenuOwed,
            Permissions.CustomerViewBalance,
            Icon: "BrarivanNavMoney"),

        new(
            NavigationDestination.MoneyStatements,
            MoneyStringKeys.MenuStatements,
            Permissions.FinanceView,
            Icon: "BrarivanNavMoney"),

        new(
            NavigationDestination.MoneyStoreCredits,
            MoneyStringKeys.MenuStoreCredits,
            Permissions.CustomerViewBalance,
            Icon: "BrarivanNavMoney"),

        // ---------- Settings ----------
        new(
            NavigationDestination.Settings,
            StringKeys.NavigationSettings,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupChecklist,
            SetupNavStringKeys.MenuChecklist,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupBusiness,
            SetupStringKeys.MenuBusiness,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupPointOfSale,
            SetupStringKeys.MenuPointOfSale,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupReturns,
            SetupStringKeys.MenuReturns,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupReceiptDesign,
            SetupNavStringKeys.MenuReceiptDesign,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupInvoiceDesign,
            // One entry for every edition; only the label follows the edition.
            Core.Editions.EditionFeatures.Has(Core.Editions.Feature.InvoiceDesigner)
                ? SetupNavStringKeys.MenuInvoiceDesign
                : SetupInvoiceBasicStringKeys.RowLabel,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupNumbering,
            SetupStringKeys.MenuNumbering,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupAlerts,
            SetupAlertsStringKeys.Menu,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupHardware,
            SetupStringKeys.MenuHardware,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupNetwork,
            SetupNavStringKeys.MenuNetwork,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupBackup,
            SetupStringKeys.MenuBackup,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupIntegrations,
            SetupNavStringKeys.MenuIntegrations,
            Permissions.IntegrationManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupImportExport,
            SetupStringKeys.MenuImportExport,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupLicence,
            SetupStringKeys.MenuLicence,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        new(
            NavigationDestination.SetupAppearance,
            SetupAppearanceStringKeys.Menu,
            Permissions.SettingsManage,
            Icon: "BrarivanNavSetup"),

        // ---------- Foot ----------
        new(
            NavigationDestination.Profile,
            // The profile carries no permission.
            StringKeys.NavigationProfile,
            Icon: "BrarivanNavProfile"),

        new(
            NavigationDestination.Help,
            HelpStringKeys.Navigation,
            Icon: "BrarivanNavHelp")
    ];

    /// <summary>The rail's categories, in rail order — Sales · Orders · Products · Stock ·
    /// Suppliers · Money · Customers · Reports · Staff · Settings — each with the pages
    /// indented under it. Sales stands on its own with no pages.</summary>
    private static readonly (NavigationDestination Category, NavigationDestination[] Pages)[] CategoryCatalogue =
    [
        (NavigationDestination.Sales, []),

        (NavigationDestination.Orders,
        [
            NavigationDestination.OrdersDashboard,
            NavigationDestination.SalesHistory,
            NavigationDestination.Returns
        ]),

        (NavigationDestination.Products,
        [
            NavigationDestination.ProductsDashboard,
            NavigationDestination.ProductsProducts,
            NavigationDestination.ProductsCategories,
            NavigationDestination.ProductsVariants,
            NavigationDestination.ProductsDevices,
            NavigationDestination.ProductsPriceLists,
            NavigationDestination.ProductsPrint,
            NavigationDestination.ProductsPromotions,
            NavigationDestination.ProductsBarcodeDesigns,
            NavigationDestination.ProductsBarcodeLabels,
            NavigationDestination.ProductsImport,
            NavigationDestination.ProductsBulkEdit,
            NavigationDestination.ProductsBulkCreate,
            NavigationDestination.ProductsCatalogueLibrary
        ]),

        (NavigationDestination.Inventory,
        [
            NavigationDestination.StockOnHand,
            NavigationDestination.StockAdjustments,
            NavigationDestination.StockCounts,
            NavigationDestination.StockTransfers,
            NavigationDestination.StockBatches,
            NavigationDestination.StockReorder
        ]),

        (NavigationDestination.Suppliers,
        [
            NavigationDestination.PurchasesSuppliers,
            NavigationDestination.PurchasesOrders,
            NavigationDestination.PurchasesReceipts,
            NavigationDestination.PurchasesBills,
            NavigationDestination.PurchasesReturns,
            NavigationDestination.PurchasesPayments,
            NavigationDestination.PurchasesQuick
        ]),

        (NavigationDestination.Money,
        [
            NavigationDestination.MoneyAccounts,
            NavigationDestination.MoneyExpenses,
            NavigationDestination.MoneyTransfers,
            NavigationDestination.MoneyOwed,
            NavigationDestination.MoneyStoreCredits,
            NavigationDestination.MoneyStatements,
            NavigationDestination.CashManagement
        ]),

        (NavigationDestination.Customers,
        [
            NavigationDestination.CustomerList,
            NavigationDestination.CustomerGroups,
            NavigationDestination.CustomerCredit,
            NavigationDestination.CustomerStatements
        ]),

        (NavigationDestination.Reports,
        [
            NavigationDestination.ReportsDashboard,
            NavigationDestination.ReportsSales,
            NavigationDestination.ReportsStock,
            NavigationDestination.ReportsCustomers,
            NavigationDestination.ReportsSuppliers,
            NavigationDestination.ReportsFinancial,
            NavigationDestination.ReportsStaff,
            NavigationDestination.ReportsAlerts
        ]),

        (NavigationDestination.Staff,
        [
            NavigationDestination.StaffMembers,
            NavigationDestination.StaffAttendance,
            NavigationDestination.StaffPay,
            NavigationDestination.StaffRoles
        ]),

        (NavigationDestination.Settings,
        [
            NavigationDestination.SetupChecklist,
            NavigationDestination.SetupBusiness,
            NavigationDestination.SetupPointOfSale,
            NavigationDestination.SetupReturns,
            NavigationDestination.SetupReceiptDesign,
            NavigationDestination.SetupInvoiceDesign,
            NavigationDestination.SetupNumbering,
            NavigationDestination.SetupAlerts,
            NavigationDestination.SetupHardware,
            NavigationDestination.SetupNetwork,
            NavigationDestination.SetupBackup,
            NavigationDestination.SetupIntegrations,
            NavigationDestination.SetupImportExport,
            NavigationDestination.SetupLicence,
            NavigationDestination.SetupAppearance
        ])
    ];

    /// <summary>The rows pinned to the rail's foot, never under a heading — Profile first
    /// (it carries no permission), Help after it.</summary>
    private static readonly NavigationDestination[] FootOrder =
    [
        NavigationDestination.Profile,
        NavigationDestination.Help
    ];

    /// <summary>Landing-screen preference walk for a user who may not sell: Reports
    /// Dashboard, Reports Sales, Stock on hand, Customer list, Cash, then Profile (the one
    /// page with no permission at all, always present) as the last resort.</summary>
    private static readonly NavigationDestination[] LandingOrder =
    [
        NavigationDestination.ReportsDashboard,
        NavigationDestination.ReportsSales,
        NavigationDestination.StockOnHand,
        NavigationDestination.CustomerList,
        NavigationDestination.CashManagement,
        NavigationDestination.Profile
    ];

    /// <summary>
    /// Page -> the category head it belongs to.
    /// </summary>
    private static readonly Dictionary<NavigationDestination, NavigationDestination> GroupOf = new()
    {
        [NavigationDestination.OrdersDashboard] = NavigationDestination.Orders,
        [NavigationDestination.SalesHistory] = NavigationDestination.Orders,
        [NavigationDestination.Returns] = NavigationDestination.Orders,

        [NavigationDestination.CustomerList] = NavigationDestination.Customers,
        [NavigationDestination.CustomerGroups] = NavigationDestination.Customers,
        [NavigationDestination.CustomerCredit] = NavigationDestination.Customers,
        [NavigationDestination.CustomerStatements] = NavigationDestination.Customers,

        [NavigationDestination.StockOnHand] = NavigationDestination.Inventory,
        [NavigationDestination.StockAdjustments] = NavigationDestination.Inventory,
        [NavigationDestination.StockCounts] = NavigationDestination.Inventory,
        [NavigationDestination.StockTransfers] = NavigationDestination.Inventory,
        [NavigationDestination.StockBatches] = NavigationDestination.Inventory,
        [NavigationDestination.StockReorder] = NavigationDestination.Inventory,

        [NavigationDestination.ProductsDashboard] = NavigationDestination.Products,
        [NavigationDestination.ProductsProducts] = NavigationDestination.Products,
        [NavigationDestination.ProductsCategories] = NavigationDestination.Products,
        [NavigationDestination.ProductsVariants] = NavigationDestination.Products,
        [NavigationDestination.ProductsDevices] = NavigationDestination.Products,
        [NavigationDestination.ProductsPriceLists] = NavigationDestination.Products,
        [NavigationDestination.ProductsPrint] = NavigationDestination.Products,
        [NavigationDestination.ProductsPromotions] = NavigationDestination.Products,
        [NavigationDestination.ProductsImport] = NavigationDestination.Products,
        [NavigationDestination.ProductsBulkEdit] = NavigationDestination.Products,
        [NavigationDestination.ProductsBulkCreate] = NavigationDestination.Products,
        [NavigationDestination.ProductsCatalogueLibrary] = NavigationDestination.Products,
        [NavigationDestination.ProductsBarcodeLabels] = NavigationDestination.Products,
        [NavigationDestination.ProductsBarcodeDesigns] = NavigationDestination.Products,

        [NavigationDestination.PurchasesSuppliers] = NavigationDestination.Suppliers,
        [NavigationDestination.PurchasesOrders] = NavigationDestination.Suppliers,
        [NavigationDestination.PurchasesReceipts] = NavigationDestination.Suppliers,
        [NavigationDestination.PurchasesBills] = NavigationDestination.Suppliers,
        [NavigationDestination.PurchasesReturns] = NavigationDestination.Suppliers,
        [NavigationDestination.PurchasesPayments] = NavigationDestination.Suppliers,
        [NavigationDestination.PurchasesQuick] = NavigationDestination.Suppliers,

        [NavigationDestination.ReportsDashboard] = NavigationDestination.Reports,
        [NavigationDestination.ReportsSales] = NavigationDestination.Reports,
        [NavigationDestination.ReportsStock] = NavigationDestination.Reports,
        [NavigationDestination.ReportsCustomers] = NavigationDestination.Reports,
        [NavigationDestination.ReportsSuppliers] = NavigationDestination.Reports,
        [NavigationDestination.ReportsFinancial] = NavigationDestination.Reports,
        [NavigationDestination.ReportsStaff] = NavigationDestination.Reports,
        [NavigationDestination.ReportsAlerts] = NavigationDestination.Reports,

        [NavigationDestination.StaffMembers] = NavigationDestination.Staff,
        [NavigationDestination.StaffAttendance] = NavigationDestination.Staff,
        [NavigationDestination.StaffPay] = NavigationDestination.Staff,
        [NavigationDestination.StaffRoles] = NavigationDestination.Staff,

        [NavigationDestination.MoneyAccounts] = NavigationDestination.Money,
        [NavigationDestination.MoneyExpenses] = NavigationDestination.Money,
        [NavigationDestination.MoneyTransfers] = NavigationDestination.Money,
        [NavigationDestination.MoneyOwed] = NavigationDestination.Money,
        [NavigationDestination.MoneyStatements] = NavigationDestination.Money,
        [NavigationDestination.MoneyStoreCredits] = NavigationDestination.Money,

        [NavigationDestination.SetupBusiness] = NavigationDestination.Settings,
        [NavigationDestination.SetupPointOfSale] = NavigationDestination.Settings,
        [NavigationDestination.SetupReturns] = NavigationDestination.Settings,
        [NavigationDestination.SetupNumbering] = NavigationDestination.Settings,
        [NavigationDestination.SetupHardware] = NavigationDestination.Settings,
        [NavigationDestination.SetupBackup] = NavigationDestination.Settings,
        [NavigationDestination.SetupImportExport] = NavigationDestination.Settings,
        [NavigationDestination.SetupLicence] = NavigationDestination.Settings,
        [NavigationDestination.SetupChecklist] = NavigationDestination.Settings,
        [NavigationDestination.SetupReceiptDesign] = NavigationDestination.Settings,
        [NavigationDestination.SetupInvoiceDesign] = NavigationDestination.Settings,
        [NavigationDestination.SetupIntegrations] = NavigationDestination.Settings,
        [NavigationDestination.SetupNetwork] = NavigationDestination.Settings,
        [NavigationDestination.SetupAlerts] = NavigationDestination.Settings,
        [NavigationDestination.SetupAppearance] = NavigationDestination.Settings
    };

    /// <summary>Destinations whose own permission is not their whole truth: a user holding
    /// any one of the listed permissions may reach them. Reports: the dashboard or any
    /// report; Staff: any staff-management permission; MoneyOwed: customer balances or
    /// purchases; MoneyStatements: any of the finance statement views.
    /// </summary>
    private static readonly Dictionary<NavigationDestination, PermissionKey[]> UnionHeads = new()
    {
        [NavigationDestination.Reports] =
        [
            Permissions.DashboardView,
            Permissions.ReportViewSales,
            Permissions.ReportViewInventory,
            Permissions.ReportViewCustomer,
            Permissions.ReportViewSupplier,
            Permissions.ReportViewFinancial,
            Permissions.ReportViewEmployee
        ],
        [NavigationDestination.Staff] =
        [
            Permissions.UserManage,
            Permissions.RoleManage,
            Permissions.AttendanceMark,
            Permissions.AttendanceEditPast,
            Permissions.PayView
        ],
        [NavigationDestination.MoneyOwed] =
        [
            Permissions.CustomerViewBalance,
            Permissions.PurchaseView
        ],
        [NavigationDestination.MoneyStatements] =
        [
            Permissions.FinanceViewProfitAndLoss,
            Permissions.FinanceViewBalanceSheet,
            Permissions.FinanceViewCashFlow,
            Permissions.FinanceView
        ]
    };

    /// <summary>Destinations offered only on the main computer, not on a till —
    /// attendance and payroll serve staff sitting at the main machine; a till is for
    /// selling.</summary>
    private static readonly HashSet<NavigationDestination> MainComputerOnly =
    [
        NavigationDestination.StaffAttendance,
        NavigationDestination.StaffPay
    ];

    /// <summary>Destinations kept out of grouped state while their screens stay
    /// registered.
    /// </summary>
    private static readonly HashSet<NavigationDestination> Deferred =
    [
        NavigationDestination.CashManagement
    ];

    /// <summary>
    /// True when <paramref name="destination"/> is one of the nine rail groups — Orders,
    /// Products, Stock, Suppliers, Money, Customers, Reports, Staff, Settings — whose
    /// heading is dropped from the rail when nothing under it is visible. Sales is a
    /// category but not a group.
    /// </summary>
    public static bool IsGroupHead(NavigationDestination destination)
    {
        // Inventory is the Stock heading. Sales is not in this list, so a permitted Sales row
        // survives the final filter in GenerateCategories even though its page list is empty. Any
        // destination outside these nine, including every page and both foot rows, returns false.
        return destination is NavigationDestination.Orders
            or NavigationDestination.Products
            or NavigationDestination.Inventory
            or NavigationDestination.Customers
            or NavigationDestination.Reports
            or NavigationDestination.Staff
            or NavigationDestination.Suppliers
            or NavigationDestination.Money
            or NavigationDestination.Settings;
    }

    /// <summary>
    /// Runs once, before the type is first used and after all the static field initialisers above
    /// it, so Catalogue and the placement tables are already built when it runs. If either check
    /// throws, the runtime wraps the exception in a TypeInitializationException and every later use
    /// of NavigationGenerator fails too. A misplaced destination therefore stops the program at its
    /// first navigation call instead of dropping a row without notice.
    /// </summary>
    static NavigationGenerator()
    {
        // Collects every place the rail can render a row: each category head, each page under a
        // head, and each foot row. Duplicates are kept here, with no Distinct, so that the second
        // check can count them.
        var destinationsUnderAHead = CategoryCatalogue
            .Select(category => category.Category)
            .Concat(CategoryCatalogue.SelectMany(category => category.Pages))
            .Concat(FootOrder)
            .ToArray();

        // Except returns each catalogue destination that has no placement, and lists each one
        // once. For example, removing StockReorder from the Inventory page list would leave
        // leftOut holding only StockReorder, and the message below would name it. A placement
        // whose destination has no catalogue entry is not caught here. Catalogue.Single throws
        // InvalidOperationException for such a placement when a generator reaches it.
        var leftOut = Catalogue.Select(entry => entry.Destination).Except(destinationsUnderAHead).ToArray();

        // Any unplaced destination fails the whole type load. string.Join writes the destinations
        // by their enum names, separated by commas.
        if (leftOut.Length > 0)
        {
            // When a catalogue entry is added, it also needs a place as a head, a page or a foot
            // row, or this throw fires on first use.
            throw new InvalidOperationException(
                "Navigation destinations belong to no category, child list or foot, so nothing would render them: "
                + string.Join(", ", leftOut) + ". Every entry in the catalogue takes a place in the rail (IA-05, ADR-0105).");
        }

        // Groups the placements by destination and keeps each key that appears more than once. A
        // destination listed under two heads, or both as a page and in FootOrder, would otherwise
        // be emitted twice between GenerateCategories and GenerateFoot.
        var placedTwice = destinationsUnderAHead.GroupBy(destination => destination)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();

        if (placedTwice.Length > 0)
        {
            // A destination listed twice, say under both Money and Reports, is named here and the
            // type load fails, just as it does for the first check.
            throw new InvalidOperationException(
                "Navigation destinations appear in more than one place, so the rail would offer each of them twice: "
                + string.Join(", ", placedTwice) + ".");
        }
    }

    /// <summary>
    /// The visible rail, in catalogue order, for a caller that puts no category headings
    /// over it. <paramref name="onMainComputer"/> is false when the signed-in machine is a
    /// till, which suppresses the main-computer-only destinations.
    /// </summary>
    public static IReadOnlyList<NavigationEntry> Generate(IPermissionSet permissions, bool onMainComputer = true)
    {
        // Rejects a null set up front with ArgumentNullException, rather than letting a
        // NullReferenceException come out of the filter at the first row that carries a
        // permission.
        ArgumentNullException.ThrowIfNull(permissions);

        // Filters the whole Catalogue flat, in its declaration order, which is not the rail order.
        // Here the Reports entries come before Stock and Products, while the rail puts Products
        // and Stock first. Heads, pages and both foot rows all appear as peers. Nothing here is
        // hidden the way hiddenFromMenu hides pages, so every permitted row is returned. The
        // spread builds a new list on each call.
        return [.. Catalogue.Where(entry => IsPermitted(entry, permissions, onMainComputer))];
    }

    /// <summary>
    /// The visible rail handed down as categories, in rail order, each with its permitted
    /// pages in the category's own order. A group heading with nothing visible under it is
    /// not handed down at all.
    /// <paramref name="hiddenFromMenu"/> removes rows from the visible list without
    /// making them un-permitted: they are handed down in the category's hidden list
    /// instead.
    /// </summary>
    public static IReadOnlyList<NavigationCategory> GenerateCategories(
        IPermissionSet permissions,
        bool onMainComputer = true,
        IReadOnlySet<NavigationDestination>? hiddenFromMenu = null)
    {
        // Same null guard as in Generate, applied before any lookup.
        ArgumentNullException.ThrowIfNull(permissions);

        // The first pass keeps a category only if its head row is permitted. Pages under a head
        // that fails are never considered. So a user holding SalesViewOwn but not OrderView gets
        // no Orders category at all, even though Generate would list OrdersDashboard and
        // SalesHistory for them. Single finds the head's catalogue entry and throws if there is
        // none or more than one.
        return [.. CategoryCatalogue
            .Select(category => (
                Entry: Catalogue.Single(entry => entry.Destination == category.Category),
                category.Pages))
            .Where(category => IsPermitted(category.Entry, permissions, onMainComputer))
            .Select(category =>
            {
                // Each page resolves to its catalogue entry and goes through the same IsPermitted
                // filter, keeping the category's page order rather than catalogue order. Example:
                // a till user holding only PayView passes the Staff head through its union.
                // StaffMembers and StaffRoles fail on their permissions, and StaffAttendance and
                // StaffPay are main-computer-only, so children ends up empty.
                var children = category.Pages
                    .Select(destination => Catalogue.Single(entry => entry.Destination == destination))
                    .Where(entry => IsPermitted(entry, permissions, onMainComputer))
                    .ToArray();
                // With hiddenFromMenu null, the conditional access yields null, and null != true
                // is true, so every permitted page is visible. A page is withheld only when the
                // set contains it.
                IReadOnlyList<NavigationEntry> visible =
                    [.. children.Where(entry => hiddenFromMenu?.Contains(entry.Destination) != true)];
                // The complement of the visible list: null ?? false puts nothing here when no set
                // is given. Hidden pages are still permitted pages. Only pages can be hidden this
                // way, never the head. A destination in hiddenFromMenu that the user may not reach
                // appears in neither list.
                IReadOnlyList<NavigationEntry> hidden =
                    [.. children.Where(entry => hiddenFromMenu?.Contains(entry.Destination) ?? false)];
                // Each category carries its head entry and both fresh lists. The closing filter
                // then keeps a group head only when its HasChildren is true, judged after
                // permissions and hiding are applied. In the Staff example above, both lists are
                // empty. Sales is not a group head, so it is kept whenever its own row passes.
                return new NavigationCategory(category.Entry, visible, hidden);
            })
            .Where(category => !IsGroupHead(category.Entry.Destination) || category.HasChildren)];
    }

    /// <summary>The rail's foot rows, permitted-or-always, in <see cref="FootOrder"/>
    /// (Profile first). Pinned to the rail's foot, never under a category
    /// heading.</summary>
    public static IReadOnlyList<NavigationEntry> GenerateFoot(IPermissionSet permissions, bool onMainComputer = true)
    {
        // Same null guard as the other generators.
        ArgumentNullException.ThrowIfNull(permissions);

        // Walks FootOrder rather than Catalogue, so Profile comes before Help whatever their
        // catalogue order. Neither foot row carries a permission, neither is main-computer-only,
        // and neither heads a category. The only test in IsPermitted that can remove one is the
        // build check.
        return [.. FootOrder
            .Select(destination => Catalogue.Single(entry => entry.Destination == destination))
            .Where(entry => IsPermitted(entry, permissions, onMainComputer))];
    }

    /// <summary>The first screen the user lands on: Sales if the user holds its permission,
    /// else the first destination in <see cref="LandingOrder"/> the user is permitted to
    /// reach (the same visibility filter <see cref="Generate"/> applies to its own rows),
    /// else Profile, which needs no permission at all. Never a destination the user is not
    /// allowed onto.
    /// </summary>
    public static NavigationDestination LandingScreen(IPermissionSet permissions, bool onMainComputer = true)
    {
        // Null guard, checked before Has is called on the set.
        ArgumentNullException.ThrowIfNull(permissions);

        // Sales wins outright on SalesCreate alone. This test calls Has directly rather than
        // IsPermitted, so it does not apply the build check or the till check that the rail
        // applies to the Sales row.
        if (permissions.Has(Permissions.SalesCreate))
        {
            return NavigationDestination.Sales;
        }

        // Walks the fallback preferences in order and returns the first one that passes the rail's
        // filter. Example: take a till user holding InventoryView and CustomerView but neither
        // DashboardView nor ReportViewSales, with these pages in the build. The user fails
        // ReportsDashboard and ReportsSales, passes StockOnHand, and lands there; CustomerList is
        // never tested.
        foreach (var destination in LandingOrder)
        {
            // Single throws if a LandingOrder destination has no catalogue entry. All six listed
            // destinations have exactly one.
            var entry = Catalogue.Single(candidate => candidate.Destination == destination);

            // IsPermitted does not test Deferred for a row's own destination; it applies Deferred
            // only to category heads, through AllPagesDeferred. So CashManagement, though in
            // Deferred, is chosen for a user holding CashView who fails the four entries before
            // it.
            if (IsPermitted(entry, permissions, onMainComputer))
            {
                // Profile is the last entry in LandingOrder, so in the usual case the walk ends
                // here at the latest.
                return destination;
            }
        }

        // Reached only if every LandingOrder entry fails, Profile included. Profile has no
        // permission, is not main-computer-only and heads no category, so this happens only when
        // the build check rejects it. Profile is returned regardless.
        return NavigationDestination.Profile;
    }

    /// <summary>The rail label for a destination. Throws on a destination that has no
    /// entry in <see cref="Catalogue"/>.</summary>
    public static ResourceKey LabelFor(NavigationDestination destination)
    {
        // A linear search of Catalogue by destination, where the first match supplies the label
        // key. SetupInvoiceDesign's key was chosen by the edition check when Catalogue was
        // initialised, so it stays the same for the life of the process. A destination with no
        // entry, such as NavigationDestination.None, throws ArgumentOutOfRangeException carrying
        // that value.
        return (Catalogue.FirstOrDefault(entry => entry.Destination == destination)
            ?? throw new ArgumentOutOfRangeException(nameof(destination), destination,
                "No navigation entry leads there, so it has no caption. NavigationDestination.None is not a target.")).Label;
    }

    /// <summary>True when the category <paramref name="head"/> has pages and every one of
    /// them is deferred or not in this build.</summary>
    private static bool AllPagesDeferred(NavigationDestination head)
    {
        // Scans CategoryCatalogue for the head. The first match decides the answer, returning from
        // inside the loop.
        foreach (var category in CategoryCatalogue)
        {
            if (category.Category == head)
            {
                // A head with an empty page list, such as Sales, returns false, so only heads that
                // have pages can be suppressed this way. Otherwise every page must be deferred or
                // outside the build. Example: Money lists seven pages and only CashManagement is
                // in Deferred, so Money stays unless the other six are all out of the build.
                return category.Pages.Length != 0
                    && category.Pages.All(child => Deferred.Contains(child) || !DestinationFeature.IsInBuild(child));
            }
        }

        // Any destination that is not a category head, including every page and both foot rows,
        // falls through to false. That is why IsPermitted can call this for every row without
        // harm.
        return false;
    }

    /// <summary>
    /// The one visibility rule every generator applies to a row: the destination is in this
    /// build, it is not a main-computer-only page on a till, it is not a category head whose every
    /// page is deferred or out of the build, and the person holds its permission or any one its
    /// union admits. A row with no permission passes the last test.
    /// </summary>
    private static bool IsPermitted(NavigationEntry entry, IPermissionSet permissions, bool onMainComputer)
    {
        // The build check comes first. A destination outside this build is hidden whatever the
        // permissions or the machine.
        if (!DestinationFeature.IsInBuild(entry.Destination))
        {
            return false;
        }

        // On a till, StaffAttendance and StaffPay drop out even for a user holding AttendanceMark
        // or PayView. On the main computer this test removes nothing.
        if (!onMainComputer && MainComputerOnly.Contains(entry.Destination))
        {
            return false;
        }

        // Hides a category head whose pages are all deferred or out of the build, so such a
        // heading cannot lead nowhere. For pages and foot rows this always returns false.
        if (AllPagesDeferred(entry.Destination))
        {
            return false;
        }

        // The property pattern is true when RequiredPermission is null, which admits Profile and
        // Help; otherwise it binds the key. The tests short-circuit left to right, so the union is
        // consulted only when the row's own permission is missing. Example: a user with
        // ReportViewSales but not DashboardView fails Has(DashboardView) on the Reports head, but
        // ReportViewSales is in its union, so the head shows. Under it, ReportsSales passes on its
        // own permission, while ReportsDashboard, which has no union, does not.
        return entry.RequiredPermission is not { } required
            || permissions.Has(required)
            || AdmittedByAny(entry.Destination).Any(permissions.Has);
    }

    /// <summary>Permissions admitted alongside a destination's own: any one of them opens
    /// it. A destination with no entry here has no union beyond its own permission.</summary>
    public static IReadOnlyList<PermissionKey> AdmittedByAny(NavigationDestination destination)
        => UnionHeads.TryGetValue(destination, out var heads) ? heads : [];

    /// <summary>
    /// Exposes the till rule so callers can apply the same test. It is true only for
    /// StaffAttendance and StaffPay.
    /// </summary>
    public static bool IsMainComputerOnly(NavigationDestination destination)
        => MainComputerOnly.Contains(destination);

    /// <summary>
    /// Exposes Deferred, which holds only CashManagement. Within this class the set matters only
    /// through AllPagesDeferred, so a deferred page's own row is not filtered out by it.
    /// </summary>
    public static bool IsDeferred(NavigationDestination destination)
        => Deferred.Contains(destination);
}
