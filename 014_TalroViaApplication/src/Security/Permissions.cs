/*
 * Holds the closed set of permission keys as static get-only properties, each built by
 * PermissionKey.For, which checks the name against PermissionCatalog and throws ArgumentException
 * for an undeclared one. The initializers run once, in textual order, during the class's type
 * initialization, so one rejected name makes the first access to any property throw
 * TypeInitializationException, and later accesses fail the same way. Callers pass these keys to
 * PermissionSession.Has or LimitFor, or to the set returned by BeginAction. Keys compare by
 * ordinal name, so each property equals any other key built from the same string.
 */
namespace TalroVia.Application.Security;

/// <summary>
/// Every permission an operation checks, as a preverified key.
///
/// These are the names the security design assigns, grouped the same way. They
/// exist as a class rather than a list of strings because the set is closed, and a list of
/// strings is not: a misspelt string compiles and gates nothing, whereas every key here is
/// checked against the catalog by <see cref="PermissionKey.For"/> when it is created.
/// </summary>
public static class Permissions
{
    // Sales
    public static PermissionKey SalesCreate { get; } = PermissionKey.For("sales.create");
    /// <summary>
    /// Keys are independent identities: PermissionKey equality is an ordinal match on the whole
    /// string, so holding sales.create implies nothing about sales.custom_item or any other sales.*
    /// key, and each must be granted on its own.
    /// </summary>
    public static PermissionKey SalesCustomItem { get; } = PermissionKey.For("sales.custom_item");
    public static PermissionKey SalesVoidLine { get; } = PermissionKey.For("sales.void_line");
    /// <summary>
    /// Each read returns the value computed during type initialization, so the catalog lookup in
    /// For is not repeated on every permission check.
    /// </summary>
    public static PermissionKey SalesViewOwn { get; } = PermissionKey.For("sales.view_own");
    public static PermissionKey DashboardView { get; } = PermissionKey.For("dashboard.view");

    // Reports
    public static PermissionKey ReportViewSales { get; } = PermissionKey.For("report.view.sales");
    /// <summary>
    /// The catalog check and equality both use this exact string, so a role grant must match it
    /// character for character; dotted segments are not parsed, and nothing does prefix matching
    /// against the report.view.* keys.
    /// </summary>
    public static PermissionKey ReportViewProfit { get; } = PermissionKey.For("report.view_profit");
    public static PermissionKey ReportViewInventory { get; } = PermissionKey.For("report.view.inventory");
    public static PermissionKey ReportViewStaffPerformance { get; } = PermissionKey.For("report.view.staff_performance");
    public static PermissionKey ReportViewCustomer { get; } = PermissionKey.For("report.view.customer");
    public static PermissionKey ReportViewSupplier { get; } = PermissionKey.For("report.view.supplier");
    public static PermissionKey ReportViewFinancial { get; } = PermissionKey.For("report.view.financial");
    public static PermissionKey ReportViewEmployee { get; } = PermissionKey.For("report.view.employee");
    public static PermissionKey ReportViewTax { get; } = PermissionKey.For("report.view.tax");

    // Report exports.
    public static PermissionKey ReportExportSales { get; } = PermissionKey.For("report.export.sales");
    /// <summary>
    /// An export key is a separate value from the matching view key: a person granted
    /// report.view.inventory but not report.export.inventory holds only the first, because
    /// PermissionKey relates no two names to each other.
    /// </summary>
    public static PermissionKey ReportExportInventory { get; } = PermissionKey.For("report.export.inventory");
    public static PermissionKey ReportExportCustomer { get; } = PermissionKey.For("report.export.customer");
    public static PermissionKey ReportExportSupplier { get; } = PermissionKey.For("report.export.supplier");
    public static PermissionKey ReportExportFinancial { get; } = PermissionKey.For("report.export.financial");
    public static PermissionKey ReportExportEmployee { get; } = PermissionKey.For("report.export.employee");
    public static PermissionKey ReportExportTax { get; } = PermissionKey.For("report.export.tax");

    // Alert visibility.
    public static PermissionKey AlertViewStock { get; } = PermissionKey.For("alert.view.stock");
    public static PermissionKey AlertViewCredit { get; } = PermissionKey.For("alert.view.credit");
    public static PermissionKey AlertViewCash { get; } = PermissionKey.For("alert.view.cash");
    public static PermissionKey AlertViewOperations { get; } = PermissionKey.For("alert.view.operations");

