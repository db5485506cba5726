/*
 * Builds the report screens for each navigation destination, the Cash-and-Bank account filter
 * options for the Financial family, the Staff report runner chain that brings in StaffPay's
 * catalog, and the alert, salesperson and commission helpers the host exposes.
 * ComposeReportsFamilyScreen passes one destination and a ref screen through every family
 * composer, and each composer acts only for its own destination. RouteToReportsPage either hands a
 * report intent to a page that is already showing, or parks it in pendingReportsIntent until
 * TakeReportsIntent gives it to the matching page as it is built. The commission members read
 * effective settings scoped to the current branch and register, and the writer-backed services are
 * created once and cached.
 */
using System.Globalization;
using Avalonia.Controls;
using TalroVia.Application.Alerts;
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Reporting;
using TalroVia.Persistence.SalespersonCommission;
using TalroVia.Presentation.Features.Reports.Customers;
using TalroVia.Presentation.Features.Reports.Stock;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

/// <summary>
/// The report surface every edition composes: the host builds the reporting data it owns — the runners over its stores
/// and the Financial accounts list — and the host-neutral page-definition types assemble the family pages and tabs around it.
/// StaffPay's reports live in the shared module (<see cref="TalroVia.Application.Reporting.IReportFamilyCatalog"/>),
/// and the host registers that module's own sections once, here.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    public ISalesReportStore SalesReports { get; private set; }

    public ViewSalesSummaryOperation SalesSummaries { get; private set; }

    public DashboardQuery Dashboard { get; private set; }

    public DashboardLayoutService DashboardLayouts { get; private set; }

    /// <summary>
    /// Offers every chart-of-accounts entry in the CashAndBank section as a filter choice. The
    /// value is the account code in invariant digits (code 1010 gives "1010"), and the label comes
    /// from MoneyAccountText.
    /// </summary>
    IReadOnlyList<ReportFilterOption> MoneyAccountChoices() {
        var choices = new List<ReportFilterOption>();
        foreach (LedgerAccount account in ChartOfAccounts.All) {
            if (account.Section == StatementSection.CashAndBank) {
                choices.Add(new ReportFilterOption(
                    account.Code.ToString(CultureInfo.InvariantCulture), MoneyAccountText(account)));
            }
        }
        return choices;
    }

    /// <summary>
    /// Reverse lookup for a stored filter value. NumberStyles.None rejects signs, spaces and
    /// separators, so "1010" resolves but " 1010" or "-5" returns null, as does a number the chart
    /// does not contain.
    /// </summary>
    string? MoneyAccountNameOf(string code) {
        if (int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out int number)
            && ChartOfAccounts.Find(number) is LedgerAccount account) {
            return MoneyAccountText(account);
        }
        return null;
    }

    /// <summary>
    /// The label starts as the localised account kind. When this branch has named accounts with the
    /// same code, their names are sorted case-insensitively in the current culture and joined with
    /// ", ". The "kind" placeholder is filled first, then "accounts". For example, kind "Bank" with
    /// accounts "Savings" and "Main" fills the template with Bank and "Main, Savings".
    /// </summary>
    string MoneyAccountText(LedgerAccount account) {
        string kind = InterfaceLanguages.Text(ResourceKey.For(account.LabelKey));
        string[] names = Accounts.ListOf(BranchUid, false)
            .Where(each => each.Code == account.Code)
            .Select(each => each.Name)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        if (names.Length != 0) {
            return ReportsFinancialStringKeys.Fill(
                ReportsFinancialStringKeys.Fill(
                    InterfaceLanguages.Text(ResourceKey.For("reports.financial.subject.account-choice")), "kind", kind),
                "accounts", string.Join(", ", names));
        }
        return kind;
    }

    /// <summary>
    /// The Sales definition is built with the current language and a formatter taken at compose
    /// time.
    /// </summary>
    void ComposeReportsSalesScreen(NavigationDestination destination, ref Control? screen) {
        if (destination == NavigationDestination.ReportsSales) {
            screen = ReportFamilyScreens.Create(this, destination,
                SalesReportsPage.Definition(InterfaceLanguages, FormatterNow()));
        }
    }

    /// <summary>
    /// Each of the three stock card factories asks its Create…CardTab method to set the tab. If a
    /// tab is left unset, the factory throws the InvalidOperationException from FeatureNotComposed
    /// instead of returning null.
    /// </summary>
    void ComposeReportsStockScreen(NavigationDestination destination, ref Control? screen) {
        if (destination != NavigationDestination.ReportsStock) {
            return;
        }
        screen = ReportFamilyScreens.Create(this, destination, StockReports.Create(new StockCardTabs(
            context => {
                IReportTabContent? tab = null;
                CreateTransfersCardTab(context, ref tab);
                return tab ?? throw FeatureNotComposed("Transfers summary");
            },
            context => {
                IReportTabContent? tab = null;
                CreateCountAccuracyCardTab(context, ref tab);
                return tab ?? throw FeatureNotComposed("Count accuracy");
            },
            context => {
                IReportTabContent? tab = null;
                CreateBatchTraceCardTab(context, ref tab);
                return tab ?? throw FeatureNotComposed("Batch trace");
            })));
    }

    void ComposeReportsCustomersScreen(NavigationDestination destination, ref Control? screen) {
        if (destination == NavigationDestination.ReportsCustomers) {
            screen = ReportFamilyScreens.Create(this, destination, CustomerReports.Definition);
        }
    }

    void ComposeReportsSuppliersScreen(NavigationDestination destination, ref Control? screen) {
        if (destination == NavigationDestination.ReportsSuppliers) {
            screen = ReportFamilyScreens.Create(this, destination, SupplierReports.Definition);
        }
    }

    /// <summary>
    /// The two helpers are passed as delegates, so the account choices and names are worked out
    /// whenever the Financial definition calls them, not once here.
    /// </summary>
    void ComposeReportsFinancialScreen(NavigationDestination destination, ref Control? screen) {
        if (destination == NavigationDestination.ReportsFinancial) {
            screen = ReportFamilyScreens.Create(this, destination,
                FinancialReports.Definition(MoneyAccountChoices, MoneyAccountNameOf));
        }
    }

    /// <summary>
    /// The shared Staff definition is copied and extended with the StaffPay tabs before the screen
    /// is built.
    /// </summary>
    void ComposeReportsStaffScreen(NavigationDestination destination, ref Control? screen) {
        if (destination == NavigationDestination.ReportsStaff) {
            ReportFamilyDefinition definition = StaffReports.Definition;
            ExtendStaffReportsPage(ref definition);
            screen = ReportFamilyScreens.Create(this, destination, definition);
        }
    }

    /// <summary>
    /// The Alert Centre gets a back-up action only if ComposeAlertBackUpNow sets one. Otherwise
    /// null is passed through.
    /// </summary>
    void ComposeReportsAlertsScreen(NavigationDestination destination, ref Control? screen) {
        if (destination != NavigationDestination.ReportsAlerts) {
            return;
        }
        Func<CancellationToken, Task<bool>>? backUpNow = null;
        ComposeAlertBackUpNow(ref backUpNow);
        ShellViewModel shell = ComposeShell();
        var page = new AlertCentrePageViewModel(
            new AlertCentreServices(
                InterfaceLanguages,
                FormatterNow(),
                Alerts,
                AcknowledgeAlert,
                AlertHistory,
                Users,
                Permissions,
                Notifier,
                () => Permissions.BeginActionAs(),
                BusinessDayNow,
                WeekStartsOn,
                () => clock.Effective,
                (from, to) => BusinessCalendar().Bounds(from, to),
                SetAlertStripHidden),
            OpenFromAlert,
            shell.CanNavigateTo,
            target => shell.NavigateTo(target),
            shell.RequestAlertsRefresh,
            backUpNow);
        // Loading starts without waiting and with no cancellation, and the task is discarded. The
        // view is therefore created while the data is still loading.
        _ = page.LoadAsync(CancellationToken.None);
        screen = new AlertCentrePageView(page);
    }

    /// <summary>
    /// The composers run in a fixed order, and each one writes screen only for its own destination.
    /// If no destination matches, screen keeps whatever value the caller passed in.
    /// </summary>
    void ComposeReportsFamilyScreen(NavigationDestination destination, ref Control? screen) {
        ComposeReportsSalesScreen(destination, ref screen);
        ComposeReportsStockScreen(destination, ref screen);
        ComposeReportsCustomersScreen(destination, ref screen);
        ComposeReportsSuppliersScreen(destination, ref screen);
        ComposeReportsFinancialScreen(destination, ref screen);
        ComposeReportsStaffScreen(destination, ref screen);
        ComposeReportsAlertsScreen(destination, ref screen);
    }

    /// <summary>
    /// Route to the family page showing the report <paramref name="intent"/> describes.
    /// </summary>
    /// <remarks><paramref name="intent"/> must not be null (System.ArgumentNullException).</remarks>
    internal bool RouteToReportsPage(ReportsIntent intent) {
        ArgumentNullException.ThrowIfNull(intent);
        ShellViewModel shell = ComposeShell();
        // Fast path: the shell already shows the target family, can navigate to it, and a live
        // page exists. The intent goes straight to that page, and its current tab reloads.
        if (shell.Selected?.Destination == intent.Target && shell.CanNavigateTo(intent.Target)
            && liveReportPages.TryGetValue(intent.Target, out ReportFamilyPageViewModel? page)) {
            page.Take(intent);
            _ = page.Current?.LoadAsync();
            return true;
        }
        // The intent is parked before navigating so that the page built during navigation can
        // claim it through TakeReportsIntent.
        pendingReportsIntent = intent;
        if (shell.NavigateTo(intent.Target)) {
            return true;
        }
        // After a failed navigation the parked intent is cleared, so a later, unrelated visit to
        // that family does not pick up a stale request.
        pendingReportsIntent = null;
        return false;
    }

    /// <summary>Take the pending intent when <paramref name="page"/> is the family it targets.</summary>
    ReportsIntent? TakeReportsIntent(NavigationDestination page) {
        ReportsIntent? intent = pendingReportsIntent;
        // An intent for another family stays parked. Only the matching page clears it, so it is
        // taken at most once.
        if (intent is null || intent.Target != page) {
            return null;
        }
        pendingReportsIntent = null;
        return intent;
    }

    /// <summary>
    /// Registers StaffPay's report catalog and combines a LazyStaffPayReportRunner with the given
    /// runner in a ChainedReportRunner. BuildStaffPayReportRunner is passed as a method group, so
    /// it is not called here.
    /// </summary>
    void ExtendStaffReportRunner(ref IReportRunner runner) {
        ReportCatalog.Register(new StaffPayReportCatalog());
        runner = new ChainedReportRunner(new LazyStaffPayReportRunner(BuildStaffPayReportRunner), runner);
    }

    /// <summary>
    /// The Staff family runner, extended with the StaffPay runner.
    /// </summary>
    IReportRunner StaffReportRunner() {
        IReportRunner runner = StaffFamilyRunner();
        ExtendStaffReportRunner(ref runner);
        return runner;
    }

    /// <summary>
    /// The employee report store reads audit data through staffReportReader and throws
    /// InvalidOperationException if that reader is still null. RegisterUid is passed as a lambda,
    /// so it is read when used. The final argument enables the runner only when the edition has
    /// Feature.EmployeeReports.
    /// </summary>
    EmployeeReportRunner StaffFamilyRunner() => new(
        new ViewEmployeeReportOperation(
            new SqliteEmployeeReportSuiteStore(
                writer,
                new AuditQueryStore(staffReportReader
                    ?? throw new InvalidOperationException(
                        "The Staff reports' audit reader is opened before the registry is composed.")),
                clock,
                BusinessCalendar,
                BaseCurrency),
            audit, BranchUid, () => RegisterUid, BaseCurrency),
        EditionFeatures.Has(Feature.EmployeeReports));

    /// <summary>
    /// Adds three StaffPay tabs after the existing Staff tabs. Attendance and the pay register open
    /// on this month. Advances and loans open on today, with the period fixed. Each ColumnWidths
    /// dictionary maps column positions, starting at 1, to widths.
    /// </summary>
    static void ExtendStaffReportsPage(ref ReportFamilyDefinition definition) {
        definition = definition with {
            Tabs = [.. definition.Tabs,
                ReportTabDefinition.Report(StaffPayReportCatalog.AttendanceSummary, new ReportTabOptions {
                    Period = ReportPreset.ThisMonth,
                    ColumnWidths = new Dictionary<int, double> {
                        [1] = 100, [2] = 100, [3] = 100, [4] = 100, [5] = 100, [6] = 100, [7] = 110, [8] = 110
                    }
                }),
                ReportTabDefinition.Report(StaffPayReportCatalog.PayRegister, new ReportTabOptions {
                    Period = ReportPreset.ThisMonth,
                    ColumnWidths = new Dictionary<int, double> { [1] = 150, [2] = 150, [3] = 150, [4] = 150, [5] = 150 }
                }),
                ReportTabDefinition.Report(StaffPayReportCatalog.AdvancesAndLoans, new ReportTabOptions {
                    Period = ReportPreset.Today, PeriodFixed = true,
                    ColumnWidths = new Dictionary<int, double> { [1] = 190, [2] = 190, [3] = 190 }
                })
            ],
        };
    }

    /// <summary>
    /// Transfers passes true for ReportCardTab's flag, while the count-accuracy and batch-trace
    /// tabs pass false.
    /// </summary>
    void CreateTransfersCardTab(
        ReportTabContext context,
        ref IReportTabContent? tab)
    {
        TransfersCardViewModel card = NewTransfersCard();
        tab = new ReportCardTab(card, new TransfersCardView(card), true, context);
    }

    void CreateCountAccuracyCardTab(
        ReportTabContext context,
        ref IReportTabContent? tab)
    {
        CountAccuracyCardViewModel card = NewCountAccuracyCard();
        tab = new ReportCardTab(card, new CountAccuracyCardView(card), false, context);
    }

    void CreateBatchTraceCardTab(
        ReportTabContext context,
        ref IReportTabContent? tab)
    {
        BatchTraceCardViewModel card = NewBatchTraceCard();
        tab = new ReportCardTab(card, new BatchTraceCardView(card), false, context);
    }

    /// <summary>
    /// Builds the exception message from the card's display name.
    /// </summary>
    static InvalidOperationException FeatureNotComposed(string card) => new(
        "The " + card + " tab was opened in an edition that does not compose its feature.");

    /// <summary>
    /// With no signed-in user there is no evaluation, and the task completes with null. The actor
    /// and business day are captured on the calling thread before the work moves to the thread
    /// pool. A guard verdict other than Executed also gives null.
    /// </summary>
    Task<AlertEvaluation?> EvaluateAlertsForSetupAsync(CancellationToken cancellationToken) {
        if (Permissions.UserUid is null) {
            return Task.FromResult<AlertEvaluation?>(null);
        }
        var actor = Permissions.BeginActionAs();
        DateOnly day = BusinessDayNow();
        return Task.Run<AlertEvaluation?>(async () => {
            var outcome = await Alerts.InvokeAsync(actor, day, cancellationToken).ConfigureAwait(false);
            return outcome.Verdict == TalroVia.Application.Security.GuardVerdict.Executed
                ? outcome.Result
                : null;
        }, cancellationToken);
    }

    /// <summary>
    /// Editions without Feature.Staff return no audience function. Otherwise the returned function
    /// lists the current roles on each call and skips archived and retired ones. System roles come
    /// first, ordered ordinally by their Uid in "N" format, followed by the other roles ordered by
    /// name. It returns the names of the roles carrying the key, showing the administrator role as
    /// the localised owner name.
    /// </summary>
    Func<TalroVia.Application.Security.PermissionKey, IReadOnlyList<string>>? AlertAudience() {
        if (!EditionFeatures.Has(Feature.Staff)) {
            return null;
        }
        return key => {
            var roles = Roles.List()
                .Where(role => !role.IsArchived && !ShippedRoles.IsRetired(role.Uid))
                .OrderBy(role => role.IsSystem ? 0 : 1)
                .ThenBy(role => role.IsSystem ? role.Uid.ToString("N") : role.Name, StringComparer.Ordinal)
                .ToArray();
            string owner = InterfaceLanguages.Text(StaffRolesStringKeys.OwnerName);
            var names = new List<string>();
            names.AddRange(roles.Where(role => role.Carries(key))
                .Select(role => role.Uid == ShippedRoles.AdministratorUid ? owner : role.Name));
            return names;
        };
    }

    /// <summary>
    /// Created on first access, then reused from the field.
    /// </summary>
    public ISalesCommissionLedger CommissionLedger =>
        commissionLedger ??= new SqliteSalesCommissionLedger(writer, BaseCurrency);

    public ISalespeopleSource Salespeople =>
        salespeople ??= new StaffListSalespeople(Users);

    /// <summary>
    /// Every commission setting is read at branch-and-register scope, with the third scope part
    /// left null.
    /// </summary>
    public bool CreditsSalespeople() =>
        Settings.Effective(SettingsCatalog.SalespersonCommission,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;

    public long DefaultCommissionRateBp() =>
        Settings.Effective(SettingsCatalog.CommissionDefaultRate,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;

    /// <summary>
    /// The basis flag is true only when the CommissionDefaultBasis setting value equals 2.
    /// </summary>
    public CommissionShopTerms CommissionShopTermsNow() {
        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        return new CommissionShopTerms(
            Settings.Effective(SettingsCatalog.CommissionDefaultRate, scope).Value,
            Settings.Effective(SettingsCatalog.CommissionDefaultFlat, scope).Value,
            Settings.Effective(SettingsCatalog.CommissionDefaultBasis, scope).Value == 2,
            Settings.Effective(SettingsCatalog.CommissionDeductRateOnReturn, scope).Value,
            Settings.Effective(SettingsCatalog.CommissionDeductFlatOnReturn, scope).Value);
    }

    /// <summary>
    /// The long setting value is narrowed to int.
    /// </summary>
    public int CommissionHoldDays() =>
        (int)Settings.Effective(SettingsCatalog.CommissionHoldDays,
            new SettingScopeContext(BranchUid, RegisterUid, null)).Value;

    /// <summary>
    /// Fills in the salesperson only for a cart that has none, and only when crediting salespeople
    /// is on. The original sale and the offered staff are read on the thread pool.
    /// ConfigureAwait(true) resumes on the captured context before the cart changes.
    /// </summary>
    async Task DefaultSalespersonAsync(SalesCart cart, Guid originalSaleUid) {
        if (cart.SalespersonUid != Guid.Empty || !CreditsSalespeople()) {
            return;
        }
        Guid original = await Task.Run(
            () => SaleCorrectionSource.Read(originalSaleUid)?.SalespersonUid ?? Guid.Empty).ConfigureAwait(true);
        if (original == Guid.Empty) {
            return;
        }
        bool offered = await Task.Run(
            () => Salespeople.Offered().Any(person => person.Uid == original)).ConfigureAwait(true);
        // The cart is checked again because a salesperson may have been set while the reads were
        // awaited. The original person is used only if they are still offered.
        if (offered && cart.SalespersonUid == Guid.Empty) {
            cart.SetSalesperson(original);
        }
    }

    /// <summary>
    /// Created on first access over the writer, then reused from the field.
    /// </summary>
    public ViewCustomerDevicesOperation CustomerDevices =>
        customerDevices ??= new ViewCustomerDevicesOperation(
            new SqliteCustomerDeviceReads(writer, BaseCurrency), Audit, BranchUid, () => RegisterUid);
}
