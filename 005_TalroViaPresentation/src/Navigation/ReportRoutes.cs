using TalroVia.Application.Reporting;

namespace TalroVia.Presentation.Navigation;

/// <summary>Maps a report to the route it opens.</summary>
/// <remarks>
/// <para>
/// A report whose route is not in the build, or which has no route, opens nothing.
/// </para>
/// <para>
/// Inventory's two reports open their own workspace.
/// </para>
/// </remarks>
public static class ReportRoutes
{
    /// <summary>The destination a report opens, or <see cref="NavigationDestination.None"/>.</summary>
    public static NavigationDestination DestinationOf(ReportTarget target)
    {
        // The route is resolved before the build check, so an unmapped report and one whose page
        // is left out of this build both end as None; a caller can't tell them apart.
        var route = RouteOf(target);
        // None is the single "opens nothing" value, so callers only need to test for it rather
        // than catch a failure.
        return DestinationFeature.IsInBuild(route) ? route : NavigationDestination.None;
    }

    /// <summary>
    /// Several reports share one destination, for example MoneyPosition and Account
    /// both open MoneyAccounts, so this mapping can't be reversed; a report missing from the list
    /// falls to None instead of throwing.
    /// </summary>
    private static NavigationDestination RouteOf(ReportTarget target) =>
        target switch
        {
            // Reports workspace
            ReportTarget.SalesSummary => NavigationDestination.ReportsSales,

            // Money
            ReportTarget.MoneyPosition => NavigationDestination.MoneyAccounts,
            ReportTarget.RegisterSessions => NavigationDestination.CashManagement,

            // Suppliers — root + sub-pages.
            ReportTarget.SupplierStatement => NavigationDestination.ReportsSuppliers,
            ReportTarget.PurchaseBill => NavigationDestination.PurchasesBills,
            ReportTarget.PurchaseOrder => NavigationDestination.PurchasesOrders,
            ReportTarget.GoodsReceipt => NavigationDestination.PurchasesReceipts,
            ReportTarget.PurchaseReturn => NavigationDestination.PurchasesReturns,
            ReportTarget.SupplierPayment => NavigationDestination.PurchasesPayments,

            // Customers — credit + statements + sales history.
            ReportTarget.Receivables => NavigationDestination.CustomerCredit,
            ReportTarget.CustomerStatement => NavigationDestination.CustomerStatements,
            ReportTarget.SalesHistory => NavigationDestination.SalesHistory,

            // Inventory (its own workspace)
            ReportTarget.Stock => NavigationDestination.StockOnHand,
            ReportTarget.Expiry => NavigationDestination.StockBatches,
            ReportTarget.DevicesToComplete => NavigationDestination.ProductsDevices,
            ReportTarget.NeverStockedProducts => NavigationDestination.ProductsProducts,

            // Cash-flow ledger — its own register page
            ReportTarget.Expenses => NavigationDestination.MoneyExpenses,
            ReportTarget.Account => NavigationDestination.MoneyAccounts,

            // Sale returns — root-level report
            ReportTarget.ReturnsHistory => NavigationDestination.Returns,

            // Settings → Backup
            ReportTarget.BackupHistory => NavigationDestination.SetupBackup,

            _ => NavigationDestination.None,
        };
}