    public static PermissionKey AlertAcknowledge { get; } = PermissionKey.For("alert.acknowledge");

    public static PermissionKey InventoryView { get; } = PermissionKey.For("inventory.view");
    /// <summary>
    /// If a role attaches a ceiling to a key like this, PermissionLimit.Permits admits a request
    /// only when the key is held and the amount is within the ceiling: with UpTo(5000), a request
    /// of 5000 passes and 5001 fails, and NotHeld refuses even 0.
    /// </summary>
    public static PermissionKey SalesChangePrice { get; } = PermissionKey.For("sales.change_price");
    public static PermissionKey SalesDiscountLine { get; } = PermissionKey.For("sales.discount_line");
    /// <summary>
    /// When two roles grant the same key with ceilings, Union keeps the greater one: UpTo(2000)
    /// with UpTo(10000) gives UpTo(10000). If either side is Unbounded the result is Unbounded, and
    /// a side that is not held contributes nothing.
    /// </summary>
    public static PermissionKey SalesDiscountInvoice { get; } = PermissionKey.For("sales.discount_invoice");

    // Inventory — stock adjustment and product catalogue writes.
    public static PermissionKey InventoryAdjust { get; } = PermissionKey.For("inventory.adjust");
    public static PermissionKey CustomerView { get; } = PermissionKey.For("customer.view");
    public static PermissionKey CatalogView { get; } = PermissionKey.For("catalog.view");
    public static PermissionKey ProductCreate { get; } = PermissionKey.For("product.create");
    public static PermissionKey ProductEdit { get; } = PermissionKey.For("product.edit");
    public static PermissionKey ProductArchive { get; } = PermissionKey.For("product.archive");
    /// <summary>
    /// A DataField can name a key such as this as its RequiredPermission. PermittedRow's indexer
    /// throws KeyNotFoundException for a column the row lacks, so code reading such a column should
    /// test Contains first instead of expecting null.
    /// </summary>
    public static PermissionKey ProductViewCost { get; } = PermissionKey.For("product.view_cost");
    public static PermissionKey PricingManage { get; } = PermissionKey.For("pricing.manage");
    public static PermissionKey PromotionManage { get; } = PermissionKey.For("promotion.manage");
    public static PermissionKey ProductBulkEdit { get; } = PermissionKey.For("product.bulk_edit");
    public static PermissionKey BarcodeGenerate { get; } = PermissionKey.For("barcode.generate");
    /// <summary>
    /// ToString returns the name, or (default) for the zero value, so logging a key shows its
    /// string without the exception that Name raises on a default key.
    /// </summary>
    public static PermissionKey LabelPrint { get; } = PermissionKey.For("label.print");
    public static PermissionKey LabelTemplateManage { get; } = PermissionKey.For("label.template.manage");
    public static PermissionKey ProductImport { get; } = PermissionKey.For("product.import");

    // Export.
    public static PermissionKey ProductExport { get; } = PermissionKey.For("product.export");
    public static PermissionKey CustomerExport { get; } = PermissionKey.For("customer.export");
    public static PermissionKey SupplierExport { get; } = PermissionKey.For("supplier.export");

    // Settings & System.
    public static PermissionKey SettingsManage { get; } = PermissionKey.For("settings.manage");
    public static PermissionKey BackupManage { get; } = PermissionKey.For("backup.manage");
    public static PermissionKey BackupRestore { get; } = PermissionKey.For("backup.restore");
    public static PermissionKey DataPurge { get; } = PermissionKey.For("data.purge");
    /// <summary>
    /// An operation guarded by this key should check the set BeginAction returns. After Invalidate,
    /// that call re-resolves, and if the resolver throws it returns None and leaves the stale flag
    /// set, so the check fails and the next action retries.
    /// </summary>
    public static PermissionKey DataFactoryReset { get; } = PermissionKey.For("data.factory_reset");
    public static PermissionKey UpdateInstall { get; } = PermissionKey.For("update.install");

    // Training mode.
    public static PermissionKey TrainingToggle { get; } = PermissionKey.For("training.toggle");
    public static PermissionKey TrainingResume { get; } = PermissionKey.For("training.resume");
    public static PermissionKey TrainingClear { get; } = PermissionKey.For("training.clear");

