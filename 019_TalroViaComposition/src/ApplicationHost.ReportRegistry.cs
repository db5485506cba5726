/*
 * Builds and wires the reporting side of the host. ConstructReportRegistry gives each report
 * family an export operation, and all of them share one table of writers keyed by format. It then
 * builds the SQLite report stores, wraps them in view operations and groups those into one runner
 * per family, published through ReportExports and ReportRuns. A separate pair of methods opens and
 * disposes the background reader that the staff page's audit queries use. ComposeReportScreen
 * builds the reports dashboard itself; for every other destination it may first record a sales
 * prefill and then hands off to ComposeReportsFamilyScreen.
 */
using Avalonia.Controls;
using TalroVia.Application.Reporting;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Reporting;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Reporting;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>
    /// Builds the export operation of every report family and the runners behind the report screens.
    /// </summary>
    private void ConstructReportRegistry()
    {
        // All six export operations receive this same dictionary instance, so a format entry added
        // here becomes available to every family at once.
        var writers = new Dictionary<ReportFormat, IReportWriter>
        {
            [ReportFormat.Spreadsheet] = new XlsxReportWriter(),
            [ReportFormat.Csv] = new CsvReportWriter(),
            [ReportFormat.Pdf] = new PdfReportWriter(),
        };
        // BranchUid is read once, when the operation is built, but RegisterUid is passed as a
        // delegate, so each export reads whichever register is current at the time it runs.
        ExportReportOperation Export(ReportFamily family) =>
            new(family, writers, this.audit, this.BranchUid, () => this.RegisterUid);

        // Every family's export rides the same checked document through its format's writer.
        ReportExports = new Dictionary<ReportFamily, ExportReportOperation>
        {
            [ReportFamily.Supplier] = Export(ReportFamily.Supplier),
            [ReportFamily.Customer] = Export(ReportFamily.Customer),
            [ReportFamily.Sales] = Export(ReportFamily.Sales),
            [ReportFamily.Inventory] = Export(ReportFamily.Inventory),
            [ReportFamily.Financial] = Export(ReportFamily.Financial),
            [ReportFamily.Employee] = Export(ReportFamily.Employee),
        };

        // A local function rather than a list: each call parses the pipe-separated text again
        // through PayablesAgeing.Boundaries. The supplier store and the receivables operation both
        // take this same delegate, so they use identical ageing boundaries.
        IReadOnlyList<int> ageingBoundaries() => PayablesAgeing.Boundaries("30|60|90");

        // The store receives the ageingBoundaries delegate itself, not its result, so the
        // boundaries are produced whenever the store asks for them.
        var supplierStore = new SqliteSupplierReportSuiteStore(
            this.writer,
            this.PurchaseBillBalances,
            ageingBoundaries,
            this.clock,
            this.BaseCurrency,
            this.BusinessCalendar(),
            this.PurchaseOrderReads);

        // The shop default credit limit goes both to the inline receivables ageing store and to
        // the suite store, so both sides use the same figure.
        var customerStore = new SqliteCustomerReportSuiteStore(
            this.writer,
            this.BusinessCalendar(),
            new SqliteReceivablesAgeingStore(this.writer, this.BaseCurrency, this.ShopDefaultCreditLimitScaledUnits),
            this.BaseCurrency,
            this.ShopDefaultCreditLimitScaledUnits);

        // Wrapping WeekStartsOn in a delegate makes the sales store read the week start each time
        // it needs it, instead of fixing it at composition.
        DayOfWeek weekStartsOn() => this.WeekStartsOn();
        var salesStore = new SqliteSalesReportSuiteStore(
            this.writer,
            this.clock,
            this.BusinessCalendar(),
            weekStartsOn,
            this.BaseCurrency);

        var inventoryStore = new SqliteInventoryReportSuiteStore(this.writer, this.clock, this.BaseCurrency);
        // This one financial store instance serves the payables, receivables, expense, account,
        // money position, cash and cheque operations below.
        var financialStore = new SqliteFinancialReportSuiteStore(this.writer, this.BaseCurrency);

        // One statement read seam is shared by every statement-based report below.
        var statementSeam = new SqliteFinancialStatementQuery(this.writer);

        // Built once and used twice: inside the money owed operation and again as the payables
        // argument of FinancialReportRunner, so both paths share this instance.
        var payables = new ViewPayablesReportOperation(
            this.Procurement.Ageing,
            financialStore,
            this.clock,
            this.audit,
            this.BranchUid,
            this.RegisterUid);
        // The receivables operation is created inline here and nowhere else, so money owed is the
        // only report that reaches it. It reuses the same ageing boundaries delegate as the
        // supplier store.
        var moneyOwed = new ViewMoneyOwedReportOperation(
            new ViewReceivablesReportOperation(
                financialStore,
                this.CustomerLedger,
                ageingBoundaries,
                this.clock,
                this.audit,
                this.BranchUid,
                this.RegisterUid,
                this.BaseCurrency),
            payables,
            statementSeam,
            this.audit,
            this.BranchUid,
            this.RegisterUid,
            this.BaseCurrency);

        // One runner per report family.
        this.ReportRuns = new ReportRunners(
        [
            new SupplierReportRunner(new ViewSupplierReportOperation(supplierStore, this.audit, this.BranchUid, this.RegisterUid)),
            new CustomerReportRunner(new ViewCustomerReportOperation(
                                         customerStore,
                                         this.audit,
                                         this.clock,
                                         () => this.CustomerCredit.BusinessDefaultPolicy,
                                         this.BranchUid,
                                         () => this.RegisterUid,
                                         this.BaseCurrency)),
            new SalesReportRunner(
                new ViewSalesByGroupOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewCashierSalesOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewGrossProfitOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewSalesDetailOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewReturnReportOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewVoidReportOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewPriceDeviationReportOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewHeldOrderReportOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid),
                new ViewCustomItemReportOperation(salesStore, this.audit, this.BranchUid, this.RegisterUid)),
            new InventoryReportRunner(
                new ViewStockSummaryOperation(
                    inventoryStore,
                    this.audit,
                    this.BranchUid,
                    () => this.RegisterUid),
                new ViewStockFlowOperation(
                    inventoryStore,
                    this.audit,
                    this.BranchUid,
                    () => this.RegisterUid),
                new ViewStockValuationOperation(
                    inventoryStore,
                    this.audit,
                    this.BranchUid,
                    () => this.RegisterUid),
                new ViewStockLevelsOperation(
                    inventoryStore,
                    this.audit,
                    this.BranchUid,
                    () => this.RegisterUid),
                new ViewExpiringStockOperation(
                    inventoryStore,
                    this.audit,
                    this.BranchUid,
                    () => this.RegisterUid),
                new ViewProductMovementReportOperation(
                    this.StockLedger,
                    this.StockedProducts,
                    this.audit,
                    this.BranchUid,
                    () => this.RegisterUid),
                new ViewNegativeStockReportOperation(
                    new SqliteNegativePositionQuery(this.writer),
                    this.StockLedger,
                    this.StockedProducts,
                    this.audit,
                    this.BranchUid,
                    () => this.RegisterUid),
                this.Products,
                this.Locations),
            new FinancialReportRunner(
                new ViewProfitAndLossReportOperation(
                    this.Statements.ProfitAndLoss,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid),
                new ViewBalanceSheetReportOperation(
                    this.Statements.BalanceSheet,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid),
                new ViewCashFlowReportOperation(
                    this.Statements.CashFlow,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid),
                new ViewTrialBalanceReportOperation(
                    this.Statements.TrialBalance,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid),
                new ViewExpenseSummaryReportOperation(
                    financialStore,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid,
                    this.Statements.ProfitAndLoss),
                new ViewExpenseDetailReportOperation(
                    financialStore,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid),
                new ViewAccountStatementReportOperation(
                    this.Statements.DrillThrough,
                    statementSeam,
                    financialStore,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid,
                    this.BaseCurrency),
                new ViewMoneyPositionReportOperation(
                    statementSeam,
                    this.Accounts,
                    financialStore,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid,
                    this.BaseCurrency),
                // Money owed is the customer and the supplier side on one tree: it reuses the two legs'
                // operations.
                moneyOwed,
                payables,
                new ViewCashReportOperation(
                    financialStore,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid),
                new ViewChequeRegisterOperation(
                    financialStore,
                    this.audit,
                    this.BranchUid,
                    this.RegisterUid),
                this.Registers),
            this.StaffReportRunner(),
        ]);
    }

    /// <summary>Opens the reader the staff page's audit queries run on.</summary>
    private void ConstructStaffReportReader(DataLocation location, IMonotonicTime monotonic) =>
        this.staffReportReader = DatastoreReader.Open(location.DatastorePath, DatastoreRole.BackgroundReader, monotonic);

    /// <summary>
    /// The null-conditional makes this a no-op when ConstructStaffReportReader never ran or did not
    /// assign the reader.
    /// </summary>
    private void DisposeStaffReportReader() => this.staffReportReader?.Dispose();

    /// <summary>
    /// Sets screen only for the dashboard destination. For any other destination it may record a
    /// sales prefill, then leaves the screen to ComposeReportsFamilyScreen. The intent is consulted
    /// only for a sales-history drill.
    /// </summary>
    private void ComposeReportScreen(NavigationDestination destination, ReportIntent intent, ref Control? screen)
    {
        // The dashboard is built fresh on every visit to the reports dashboard. Nothing is cached
        // between visits.
        if (destination == NavigationDestination.ReportsDashboard)
        {
            // The refresh is not awaited, so the first paint never waits on it.
            var dashboard = new DashboardViewModel(
                this.Dashboard,
                this.DashboardLayouts,
                () => new(this.BranchUid, this.RegisterUid, this.Permissions.UserUid),
                this.DataFreshness,
                this.Locations,
                this.Registers,
                this.Users,
                this.Permissions,
                this.ProductPicking,
                this.BranchUid,
                () => this.Permissions.UserUid is null ? null : this.Permissions.BeginActionAs(),
                this.BusinessDayNow,
                this.WeekStartsOn,
                () => this.Clock.Effective,
                this.InterfaceLanguages,
                this.FormatterNow(),
                this.BaseCurrency,
                this.OpenFromAlert);
            _ = dashboard.RefreshAsync();
            // The view is given the view model while RefreshAsync may still be in progress, so the
            // view shows whatever state the model holds at that moment.
            screen = new DashboardView(dashboard);
            // Returning early skips the family composer, so the dashboard never reaches it.
            return;
        }

        // A drill into the sale list hands its filter over to the sales report as a prefill.
        if (destination == NavigationDestination.ReportsSales && intent.Target == ReportTarget.SalesHistory)
        {
            // An empty range becomes null From and To values in the prefill below, so the sales
            // report opens with no date bounds instead of an empty range. A non-empty range passes
            // both ends through unchanged.
            var filter = intent.Filter;
            // This is only stored on the host here, and it is set before
            // ComposeReportsFamilyScreen runs further down. The fourth prefill slot is always null
            // on this path.
            this.pendingReportsIntent = ReportsIntent.Report(
                NavigationDestination.ReportsSales,
                "rpt-sal-001",
                new(
                    filter.Range.IsEmpty ? null : filter.Range.From,
                    filter.Range.IsEmpty ? null : filter.Range.To,
                    filter.CustomerUid,
                    null,
                    filter.ProductUid,
                    filter.CategoryUid,
                    filter.CashierUid));
        }

        // Every destination except the dashboard reaches this call, not just the sales report. The
        // intent is not passed along; only pendingReportsIntent carries the sales prefill.
        this.ComposeReportsFamilyScreen(destination, ref screen);
    }
}
