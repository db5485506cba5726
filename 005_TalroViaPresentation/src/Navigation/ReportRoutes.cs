using TalroVia.Application.Reporting;

namespace TalroVia.Presentation.Navigation;

/// <summary>Maps a report to the route it opens (ADR-0132 D5).</summary>
/// <remarks>
/// <para>
/// A report whose route is not in the build, or which has no route, opens nothing.
/// </para>
/// <para>
/// Inventory's two reports (ADR-0133 D6) open their own workspace.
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
    /// Several reports share one destination, for example CashByAccount and MoneyAccountMovements
    /// both open MoneyAccounts, so this mapping can't be reversed; a report missing from the list
    /// falls to None instead of throwing.
    /// </summary>
    private static NavigationDestination RouteOf(ReportTarget target) =>
        target switch
        {
            // Reports workspace
            ReportTarget.Overview => NavigationDestination.Sales,
            ReportTarget.SalesSummary => NavigationDestination.ReportsSales,

            // Money — ADR-0165
            ReportTarget.CashByAccount => NavigationDestination.MoneyAccounts,
            ReportTarget.DailyTakings => NavigationDestination.MoneyStatements,
            ReportTarget.PosTerminalReconciliation => NavigationDestination.CashManagement,

            // Purchases (the Vendors root reports on the bill register it subordinates)
            ReportTarget.PurchasesSummary => NavigationDestination.PurchasesBills,

            // Suppliers — root + sub-pages (Slice 201).
            ReportTarget.SupplierSummary => NavigationDestination.ReportsSuppliers,
            ReportTarget.SupplierBillLedger => NavigationDestination.PurchasesBills,
            ReportTarget.SupplierOrderLedger => NavigationDestination.PurchasesOrders,
            ReportTarget.SupplierReceiptLedger => NavigationDestination.PurchasesReceipts,
            ReportTarget.SupplierReturnLedger => NavigationDestination.PurchasesReturns,
            ReportTarget.SupplierPaymentLedger => NavigationDestination.PurchasesPayments,

            // Customers — credit + statements + sales history (S202).
            ReportTarget.CustomerCreditOutstanding => NavigationDestination.CustomerCredit,
            ReportTarget.CustomerStatement => NavigationDestination.CustomerStatements,
            ReportTarget.CustomerSalesHistory => NavigationDestination.SalesHistory,

            // Inventory (ADR-0133 D6 — its own workspace)
            ReportTarget.StockOnHand => NavigationDestination.StockOnHand,
            ReportTarget.ExpiringBatches => NavigationDestination.StockBatches,
            ReportTarget.ProductsDevices => NavigationDestination.ProductsDevices,
            ReportTarget.ProductsProducts => NavigationDestination.ProductsProducts,

            // Cash-flow ledger — its own register page
            ReportTarget.ExpenseSummary => NavigationDestination.MoneyExpenses,
            ReportTarget.MoneyAccountMovements => NavigationDestination.MoneyAccounts,

            // Sale returns — root-level report (Slice 198)
            ReportTarget.SaleReturnSummary => NavigationDestination.Returns,

            // Settings → Backup (Slice 206)
            ReportTarget.BackupHealth => NavigationDestination.SetupBackup,

            // Network (ADR-0149 D5)
            ReportTarget.NetworkHealth => NavigationDestination.SetupNetwork,

            _ => NavigationDestination.None,
        };
}