    // Tax settings.
    public static PermissionKey SettingsTax { get; } = PermissionKey.For("settings.tax");

    // Users & Roles and Security & Audit.
    public static PermissionKey UserManage { get; } = PermissionKey.For("user.manage");
    /// <summary>
    /// Changing roles or assignments changes what Resolve returns, but a signed-in session keeps
    /// its computed set until Invalidate marks it stale and the next BeginAction re-resolves.
    /// </summary>
    public static PermissionKey RoleManage { get; } = PermissionKey.For("role.manage");
    public static PermissionKey AuditView { get; } = PermissionKey.For("audit.view");

    // Document numbering counters.
    public static PermissionKey SettingsNumbering { get; } = PermissionKey.For("settings.numbering");

    // Kitchen (31) — read the merged queue.
    public static PermissionKey OrderView { get; } = PermissionKey.For("order.view");

    // Printing and cash drawer.
    public static PermissionKey SalesReprint { get; } = PermissionKey.For("sales.reprint");
    public static PermissionKey SalesReprintExcess { get; } = PermissionKey.For("sales.reprint_excess");
    /// <summary>
    /// BeginActionAs throws InvalidOperationException when nobody is signed in instead of running
    /// with no actor. SignOut resets Current to None and clears the signed-in uid.
    /// </summary>
    public static PermissionKey CashOpenDrawer { get; } = PermissionKey.For("cash.open_drawer");

    // Petty cash.
    public static PermissionKey CashIn { get; } = PermissionKey.For("cash.in");
    public static PermissionKey CashOut { get; } = PermissionKey.For("cash.out");

    // Returns.
    public static PermissionKey SalesReturn { get; } = PermissionKey.For("sales.return");
    public static PermissionKey SalesReturnNoInvoice { get; } = PermissionKey.For("sales.return_no_invoice");

    /// <summary>A return outside the return window — a separate, stricter authorisation.</summary>
    public static PermissionKey SalesReturnOverWindow { get; } = PermissionKey.For("sales.return_over_window");

    /// <summary>
    /// Approving a no-receipt return, kept apart from starting one so that the person who starts
    /// the return is not by that alone able to approve it.
    /// </summary>
    public static PermissionKey ApproveReturnNoInvoice { get; } = PermissionKey.For("approve.return_no_invoice");

    // Voids, corrections, refunds, store credit and held sales.
    public static PermissionKey SalesVoidSale { get; } = PermissionKey.For("sales.void_sale");
    public static PermissionKey SalesVoidClosedSession { get; } = PermissionKey.For("sales.void_closed_session");
    public static PermissionKey SalesCorrectDocument { get; } = PermissionKey.For("sales.correct_document");
    public static PermissionKey SalesRefund { get; } = PermissionKey.For("sales.refund");
    public static PermissionKey SalesCredit { get; } = PermissionKey.For("sales.credit");
    public static PermissionKey SalesHold { get; } = PermissionKey.For("sales.hold");
    /// <summary>
    /// The property name and its string differ (sales.resume_own). Checks compare the string, so
    /// renaming the property changes nothing a role grants, but changing the string does.
    /// </summary>
    public static PermissionKey SalesResume { get; } = PermissionKey.For("sales.resume_own");
    public static PermissionKey SalesDiscardHeld { get; } = PermissionKey.For("sales.delete_held");
    public static PermissionKey SalesFireToKitchen { get; } = PermissionKey.For("sales.fire_to_kitchen");

    // Trade-in, hardware and business identity.
    public static PermissionKey SaleTradeIn { get; } = PermissionKey.For("sale.trade_in");
    public static PermissionKey SettingsHardware { get; } = PermissionKey.For("settings.hardware");
    public static PermissionKey SettingsBusinessName { get; } = PermissionKey.For("settings.business_name");

    public static PermissionKey IntegrationManage { get; } = PermissionKey.For("integration.manage");

    // Customers & Credit.
    public static PermissionKey CustomerCreate { get; } = PermissionKey.For("customer.create");
    public static PermissionKey CustomerEdit { get; } = PermissionKey.For("customer.edit");
    public static PermissionKey CustomerEditCredit { get; } = PermissionKey.For("customer.edit_credit");
    public static PermissionKey CustomerArchive { get; } = PermissionKey.For("customer.archive");
    public static PermissionKey CustomerViewPii { get; } = PermissionKey.For("customer.view_pii");
    public static PermissionKey CustomerViewBalance { get; } = PermissionKey.For("customer.view_balance");

