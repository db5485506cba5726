/*
 * The staff pay part of the composition root: it builds the pay operations and pay documents on
 * first use and caches them in fields through `??=`, and it adds the staff person and commission
 * tabs only on a terminal that originates writes. Every store here writes through the same
 * `writer`, and the stores and operations are stamped with the same branch, register and base
 * currency. Build order follows the property reads: `StaffPay` pulls in `PayslipCoverage` and
 * `PayCommissionSource`, while `StaffPayDocuments` reads `StaffPay.Services` and
 * `PayCommissionSettlement`, so whichever is touched first builds what it needs. One
 * `SqlitePayCommission` backs both the commission source and its settlement. Month figures come
 * from two employee reports for the current month to date, and the salaries and wages page opens
 * only from account 5600.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Composition;

/// <summary>
/// The composition root: the single place where the concrete adapters (SQLite persistence,
/// the separately-deployed cloud service, LAN, hardware, local notification channels, update channels)
/// are wired to the abstractions the application code depends on, and where the configuration sources are
/// layered.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>The MRP ceiling the handset drawer judges the price typed into it against, or no bar at all where the catalogue carries none.</summary>
    private Application.Inventory.DevicePriceCeiling? DevicePriceCeilingFor(Domain.Catalog.Product product) =>
        Domain.Sales.MrpCeiling.Positive(product.Mrp) is { } mrp
            ? new Application.Inventory.DevicePriceCeiling(
                mrp,
                product.PriceIsTaxInclusive,
                TaxRatesFor(product.TaxGroupUid, product.CategoryUid))
            : null;

    /// <summary>
    /// The warranty context a handset is judged against: the covers the catalogue records for its product,
    /// and the branch's business day.
    /// </summary>
    private Application.Inventory.DeviceWarrantyContext DeviceWarrantyJudge() =>
        deviceWarrantyJudge ??= new Application.Inventory.DeviceWarrantyContext(
            uid => Products.Find(uid)?.WarrantyCovers ?? Array.Empty<Domain.Catalog.WarrantyCover>(),
            () => BusinessCalendar().DayOf(Clock.Effective));

    /// <summary>
    /// Builds the staff person page's two last tabs: what the shop owes THIS person (the figures) and
    /// the guarded actions the page dispatches into the existing operations, with the statement tab
    /// re-reading whenever the pay figures change.
    /// </summary>
    private void AddStaffPersonTabs(
        Guid staffUid,
        Application.Security.StaffMemberAdministration administration,
        List<Presentation.ViewModels.IStaffPersonTab> tabs)
    {
        // Ownership is read again on every call, so the tabs follow the terminal's current write
        // role rather than one fixed when the host was built.
        var ownership = WriteOwnership.Read();
        // When this terminal does not originate writes, the method returns without touching the
        // list, so the person page shows neither pay tab.
        if (!ownership.ThisTerminalOriginates)
        {
            // Neither tab is added, so the statement tab is never created without the pay tab
            // whose changes refresh it.
            return;
        }

        // Reading `StaffPay` builds and caches the pay operations on first use, and the same
        // instance supplies setup, basis, profile and rules below.
        var pay = StaffPay;
        // The rules, business-day and id delegates run on each use, so the tab always sees the
        // current rules, today's business day and a fresh id. The begin-action delegate yields
        // null when nobody is signed in.
        var services = new Presentation.Features.StaffPay.StaffMemberPayServices(
            pay.PaySetup,
            pay.SetBasis,
            pay.SetProfile,
            () => pay.Services.Rules.Current,
            () => Permissions.UserUid is { } who ? Permissions.BeginActionAs() : null,
            InterfaceLanguages,
            FormatterNow(),
            BaseCurrency,
            () => BusinessCalendar().DayOf(Clock.Effective),
            () => Ids.NewId())
        {
            // The notifier is set through the initialiser rather than the constructor, so it is
            // the host's notifier at the moment the tab is built.
            Notifier = Notifier,
        };
        // The tab takes two view factories: one renders the tab itself and one renders the
        // change-pay dialog. Each factory sets the model as the view's data context before
        // returning it.
        var payTab = new Presentation.Features.StaffPay.StaffMemberPayTabViewModel(
            services,
            model => { var view = new Presentation.Views.StaffMemberPayTabView(); view.DataContext = model; return view; },
            model =>
            {
                // A fresh dialog view is made for each model, so two dialogs never share a view.
                var view = new Presentation.Features.StaffPay.ChangePayDialogView();
                view.DataContext = model;
                return view;
            });
        // The pay tab goes in first, so the page lists the pay figures before the statement.
        tabs.Add(payTab);

        // The statement gets its own services built from the administration passed in, separate
        // from the pay services above.
        var statementServices = BuildStaffStatementServices(administration);
        // The statement tab reads through the statement services only; it learns of pay changes
        // solely through the handler wired below.
        var statement = new Presentation.Features.StaffPay.StaffStatementTabViewModel(
            statementServices,
            model => { var view = new Presentation.Views.StaffStatementTabView(); view.DataContext = model; return view; });

        // The figures the page reads are THIS operation's work, so the dependency inverts here:
        // whoever publishes the fact the page follows performs its re-read, and the Application layer
        // names no Presentation type for the change to occur in.
        payTab.PayChanged += (_, _) => statement.ReassessAsync();
        // Added after the handler is wired, so the statement tab is in the list already subscribed
        // to pay changes.
        tabs.Add(statement);
    }

    /// <summary>The salesperson settings tab: both facts, through the guarded application operations.</summary>
    private void AddStaffCommissionTab(Guid staffUid, List<Presentation.ViewModels.IStaffPersonTab> tabs)
    {
        // The same ownership gate as the person tabs: on a terminal that does not originate
        // writes, the list is left as it was.
        var ownership = WriteOwnership.Read();
        if (!ownership.ThisTerminalOriginates)
        {
            // No commission tab is added, and none of the commission operations is built.
            return;
        }

        // One branch-role source is shared by the mark and rate operations, and each asks the
        // current branch role when it runs.
        var branchRole = new Application.Security.BranchRoleSource(token => BranchRole.CurrentAsync(token));
        // The person lookup yields null for an unknown uid. Otherwise it maps the salesperson
        // flag, the rate in bp, whether the user is Disabled and the flat amount. Both the mark
        // and the rate operation write through `Users` and `Audit`, and read the register id at
        // call time.
        var services = new Presentation.Features.SalespersonCommission.StaffCommissionServices(
            uid => Users.Find(uid) is { } user
                ? new Presentation.Features.SalespersonCommission.StaffCommissionPerson(
                    user.IsSalesperson,
                    user.CommissionRateBp,
                    user.Status == Domain.Security.UserStatus.Disabled,
                    user.CommissionFlatE4)
                : null,
            new Application.SalespersonCommission.SetSalespersonMarkOperation(
                Users,
                Audit,
                BranchUid,
                () => RegisterUid,
                branchRole),
            new Application.SalespersonCommission.SetCommissionRateOperation(
                Users,
                Audit,
                BranchUid,
                () => RegisterUid,
                branchRole),
            () => Permissions.UserUid is { } who ? Permissions.BeginActionAs() : null,
            Permissions,
            InterfaceLanguages,
            FormatterNow(),
            CreditsSalespeople,
            DefaultCommissionRateBp)
        {
            // `ShopTerms` is taken from `CommissionShopTermsNow` when the tab is built, alongside
            // the notifier.
            Notifier = Notifier,
            ShopTerms = CommissionShopTermsNow,
        };
        // The tab's view factory makes a new view for each model and binds the model as its data
        // context.
        tabs.Add(new Presentation.Features.SalespersonCommission.StaffCommissionTabViewModel(
            services,
            model => { var view = new Presentation.Features.SalespersonCommission.StaffCommissionTabView(); view.DataContext = model; return view; }));
    }

    /// <summary>
    /// Whatever check arrives is replaced with a pay-balance check.
    /// </summary>
    private void ComposeStaffArchiveCheck(ref Application.Security.IStaffArchiveCheck check)
    {
        // Reading `StaffPayDocuments.Ledger` builds the pay documents, and with them `StaffPay`,
        // if they do not exist yet.
        check = new Application.StaffPay.PayBalanceArchiveCheck(StaffPayDocuments.Ledger, StaffPay.Services);
    }

    /// <summary>
    /// Returns this month's sales, net, discounts and voids for one person, or null when either
    /// report is not executed or not reported.
    /// </summary>
    private async System.Threading.Tasks.Task<Application.Security.StaffMonthFigures?> StaffMonthFiguresAsync(
        Application.Security.UserActor actor,
        Guid person,
        System.Threading.CancellationToken cancellationToken)
    {
        // The report operation is built anew on each call. It throws InvalidOperationException
        // when the staff audit reader has not been opened yet.
        var reports = new Application.Reporting.ViewEmployeeReportOperation(
            new Persistence.Reporting.SqliteEmployeeReportSuiteStore(
                writer,
                new Persistence.Audit.AuditQueryStore(
                    staffReportReader ?? throw new InvalidOperationException(
                        "The staff audit reader is opened before the Staff page is composed.")),
                clock,
                BusinessCalendar,
                BaseCurrency),
            audit,
            BranchUid,
            () => RegisterUid,
            BaseCurrency);
        // Today is taken from the business calendar at the effective clock time, not from the
        // wall-clock date.
        var today = BusinessCalendar().DayOf(Clock.Effective);
        // The range starts on the first of today's month. For a business day on the 17th, the
        // range covers the 1st through the 17th of that month.
        var first = new DateOnly(today.Year, today.Month, 1);
        var range = new Application.Reporting.ReportRange(first, today);
        // The only dimension set is the person; every other slot in the filter is left null.
        var filter = new Application.Reporting.ReportFilter(
            range, null, null, null, null, person, null, null, null);
        // Sales are asked for first; when they fail, the voids query is never made.
        var salesOutcome = await reports.InvokeAsync(
            actor, Application.Reporting.EmployeeReportRequest.For(Application.Reporting.EmployeeReport.SalesByStaff, filter),
            cancellationToken).ConfigureAwait(false);
        // The guard must have executed and returned a result, otherwise the whole figure set is
        // null rather than partial.
        if (salesOutcome is not { Verdict: Application.Security.GuardVerdict.Executed, Result: { } sales })
        {
            return null;
        }

        // An executed report that did not come back as Reported also gives null.
        if (sales is not { Verdict: Application.Reporting.EmployeeReportVerdict.Reported })
        {
            return null;
        }

        // The voids report runs over the same filter, so both figures cover the same person and
        // month.
        var refundOutcome = await reports.InvokeAsync(
            actor, Application.Reporting.EmployeeReportRequest.For(Application.Reporting.EmployeeReport.Voids, filter),
            cancellationToken).ConfigureAwait(false);
        // The same two-step check as for sales: a guard refusal gives null.
        if (refundOutcome is not { Verdict: Application.Security.GuardVerdict.Executed, Result: { } voids })
        {
            return null;
        }

        // A voids report that is not Reported gives null, even though sales succeeded.
        if (voids is not { Verdict: Application.Reporting.EmployeeReportVerdict.Reported })
        {
            return null;
        }

        // Casting to a nullable row lets FirstOrDefault yield null when the person has no sales
        // row, so the figures below fall back to zero.
        var mine = sales.SalesRows
            .Where(each => each.UserUid == person)
            .Select(each => (Application.Reporting.StaffSalesRow?)each)
            .FirstOrDefault();
        // With no sales row, the figures are zero sales and zero money in the base currency. The
        // void count is read from the first voids row for this person.
        return new Application.Security.StaffMonthFigures(
            mine?.Sales ?? 0,
            mine?.Net ?? Core.Monetary.Money.Zero(BaseCurrency),
            mine?.Discounts ?? Core.Monetary.Money.Zero(BaseCurrency),
            voids.VoidRows.FirstOrDefault(each => each.UserUid == person).Voids);
    }

    /// <summary>
    /// Both references are set to one object, so commission read for pay and commission settled by
    /// documents act on the same store.
    /// </summary>
    private void ComposePayCommission(
        ref Application.StaffPay.IPayCommissionSource source,
        ref Persistence.StaffPay.IPayCommissionSettlement settlement)
    {
        // The store is built on the shared writer and uses the base currency and the commission
        // hold days.
        var commission = new Persistence.StaffPay.SqlitePayCommission(
            writer, BaseCurrency, CommissionHoldDays);
        // The same instance is handed out as the source.
        source = commission;
        // …and as the settlement.
        settlement = commission;
    }

    /// <summary>
    /// Callers reach the commission source only through this property, which composes both fields
    /// on first use.
    /// </summary>
    private Application.StaffPay.IPayCommissionSource PayCommissionSource
    {
        // After composition, the field is returned without a null check.
        get { ComposePayCommissionOnce(); return payCommissionSource!; }
    }

    /// <summary>
    /// This getter goes through the same one-time step as the source, so reading either property
    /// first fills both fields.
    /// </summary>
    private Persistence.StaffPay.IPayCommissionSettlement PayCommissionSettlement
    {
        // The settlement shares its object with the source.
        get { ComposePayCommissionOnce(); return payCommissionSettlement!; }
    }

    /// <summary>Composes the commission fields once, wherever the first of the two is asked for.</summary>
    private void ComposePayCommissionOnce()
    {
        // Once composed, later reads return here and the fields keep their first values.
        if (payCommissionComposed)
        {
            return;
        }

        // The flag is set before composing, so a nested read during composition returns at once
        // instead of composing again.
        payCommissionComposed = true;
        // Both fields are filled in one call.
        ComposePayCommission(ref payCommissionSource, ref payCommissionSettlement);
    }

    /// <summary>
    /// The reader given here reads payslip cross-references through the shared writer.
    /// </summary>
    private void ComposePayslipCoverage(ref Application.StaffPay.IPayslipCoverageReader reader)
    {
        // Assigning through the ref replaces whatever the caller passed.
        reader = new Persistence.StaffPay.SqlitePayslipCoverageReader(writer);
    }

    /// <summary>The payslip cross-reference reader, composed once; a reader that finds nothing where none is composed.</summary>
    public Application.StaffPay.IPayslipCoverageReader PayslipCoverage
    {
        // The first read composes the reader and caches it, and later reads return the cached
        // instance.
        get
        {
            // A cached reader is reused, so one reader serves `StaffPay` and every other caller.
            if (payslipCoverage is null)
            {
                // `composed` starts as null, so a compose step that sets nothing leaves room for
                // the fallback below.
                Application.StaffPay.IPayslipCoverageReader? composed = null;
                // The compose step fills `composed` through its ref parameter.
                ComposePayslipCoverage(ref composed);
                // Where the compose step left no reader, the null reader stands in, so the
                // property never returns null.
                payslipCoverage = composed ?? Application.StaffPay.NullPayslipCoverageReader.Instance;
            }

            // After the first read this is the same instance on every read.
            return payslipCoverage;
        }
    }

    /// <summary>The time ledger composed against the same writer every other operation writes through.</summary>
    public Application.StaffPay.StaffPayOperations StaffPay =>
        staffPay ??= BuildStaffPay();

    /// <summary>
    /// The pay operations share one services object and one branch-role source, and each takes
    /// `CurrentRegister` for the register id.
    /// </summary>
    private Application.StaffPay.StaffPayOperations BuildStaffPay()
    {
        // A local function rather than a captured value, so each operation reads the register id
        // at the moment it runs.
        Guid? CurrentRegister() => RegisterUid;

        // Each store is built on the shared writer and receives the ids, clock, clock confidence,
        // business calendar and branch.
        var attendance = new Persistence.StaffPay.SqliteAttendanceStore(
            writer, Ids, Clock, clockConfidence, BusinessCalendar, BranchUid, DeviceOrdinal);
        // Unlike the attendance and holiday stores, the profile store also takes the base
        // currency.
        var profiles = new Persistence.StaffPay.SqlitePayProfileStore(
            writer, Ids, Clock, clockConfidence, BusinessCalendar, BaseCurrency, BranchUid, DeviceOrdinal);
        // The holiday store is handed to the services and also straight to the add and remove
        // holiday operations.
        var holidays = new Persistence.StaffPay.SqlitePayHolidayStore(
            writer, Ids, Clock, clockConfidence, BusinessCalendar, BranchUid, DeviceOrdinal);

        // The rules the day page judges against, sourced from branch/register settings:
        // one source, wired into the pay services and the rules operation alike.
        var rulesSource = new Application.StaffPay.SettingsPayRulesSource(
            Settings, new Application.Settings.SettingScopeContext(BranchUid, RegisterUid, null), BaseCurrency);

        // Reading `PayslipCoverage` and `PayCommissionSource` here builds those readers if they do
        // not exist yet.
        var services = new Application.StaffPay.StaffPayServices(
            Users, attendance, profiles, holidays, rulesSource, PayslipCoverage, Clock,
            BusinessCalendar)
        {
            Commission = PayCommissionSource,
        };
        // Every operation built below asks this one source for the current branch role when it
        // runs.
        var branchRole = new Application.Security.BranchRoleSource(token => BranchRole.CurrentAsync(token));
        // The same services instance is passed into every operation that takes one, so all of them
        // see the same stores. The rules operation gets its own rules store as well as the shared
        // rules source.
        return new Application.StaffPay.StaffPayOperations(
            services,
            new Application.StaffPay.MarkAttendanceOperation(services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.MarkEveryonePresentOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.RecordPunchNowOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.SetDayTimesOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.SetPayBasisOperation(
                services, Audit, BaseCurrency, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.SetPayProfileOperation(
                services, Audit, BaseCurrency, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.SetPayRulesOperation(
                Settings, new Persistence.StaffPay.SqlitePayRulesStore(writer, Clock, clockConfidence, DeviceOrdinal),
                rulesSource, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.AddHolidayOperation(holidays, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.RemoveHolidayOperation(holidays, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewAttendanceTodayOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewAttendanceRegisterOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewAttendanceDayOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewMissingExitsOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPaySetupOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPayRulesOperation(
                services, Audit, BranchUid, CurrentRegister, branchRole,
                new Persistence.StaffPay.SqlitePaySettingsChangeSource(writer)));
    }

    /// <summary>The pay documents: the payslip, the advance, loan and opening balances.</summary>
    public Application.StaffPay.StaffPayDocuments StaffPayDocuments =>
        staffPayDocuments ??= BuildStaffPayDocuments();

    /// <summary>
    /// The pay documents are built on `StaffPay`'s services and a ledger reader shared by every
    /// document operation.
    /// </summary>
    private Application.StaffPay.StaffPayDocuments BuildStaffPayDocuments()
    {
        // Reads the register id at call time, as in `BuildStaffPay`.
        Guid? CurrentRegister() => RegisterUid;

        // Reading `StaffPay` here makes the pay operations build first when the documents are the
        // first thing asked for.
        var services = StaffPay.Services;
        // This one ledger reader is passed first to the documents object and into each operation
        // that takes a reader.
        var ledgerReader = new Persistence.StaffPay.SqlitePayLedgerReader(writer, BaseCurrency);
        // The document store receives the commission settlement, which is the same object that
        // `StaffPay` reads commission from.
        var documents = new Persistence.StaffPay.SqlitePayDocumentStore(
            writer,
            NumberingSeries,
            Ids,
            Clock,
            clockConfidence,
            BusinessCalendar,
            BaseCurrency,
            BranchUid,
            DeviceOrdinal,
            PayCommissionSettlement);

        // Every mutating document operation is judged as the branch role its writer commits under.
        var branchRole = new Application.Security.BranchRoleSource(token => BranchRole.CurrentAsync(token));
        // Each mutating operation receives the same document store and branch-role source. The
        // view operations receive the ledger reader, and some of them also take the services.
        return new Application.StaffPay.StaffPayDocuments(
            ledgerReader,
            new Application.StaffPay.MakePayslipOperation(
                services, ledgerReader, documents, Accounts, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.PayEveryoneOperation(
                services, ledgerReader, documents, Accounts, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.PayOwedOperation(
                services, documents, Accounts, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.VoidPayslipOperation(
                services, ledgerReader, documents, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.GiveAdvanceOperation(
                services, documents, Accounts, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.GiveLoanOperation(
                services, documents, Accounts, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.RepayLoanOperation(
                services, documents, Accounts, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ChangeInstalmentOperation(
                services, ledgerReader, documents, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.WriteOffOperation(
                services, documents, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.EnterOpeningBalancesOperation(
                services, documents, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPayListOperation(
                services, ledgerReader, BaseCurrency, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPayEstimateOperation(
                services, ledgerReader, BaseCurrency, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPayslipOperation(
                ledgerReader, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPayStatementOperation(
                services, ledgerReader, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPayRegisterOperation(
                ledgerReader, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewPayDocumentRefsOperation(
                ledgerReader, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.FinalPayOperation(
                services, ledgerReader, documents, Accounts, BaseCurrency, Audit,
                BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.ViewOpeningStateOperation(
                ledgerReader, Audit, BranchUid, CurrentRegister, branchRole),
            new Application.StaffPay.SharePayslipOperation(
                services, ledgerReader, Audit, BranchUid, CurrentRegister, branchRole));
    }

    /// <summary>The staff pay money reader, opened once.</summary>
    private Persistence.StaffPay.SqliteStaffPayMoneyReader StaffPayMoney =>
        staffPayMoney ??= new Persistence.StaffPay.SqliteStaffPayMoneyReader(writer, BaseCurrency);

    /// <summary>The salaries & wages summary: the books joined with every member's position.</summary>
    private Application.StaffPay.ViewSalariesAndWagesOperation ViewSalariesAndWages =>
        viewSalariesAndWages ??= new Application.StaffPay.ViewSalariesAndWagesOperation(
            StaffPayMoney,
            StaffPayDocuments.List,
            StaffPay.Services,
            Audit,
            BranchUid,
            () => RegisterUid,
            new Application.Security.BranchRoleSource(token => BranchRole.CurrentAsync(token)));

    /// <summary>Who the shop owes, and who owes the shop: every open document one place.</summary>
    private Application.StaffPay.ViewStaffOwedOperation ViewStaffOwed =>
        viewStaffOwed ??= new Application.StaffPay.ViewStaffOwedOperation(
            StaffPay.Services,
            StaffPayDocuments.Ledger,
            new Persistence.Finance.SqliteFinancialStatementQuery(writer),
            BaseCurrency,
            Audit,
            BranchUid,
            () => RegisterUid,
            new Application.Security.BranchRoleSource(token => BranchRole.CurrentAsync(token)));

    /// <summary>Builds the page at its drilldown, when the link belongs to it and the shell's actor may open it.</summary>
    private Presentation.Features.StaffPay.SalariesAndWagesViewModel? OpenSalariesAndWages(
        int accountCode,
        Application.Reporting.ReportRange range,
        Application.Security.UserActor actor,
        Action close)
    {
        // Account 5600 is the statement's "Salaries & wages" line.
        if (accountCode != 5600
            || !actor.Permissions.Has(Application.Security.Permissions.PayView)
            || !actor.Permissions.Has(Application.Security.Permissions.ReportViewProfit))
        {
            // The page is not built when the account is not 5600 or when the actor lacks pay view
            // or profit-report permission.
            return null;
        }

        // The navigation delegates call `ComposeShell()` on each use rather than holding a shell
        // from build time.
        var services = new Presentation.Features.StaffPay.SalariesAndWagesServices(
            ViewSalariesAndWages,
            Permissions,
            InterfaceLanguages,
            FormatterNow(),
            target => ComposeShell().CanNavigateTo(target),
            target => ComposeShell().NavigateTo(target))
        {
            PayslipRoute = StaffPayslipRoute,
        };
        // The close action passed in is handed to the view model unchanged.
        var view = new Presentation.Features.StaffPay.SalariesAndWagesViewModel(services, range, close);
        // Loading is started and not awaited, so the caller receives the view model while its
        // figures are still being read.
        view.LoadAsync();
        // The returned view model already holds the range it was opened at.
        return view;
    }
}
