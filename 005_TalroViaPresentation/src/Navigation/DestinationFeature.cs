/*
 * Maps each navigation destination to the commercial feature that gates it, and checks whether the
 * current edition includes that feature. Of is a single switch in which several destinations can
 * share one feature, such as the report pages, the bulk-edit pages or the two branch-network
 * pages. Any destination it does not list yields null. IsInBuild passes that result straight to
 * EditionFeatures.Has, so whether a page ships depends only on its feature.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Navigation;

/// <summary>
/// Which commercial feature, if any, a navigation destination is part of. This is the one place
/// that names what a destination is worth, so every route that asks whether a page ships gets
/// the same answer.
/// </summary>
public static class DestinationFeature
{
    /// <summary>
    /// Most arms follow a page's menu group, but some do not. SetupAlerts answers Reports,
    /// SetupImportExport answers BulkEdits, and MoneyStatements answers Receivables while
    /// CustomerStatements answers CustomerCredit. A destination without an arm falls to the discard
    /// and returns null, so it is tied to no feature.
    /// </summary>
    public static Feature? Of(NavigationDestination destination) => destination switch
    {
        NavigationDestination.Reports or
        NavigationDestination.ReportsDashboard or
        NavigationDestination.ReportsSales or
        NavigationDestination.ReportsStock or
        NavigationDestination.ReportsCustomers or
        NavigationDestination.ReportsSuppliers or
        NavigationDestination.ReportsFinancial or
        NavigationDestination.ReportsStaff or
        NavigationDestination.ReportsAlerts => Feature.Reports,

        NavigationDestination.MoneyExpenses => Feature.Expenses,
        NavigationDestination.MoneyOwed => Feature.Receivables,
        NavigationDestination.MoneyStatements => Feature.Receivables,
        NavigationDestination.MoneyStoreCredits => Feature.GiftCards,

        NavigationDestination.CustomerGroups => Feature.CustomerGroups,
        NavigationDestination.CustomerCredit or NavigationDestination.CustomerStatements => Feature.CustomerCredit,

        NavigationDestination.StockCounts => Feature.StockCounts,
        NavigationDestination.StockTransfers => Feature.BranchTransfers,
        NavigationDestination.StockBatches => Feature.BatchesAndExpiry,
        NavigationDestination.StockReorder => Feature.StockControl,

        NavigationDestination.ProductsVariants => Feature.ProductVariants,
        NavigationDestination.ProductsDevices => Feature.SerialsAndImei,
        NavigationDestination.ProductsPriceLists => Feature.PriceLists,
        NavigationDestination.ProductsPrint => Feature.PrintDocuments,
        NavigationDestination.ProductsImport => Feature.BulkEdits,
        NavigationDestination.ProductsBulkEdit => Feature.BulkEdits,
        NavigationDestination.ProductsBulkCreate => Feature.BulkEdits,
        NavigationDestination.ProductsCatalogueLibrary => Feature.BulkEdits,
        NavigationDestination.ProductsBarcodeLabels or NavigationDestination.ProductsBarcodeDesigns => Feature.BarcodeLabels,
        NavigationDestination.ProductsPromotions => Feature.Promotions,

        NavigationDestination.PurchasesBills or
        NavigationDestination.PurchasesReturns or
        NavigationDestination.PurchasesPayments or
        NavigationDestination.PurchasesQuick => Feature.SupplierBills,

        NavigationDestination.Staff or
        NavigationDestination.StaffMembers or
        NavigationDestination.StaffRoles => Feature.StaffShifts,
        NavigationDestination.StaffAttendance or NavigationDestination.StaffPay => Feature.HoursAndPay,

        NavigationDestination.Network => Feature.BranchNetwork,
        NavigationDestination.SetupPointOfSale => Feature.PosSettings,
        NavigationDestination.SetupNumbering => Feature.DocumentSeries,
        NavigationDestination.SetupImportExport => Feature.BulkEdits,
        NavigationDestination.SetupLicence => Feature.Licensing,
        NavigationDestination.SetupReceiptDesign => Feature.PaperReceipts,
        NavigationDestination.SetupInvoiceDesign => Feature.InvoicePrinting,
        NavigationDestination.SetupIntegrations => Feature.Integrations,
        NavigationDestination.SetupNetwork => Feature.BranchNetwork,
        NavigationDestination.SetupAlerts => Feature.Reports,

        _ => null,
    };

    /// <summary>
    /// Passes a possibly null feature to EditionFeatures.Has, which decides what null means here.
    /// Two destinations that share a feature always get the same answer. For example,
    /// ProductsImport and SetupImportExport both resolve to BulkEdits, so each ships exactly when
    /// BulkEdits does.
    /// </summary>
    public static bool IsInBuild(NavigationDestination destination) => EditionFeatures.Has(Of(destination));
}