    // The credit ledger.
    public static PermissionKey CustomerAdjustLedger { get; } = PermissionKey.For("customer.adjust_ledger");
    public static PermissionKey CustomerWriteOff { get; } = PermissionKey.For("customer.write_off");
    public static PermissionKey CustomerReceivePayment { get; } = PermissionKey.For("customer.receive_payment");

    // Reversing a received payment is kept separate from receiving one.
    public static PermissionKey CustomerVoidPayment { get; } = PermissionKey.For("customer.void_payment");

    // Register / till.
    public static PermissionKey RegisterOpen { get; } = PermissionKey.For("register.open");
    public static PermissionKey RegisterClose { get; } = PermissionKey.For("register.close");
    public static PermissionKey RegisterReopen { get; } = PermissionKey.For("register.reopen");
    public static PermissionKey RegisterXReport { get; } = PermissionKey.For("register.x_report");
    public static PermissionKey CashView { get; } = PermissionKey.For("cash.view");
    public static PermissionKey RegisterViewOthers { get; } = PermissionKey.For("register.view_others");

    // Stocktake.
    public static PermissionKey InventoryCountCreate { get; } = PermissionKey.For("inventory.count.create");
    public static PermissionKey InventoryCountEnter { get; } = PermissionKey.For("inventory.count.enter");
    public static PermissionKey InventoryCountReview { get; } = PermissionKey.For("inventory.count.review");
    public static PermissionKey InventoryCountApply { get; } = PermissionKey.For("inventory.count.apply");

    // Stock transfer.
    public static PermissionKey InventoryTransferCreate { get; } = PermissionKey.For("inventory.transfer.create");
    public static PermissionKey InventoryTransferReceive { get; } = PermissionKey.For("inventory.transfer.receive");

    // Approvals.
    public static PermissionKey ApproveStockTransfer { get; } = PermissionKey.For("approve.stock_transfer");
    /// <summary>
    /// Approval keys are distinct strings under approve.*. Nothing in PermissionKey ties
    /// approve.stock_count to inventory.count.apply, so holding one does not satisfy a check for
    /// the other.
    /// </summary>
    public static PermissionKey ApproveBatchOverride { get; } = PermissionKey.For("approve.batch_override");
    public static PermissionKey ApproveStockAdjustment { get; } = PermissionKey.For("approve.stock_adjustment");
    public static PermissionKey ApproveStockCount { get; } = PermissionKey.For("approve.stock_count");
    public static PermissionKey ApproveTradeIn { get; } = PermissionKey.For("approve.trade_in");
    public static PermissionKey ApproveBelowMinimumPrice { get; } = PermissionKey.For("approve.below_minimum_price");

    // Replenishment.
    public static PermissionKey InventoryReplenishmentManage { get; } = PermissionKey.For("inventory.replenishment.manage");

    // The supplier link of a product.
    public static PermissionKey ProductSupplierManage { get; } = PermissionKey.For("product.supplier.manage");

    // Stock valuation and finance.
    public static PermissionKey InventoryViewValuation { get; } = PermissionKey.For("inventory.view_valuation");
    public static PermissionKey FinanceView { get; } = PermissionKey.For("finance.view");

    // Finance reports.
    public static PermissionKey FinanceViewProfitAndLoss { get; } = PermissionKey.For("finance.view_pl");
    /// <summary>
    /// An administrator passed to PermissionResolver.Resolve gains each key in
    /// ShippedRoles.AdministratorCore, unbounded, in addition to role grants. Whether a given key
    /// here is among them depends on that list, not on this class.
    /// </summary>
    public static PermissionKey FinanceViewBalanceSheet { get; } = PermissionKey.For("finance.view_bs");
    public static PermissionKey FinanceViewCashFlow { get; } = PermissionKey.For("finance.view_cf");
    public static PermissionKey FinanceAccountManage { get; } = PermissionKey.For("finance.account.manage");
    public static PermissionKey FinanceTransfer { get; } = PermissionKey.For("finance.transfer");

