using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>The edition feature a permission is gated behind, when it has one.</summary>
public static class PermissionFeature
{
    /// <summary>
    /// Permissions gated by an edition feature, grouped by the route the key names.
    /// </summary>
    private static readonly Dictionary<string, Feature> Features = new(StringComparer.Ordinal)
    {
        // Reports.
        ["dashboard.view"] = Feature.Reports,
        ["report.view.sales"] = Feature.Reports,
        ["report.view_profit"] = Feature.Reports,
        ["report.view.inventory"] = Feature.Reports,
        ["report.view.staff_performance"] = Feature.Reports,
        ["report.view.customer"] = Feature.Reports,
        ["report.view.supplier"] = Feature.Reports,
        ["report.view.financial"] = Feature.Reports,
        ["report.view.employee"] = Feature.Reports,
        ["report.view.tax"] = Feature.Reports,
        ["report.view_all_branches"] = Feature.Reports,
        ["report.schedule"] = Feature.Reports,
        ["report.export.sales"] = Feature.Reports,
        ["report.export.inventory"] = Feature.Reports,
        ["report.export.customer"] = Feature.Reports,
        ["report.export.supplier"] = Feature.Reports,
        ["report.export.financial"] = Feature.Reports,
        ["report.export.employee"] = Feature.Reports,
        ["report.export.tax"] = Feature.Reports,

        // Label printing.
        ["label.print"] = Feature.LabelPrinting,
        ["label.template.manage"] = Feature.LabelPrinting,

        // Bulk editing and file-based import/export.
        ["product.bulk_edit"] = Feature.ImportExport,
        ["product.import"] = Feature.ImportExport,
        ["product.export"] = Feature.ImportExport,
        ["customer.export"] = Feature.ImportExport,
        ["supplier.export"] = Feature.ImportExport,

        // Backup and document numbering.
        ["backup.manage"] = Feature.Backup,
        ["backup.restore"] = Feature.Backup,
        ["settings.numbering"] = Feature.CustomDocumentNumbering,

        // Kitchen display.
        ["sales.fire_to_kitchen"] = Feature.KitchenDisplaySystem,

        // Credit sales and the ledger behind them (the balance, the write-off, the credit limit).
        ["sales.credit"] = Feature.CreditSales,
        ["customer.edit_credit"] = Feature.CreditSales,
        ["customer.view_balance"] = Feature.CreditSales,
        ["customer.adjust_ledger"] = Feature.CreditSales,
        ["customer.write_off"] = Feature.CreditSales,
        ["customer.receive_payment"] = Feature.CreditSales,
        ["customer.void_payment"] = Feature.CreditSales,
        ["alert.view.credit"] = Feature.CreditSales,

        // Stock counts.
        ["inventory.count.create"] = Feature.StockCount,
        ["inventory.count.enter"] = Feature.StockCount,
        ["inventory.count.review"] = Feature.StockCount,
        ["inventory.count.apply"] = Feature.StockCount,
        ["approve.stock_count"] = Feature.StockCount,

        // Reordering and supplier assignment.
        ["inventory.replenishment.manage"] = Feature.Reordering,
        ["product.supplier.manage"] = Feature.MultiSupplierAssignment,

        // Transfers.
        ["inventory.transfer.create"] = Feature.StockTransfer,
        ["inventory.transfer.receive"] = Feature.StockTransfer,
        ["approve.stock_transfer"] = Feature.StockTransfer,

        // Batches and expiry.
        ["inventory.batch.manage"] = Feature.BatchTracking,
        ["approve.batch_override"] = Feature.BatchTracking,
        ["sales.override_expiry"] = Feature.BatchTracking,
        ["sales.override_fefo"] = Feature.BatchTracking,

        // Serials, warranty, trade-in.
        ["inventory.serial.manage"] = Feature.SerialTracking,
        ["sale.trade_in"] = Feature.SerialTracking,
        ["approve.trade_in"] = Feature.SerialTracking,

        // Finance.
        ["finance.view_pl"] = Feature.FinanceReports,
        ["finance.view_bs"] = Feature.FinanceReports,
        ["finance.view_cf"] = Feature.FinanceReports,
        ["finance.account.manage"] = Feature.FinanceReports,

        // Expenses.
        ["expense.create"] = Feature.ExpensesManagement,
        ["expense.view"] = Feature.ExpensesManagement,
        ["expense.void"] = Feature.ExpensesManagement,

        // Supplier balances and purchase settlements.
        ["supplier.view_balance"] = Feature.PurchaseManagement,
        ["purchase.bill.create"] = Feature.PurchaseManagement,
        ["purchase.pay"] = Feature.PurchaseManagement,
        ["purchase.bill.void"] = Feature.PurchaseManagement,
        ["purchase.return"] = Feature.PurchaseManagement,

        // Synchronisation.
        ["sync.resolve_conflict"] = Feature.SynchronisationAndBackup,

        // Administration.
        ["store_credit.manage"] = Feature.StoreCreditManagement,
        ["user.manage"] = Feature.UserAndRoleManagement,
        ["role.manage"] = Feature.UserAndRoleManagement,

        // Attendance and payroll.
        ["attendance.mark"] = Feature.PayrollManagement,
        ["attendance.edit_past"] = Feature.PayrollManagement,
        ["pay.view"] = Feature.PayrollManagement,
        ["pay.setup"] = Feature.PayrollManagement,
        ["pay.pay"] = Feature.PayrollManagement,
        ["pay.advance"] = Feature.PayrollManagement,
        ["pay.void"] = Feature.PayrollManagement
    };

    /// <summary>The feature the key is gated behind, or null when it is ungated.</summary>
    public static Feature? Of(PermissionKey key) =>
        Features.TryGetValue(key.Name, out Feature feature) ? feature : null;

    /// <summary>
    /// Whether the permission belongs to this build at all: an ungated key does; a gated one does
    /// only when the edition grants its feature.
    /// </summary>
    public static bool IsInBuild(PermissionKey key) => EditionFeatures.Has(Of(key));

    /// <summary>The keys that carry a feature gate.</summary>
    public static IReadOnlyCollection<string> PlacedKeys => Features.Keys;
}