    // Expenses.
    public static PermissionKey ExpenseCreate { get; } = PermissionKey.For("expense.create");
    public static PermissionKey ExpenseView { get; } = PermissionKey.For("expense.view");
    public static PermissionKey ExpenseVoid { get; } = PermissionKey.For("expense.void");

    // Suppliers.
    public static PermissionKey SupplierView { get; } = PermissionKey.For("supplier.view");
    public static PermissionKey SupplierCreate { get; } = PermissionKey.For("supplier.create");
    public static PermissionKey SupplierArchive { get; } = PermissionKey.For("supplier.archive");
    public static PermissionKey SupplierEdit { get; } = PermissionKey.For("supplier.edit");

    /// <summary>Supplier statements and balances.</summary>
    public static PermissionKey SupplierViewBalance { get; } = PermissionKey.For("supplier.view_balance");

    // Purchasing.
    public static PermissionKey PurchaseBillCreate { get; } = PermissionKey.For("purchase.bill.create");
    /// <summary>
    /// A grant of any key through an archived role contributes nothing, because Resolve skips
    /// archived and null roles before merging. A person left with no grants resolves to
    /// EffectivePermissionSet.None.
    /// </summary>
    public static PermissionKey PurchaseOrderCreate { get; } = PermissionKey.For("purchase.po.create");
    public static PermissionKey PurchaseOrderApprove { get; } = PermissionKey.For("purchase.po.approve");
    public static PermissionKey PurchaseReceive { get; } = PermissionKey.For("purchase.receive");
    public static PermissionKey PurchaseView { get; } = PermissionKey.For("purchase.view");
    public static PermissionKey PurchasePay { get; } = PermissionKey.For("purchase.pay");
    public static PermissionKey PurchaseBillVoid { get; } = PermissionKey.For("purchase.bill.void");
    /// <summary>
    /// As with sales.resume_own, the property name and the key string differ, and only the string
    /// decides identity.
    /// </summary>
    public static PermissionKey PurchaseReturnGoods { get; } = PermissionKey.For("purchase.return");

    // Batches, serials and revaluation.
    public static PermissionKey InventoryBatchManage { get; } = PermissionKey.For("inventory.batch.manage");
    public static PermissionKey InventorySerialManage { get; } = PermissionKey.For("inventory.serial.manage");
    public static PermissionKey InventoryRevalue { get; } = PermissionKey.For("inventory.revalue");

    // The two pharmacy overrides.
    public static PermissionKey SalesOverrideExpiry { get; } = PermissionKey.For("sales.override_expiry");
    /// <summary>
    /// Equals and GetHashCode use the same ordinal comparison, so these keys work as dictionary
    /// keys or set members. The zero value hashes to 0 and equals only another zero value.
    /// </summary>
    public static PermissionKey SalesOverrideFefo { get; } = PermissionKey.For("sales.override_fefo");

    // Attendance.
    public static PermissionKey AttendanceMark { get; } = PermissionKey.For("attendance.mark");
    /// <summary>
    /// PermissionKey is a struct, so an unassigned PermissionKey field holds the zero value, whose
    /// Name throws and whose IsPresent is false. Reading keys from this class avoids ever handing
    /// out that value.
    /// </summary>
    public static PermissionKey AttendanceEditPast { get; } = PermissionKey.For("attendance.edit_past");

    // Payroll.
    public static PermissionKey PayView { get; } = PermissionKey.For("pay.view");
    public static PermissionKey PaySetup { get; } = PermissionKey.For("pay.setup");
    /// <summary>
    /// UpTo rejects a negative ceiling with ArgumentOutOfRangeException. UpTo(0) still counts as
    /// held, yet Permits admits a request of 0 and refuses a request of 1.
    /// </summary>
    public static PermissionKey PayPay { get; } = PermissionKey.For("pay.pay");
    public static PermissionKey PayAdvance { get; } = PermissionKey.For("pay.advance");

    /// <summary>Reverses a posted pay.</summary>
    public static PermissionKey PayVoid { get; } = PermissionKey.For("pay.void");

    // Synchronisation.
    public static PermissionKey SyncResolveConflict { get; } = PermissionKey.For("sync.resolve_conflict");

    // Store credit.
    public static PermissionKey StoreCreditManage { get; } = PermissionKey.For("store_credit.manage");
}
