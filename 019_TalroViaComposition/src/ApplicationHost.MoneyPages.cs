/*
 * Builds the money, customer and stock-count screens for the host, and wires customer groups and
 * customer credit into the customer list and the sales counter. Each Compose method returns at
 * once unless the requested destination is its own, so many can be tried in turn and only the
 * matching one fills the ref screen. It gathers host-level stores, operations, the clock, the
 * business calendar and the permission source into a services record, hands that to a page view
 * model, starts LoadAsync without awaiting it, and sets the view. Provide helpers fill optional
 * ref slots, and whatever stays null reaches the page as null.
 */
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Updates;
using TalroVia.Core.Devices;
using TalroVia.Core.Formatting;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Reporting;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Security;
using TalroVia.Core;
using TalroVia.Presentation;
using TalroVia.Presentation.Features.CustomerGroups;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Builds the accounts page. The first services record holds the always-present members, and a
    /// `with` copy then adds the optional and settlement members.
    /// </summary>
    private void ComposeMoneyAccountsPage(NavigationDestination destination, ReportIntent? intent,
        ref Control screen)
    {
        // Money pages also need a signed-in user. With no UserUid, or any other destination,
        // screen keeps whatever the caller passed in.
        if (destination != NavigationDestination.MoneyAccounts || Permissions.UserUid is not { } actorUid) return;
        // AccountNumberOf gives the real number only to actors holding FinanceAccountManage, and
        // an empty string otherwise or when the account is not found. SystemKeys maps branch
        // account uids to system keys, and ToDictionary throws if a uid repeats. Today, Now and
        // DayOf read Clock.Effective on each call, while Formatter is taken once here.
        var services = new MoneyAccountsServices(
            ViewMoneyAccounts, ViewAccountStatement, SaveAccount, ArchiveAccount, SetUsedAtCounter,
            ConfigurePaymentMethod,
            Methods: () => PaymentMethods.List(),
            AccountNumberOf: (actor, uid) => actor.Permissions.Has(TalroVia.Application.Security.Permissions.FinanceAccountManage)
                ? (Accounts.Find(uid)?.AccountNumber ?? string.Empty)
                : string.Empty,
            SystemKeys: () => Accounts.ListOf(BranchUid, true)
                .ToDictionary(account => account.Uid, account => account.SystemKey),
            Actors: Permissions,
            WriteOwnership: WriteOwnership,
            Localiser: InterfaceLanguages,
            Formatter: FormatterNow(),
            Today: () =>
                BusinessCalendar().DayOf(Clock.Effective),
            Now: () =>
                Clock.Effective,
            DayOf: instant => BusinessCalendar().DayOf(instant),
            CanOpen: target => ComposeShell().CanNavigateTo(target),
            Open: target => ComposeShell().NavigateTo(target));
        // These start as null and ProvideStoreCreditToAccountsPage may replace them. The page gets
        // null for any hook it leaves unset.
        Func<string>? storeCreditLiabilityLine = null;
        Action? openStoreCreditSetting = null;
        ProvideStoreCreditToAccountsPage(ref storeCreditLiabilityLine, ref openStoreCreditSetting);
        // Stays null unless ProvidePayslipRoute assigns a route.
        PayslipRoute? payslipRoute = null;
        ProvidePayslipRoute(ref payslipRoute);
        // Approve and skip each get their own BranchRoleSource, so the branch role is read through
        // BranchRole.CurrentAsync when an operation asks for it, not at compose time. Skip takes a
        // today function so the business day is worked out when the skip happens.
        var page = new MoneyAccountsPageViewModel(services with
        {
            PayslipRoute = payslipRoute,
            StoreCreditLiabilityLine = storeCreditLiabilityLine,
            OpenStoreCreditSetting = openStoreCreditSetting,
            StoreCreditIsOn = () => RefundPolicySource.Current.AllowStoreCredit,
            PaymentMethodsChanged = AdoptPaymentMethodsAtTheCounter,
            Notifier = Notifier,
            DraftLeave = DraftLeave,
            Funding = AccountFunding,
            ViewSettlements = new ViewCardSettlementsOperation(CardSettlements, Audit, BranchUid, RegisterUid),
            ApproveSettlement = new ApproveCardSettlementOperation(NewCardSettlementPoster(), Audit, BranchUid,
                RegisterUid,
                new BranchRoleSource((CancellationToken token) => BranchRole.CurrentAsync(token))),
            SkipSettlement = new SkipCardSettlementOperation(CardSettlements,
                () => BusinessCalendar().DayOf(Clock.Effective), Audit, BranchUid, RegisterUid,
                new BranchRoleSource((CancellationToken token) => BranchRole.CurrentAsync(token))),
            CardSettingsChanged = RunCardSettlementsSoon
        });
        // Loading runs in the background, so the view below is set before the data arrives.
        page.LoadAsync();
        screen = new MoneyAccountsPage { DataContext = page };
    }
    /// <summary>
    /// Expenses page, using the same destination and signed-in guard as the accounts page.
    /// </summary>
    private void ComposeMoneyExpensesPage(NavigationDestination destination, ReportIntent? intent,
        ref Control screen)
    {
        if (destination != NavigationDestination.MoneyExpenses || Permissions.UserUid is not { } actorUid) return;
        // Filled by ProvideExpenseWages below, which always assigns a value.
        ExpenseWages? staffWages = null;
        ProvideExpenseWages(ref staffWages);
        // NewKey gets a fresh id from Ids on every call. PolicyNow re-evaluates BelowZeroPolicyNow
        // each time the page asks, so a policy change shows without rebuilding the page.
        var page = new ExpensesPageViewModel(new ExpensesServices(
            new ViewExpensesOperation(Expenses, Audit, BranchUid, RegisterUid),
            new ViewExpenseOperation(Expenses, Accounts, Audit, BranchUid, RegisterUid),
            new ViewExpenseFormOperation(ExpenseCategories, MoneyAccounts, Audit, BranchUid, RegisterUid),
            RecordExpense,
            new VoidExpenseOperation(Expenses, Audit, BaseCurrency, BranchUid, RegisterUid),
            Localiser: InterfaceLanguages,
            Formatter: FormatterNow(),
            Actors: Permissions, Permissions: Permissions, WriteOwnership: WriteOwnership,
            NewKey: () => Ids.NewId(),
            Today: () => BusinessCalendar().DayOf(Clock.Effective),
            Currency: BaseCurrency)
        {
            StaffWages = staffWages,
            Notifier = Notifier,
            DraftLeave = DraftLeave,
            FundsGuidance = FundsGuidance,
            PolicyNow = () => BelowZeroPolicyNow()
        });
        page.LoadAsync();
        screen = new ExpensesPageView { DataContext = page };
    }
    /// <summary>
    /// The Expenses list's wages layer: the shipped Salaries &amp; wages category, the standing payslips
    /// of a period, and the way to Pay salaries.
    /// </summary>
    private void ProvideExpenseWages(ref ExpenseWages? wages)
    {
        // Resolved once per call. The category test then compares each category uid by equality
        // against this single value.
        var salaries = TalroVia.Domain.Finance.ShippedExpenseCategories.UidOf("salaries");
        // The arguments are the category test, a payslip reader for a from..to period, a jump to
        // StaffPay, and a check that the jump is allowed. The `!` only silences the nullability
        // warning on the reader's result.
        wages = new ExpenseWages(
            category => category == salaries,
            (from, to, token) => ReadExpensePayslipsAsync(from, to, token)!,
            () => ComposeShell().NavigateTo(NavigationDestination.StaffPay),
            () => ComposeShell().CanNavigateTo(NavigationDestination.StaffPay))
        {
            PayslipRoute = StaffPayslipRoute,
        };
    }

    /// <summary>
    /// Transfers page. It has the same guard and the same late-bound PolicyNow as the expenses
    /// page.
    /// </summary>
    private void ComposeMoneyTransfersPage(NavigationDestination destination, ReportIntent? intent,
        ref Control screen)
    {
        if (destination != NavigationDestination.MoneyTransfers || Permissions.UserUid is not { } actorUid) return;
        // One store instance is shared by the view, move and void operations, so all three act on
        // the same transfer data within this page.
        var transferStore = NewTransferStore();
        var page = new MoneyTransfersPageViewModel(new MoneyTransfersServices(
            new ViewMoneyTransfersOperation(transferStore, Audit, BranchUid, RegisterUid),
            new MoveMoneyOperation(Accounts, transferStore, Ids, Audit, BranchUid, RegisterUid,
                new BranchRoleSource((CancellationToken token) => BranchRole.CurrentAsync(token))),
            new VoidTransferOperation(Accounts, transferStore, Ids, Audit, BranchUid, RegisterUid,
                new BranchRoleSource((CancellationToken token) => BranchRole.CurrentAsync(token))),
            ViewMoneyAccounts, ViewAccountStatement,
            Actors: Permissions, Permissions: Permissions, WriteOwnership: WriteOwnership,
            Ids: Ids, Localiser: InterfaceLanguages,
            Formatter: FormatterNow(),
            Now: () => Clock.Effective,
            Today: () => BusinessCalendar().DayOf(Clock.Effective), Currency: BaseCurrency)
        {
            // These optional members are set through the initializer rather than the constructor.
            Notifier = Notifier,
            DraftLeave = DraftLeave,
            FundsGuidance = FundsGuidance,
            PolicyNow = () => BelowZeroPolicyNow()
        });
        page.LoadAsync();
        screen = new MoneyTransfersPageView { DataContext = page };
    }
    /// <summary>
    /// Owed page, listing what customers owe the business and what it owes suppliers.
    /// </summary>
    private void ComposeMoneyOwedPage(NavigationDestination destination, ReportIntent? intent,
        ref Control screen)
    {
        if (destination != NavigationDestination.MoneyOwed || Permissions.UserUid is not { } actorUid) return;
        // One reader over two SQLite sources on the shared writer serves both the customer and the
        // supplier view operations. Its day function maps instants through the current business
        // calendar.
        var owedReader = new OwedAndOwingReader(new SqliteOwedAndOwingStore(writer),
            new SqliteFinancialStatementQuery(writer), (instant) => BusinessCalendar().DayOf(instant),
            BaseCurrency);
        var services = new OwedPageServices(
            new ViewOwedCustomersOperation(owedReader, Audit, BranchUid, RegisterUid),
            new ViewOwedSuppliersOperation(owedReader, Audit, BranchUid, RegisterUid), Khata,
            Procurement.Pay,
            new OwedPageSources(this),
            Permissions, Permissions, WriteOwnership,
            Localiser: InterfaceLanguages,
            Formatter: FormatterNow(), Currency: BaseCurrency)
        {
            Notifier = Notifier,
            DraftLeave = DraftLeave,
            FundsGuidance = FundsGuidance
        };
        // The general tabs are appended first and the staff tab after them, so the staff tab comes
        // last in the list the page receives.
        var tabs = new List<OwedPageTab>();
        AddOwedPageTabs(tabs);
        AddStaffOwedTab(tabs);
        var page = new OwedPageViewModel(services, tabs);
        page.LoadAsync();
        screen = new OwedPageView { DataContext = page };
    }
    /// <summary>
    /// Statements page. Store credit figures and line surfaces are optional and come from the
    /// Provide helpers.
    /// </summary>
    private void ComposeMoneyStatementsPage(NavigationDestination destination, ReportIntent? intent,
        ref Control screen)
    {
        if (destination != NavigationDestination.MoneyStatements || Permissions.UserUid is not { } actorUid) return;
        // Stays null unless ProvideStoreCreditToStatements fills it. The services then receive
        // null for storeCreditOwed.
        Func<UserActor, CancellationToken, Task<StoreCreditOwedFigures?>>? statementStoreCredit = null;
        ProvideStoreCreditToStatements(ref statementStoreCredit);
        // Stays null unless ProvideStatementSurfaces fills it.
        MoneyStatementsSurfaceFactory? statementSurfaces = null;
        ProvideStatementSurfaces(ref statementSurfaces);
        // The actor function begins a new action for the signed-in user each time it is called,
        // and returns null when nobody is signed in.
        var page = new MoneyStatementsPageViewModel(new MoneyStatementsServices(
            Statements, ViewMoneyAccounts, ViewAccountStatement,
            localiser: InterfaceLanguages,
            formatter: FormatterNow(),
            actor: () => Permissions.UserUid is { } uid ? Permissions.BeginActionAs() : null,
            today: () =>
                BusinessCalendar().DayOf(Clock.Effective),
            firstDayOfWeek: FirstDayOfWeek,
            dayOf: (instant) =>
                BusinessCalendar().DayOf(instant),
            readTies: ReadStatementTiesAsync,
            currency: BaseCurrency,
            storeCreditOwed: statementStoreCredit)
        {
            // Optional hooks go through the initializer, alongside the constructor arguments
            // above.
            OpenLineSurface = statementSurfaces,
            ReadBooksCheck = ReadBooksCheckTies
        });
        page.LoadAsync();
        screen = new MoneyStatementsPageView { DataContext = page };
    }
    /// <summary>
    /// Store-credit vouchers page. A voucher store is built on each composition and shared by the
    /// view, edit and revoke operations.
    /// </summary>
    private void ComposeMoneyStoreCreditsPage(NavigationDestination destination, ReportIntent? intent,
        ref Control screen)
    {
        if (destination != NavigationDestination.MoneyStoreCredits || Permissions.UserUid is not { } actorUid) return;
        // The store takes the writer, operation log, ids, clock and its confidence, calendar,
        // currency, branch and device ordinal, so vouchers it writes carry this device's identity.
        var creditVouchers = new SqliteStoreCreditVoucherStore(writer, Operations, oplog, Ids, Clock,
            clockConfidence, BusinessCalendar(), BaseCurrency, BranchUid, DeviceOrdinal);
        // QrPicture renders each payload into a raster through ReceiptQrRaster with fixed size
        // arguments. Scan, holder lookup and naming come from host methods.
        var services = new StoreCreditVouchersServices(
            new ViewStoreCreditVouchersOperation(creditVouchers, Clock, Audit, BranchUid, RegisterUid),
            new EditStoreCreditVoucherOperation(creditVouchers, Clock, BaseCurrency, Audit, BranchUid, RegisterUid),
            new RevokeStoreCreditVoucherOperation(creditVouchers, Clock, Audit, BranchUid, RegisterUid),
            Scan: ScanVoucherCode,
            HolderOf: HolderOfVoucher,
            Holders: VoucherHolders,
            QrPayloadOf: VoucherQrPayload,
            QrPicture: payload => ReceiptQrRaster.Render(payload, 1000, 4),
            Localiser: InterfaceLanguages,
            Formatter: FormatterNow(),
            Actors: Permissions,
            Permissions: Permissions,
            NameOf: DisplayNameOf,
            Now: () => Clock.Effective,
            Today: () =>
                BusinessCalendar().DayOf(Clock.Effective),
            Bounds: (first, last) =>
            {
                // Bounds turns an inclusive first..last day range into a UTC half-open
                // interval [start, end). LastDayOf reverses this by stepping back one tick,
                // so an exclusive end at midnight maps to the day before. For example, an end of
                // day 11 at 00:00 gives day 10. EndsAfter returns the exclusive end of that
                // day, which is consistent with the half-open form.
                var range = BusinessCalendar().Bounds(first, last);
                return (range.StartUtc, range.EndUtcExclusive);
            },
            LastDayOf: (instant) =>
                BusinessCalendar().DayOf(instant.AddTicks(-1)),
            EndsAfter: (lastDay) => BusinessCalendar().Bounds(lastDay).EndUtcExclusive,
            Currency: BaseCurrency)
        {
            // Print and share both ignore the third argument (the discard) and pass only the
            // voucher and its holder.
            Documents = new VoucherDocuments((voucher, holder, _) => PrintVoucherAsync(voucher, holder),
                (voucher, holder, _) => ShareVoucherAsync(voucher, holder)),
            Notifier = Notifier,
            DraftLeave = DraftLeave,
            Sound = ScanSounds
        };
        var page = new StoreCreditVouchersPageViewModel(services);
        page.LoadAsync();
        screen = new StoreCreditVouchersPageView { DataContext = page };
    }
    /// <summary>
    /// Gives the customer list its group data and then its change-group command, in that order.
    /// </summary>
    private void AttachCustomerGroups(CustomersViewModel customers)
    {
        customers.AttachGroups(CustomerGroups);
        customers.AttachChangeGroup(CreateChangeGroup());
    }
    /// <summary>
    /// The credit attachment gets a clock function, so the customer list reads the effective time
    /// when it needs it.
    /// </summary>
    private void AttachCredit(CustomersViewModel customers)
    {
        customers.AttachCredit(Khata, ComposeCustomerAccount(), () => Clock.Effective);
    }
    /// <summary>
    /// Switches the cart to group pricing and replaces the caller's customer entry with one that
    /// knows about groups, so both sides use the same GroupPricingService.
    /// </summary>
    private void UseCustomerGroupsAtCounter(SalesCart cart, ref ICartCustomerEntry entry)
    {
        cart.UseGroupPrices(GroupPricingService);
        entry = new CustomerGroupCounterEntry(cart, Customers, CustomerGroups);
    }
    /// <summary>
    /// Search reads the same group pricing service that the counter cart uses.
    /// </summary>
    private void ReadGroupPricesForSearch(ref ICartGroupPrices prices)
    {
        prices = GroupPricingService;
    }
    /// <summary>
    /// The formatter is captured once here, while the group list is read again each time the
    /// choices function runs.
    /// </summary>
    private void CounterCustomerGroupChoices(
        ref Func<IReadOnlyList<PickerOption>>? choices)
    {
        var formatter = FormatterNow();
        choices = () => CustomerGroupOptions.Of(CustomerGroups.List(), InterfaceLanguages, formatter, null);
    }
    /// <summary>
    /// No signed-in check here. The actor function returns null when there is no user.
    /// </summary>
    private void ComposeCustomerGroupsScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.CustomerGroups) return;
        var customerGroupsModel = new CustomerGroupsViewModel(
            ViewCustomerGroups, ViewGroupMembers, CustomerAdmin.SaveGroup, ViewGroupCandidates,
            AddCustomersToGroup, InterfaceLanguages, FormatterNow(), Notifier,
            actor: () => Permissions.UserUid is { } actorUid ? Permissions.BeginActionAs() : null,
            route: RouteToCustomerPage,
            writeOwnership: WriteOwnership,
            draftLeave: DraftLeave);
        // Only an OpenGroup intent opens a group directly; any other intent kind, or none at all,
        // leaves the default view.
        var customerGroupsIntent = TakeCustomerIntent(NavigationDestination.CustomerGroups);
        if (customerGroupsIntent is { Kind: CustomerIntentKind.OpenGroup })
            customerGroupsModel.StartOn(customerGroupsIntent.Uid);
        // This view takes its model through its constructor instead of DataContext, unlike the
        // other screens in this class.
        screen = new CustomerGroupsView(customerGroupsModel);
    }
    /// <summary>
    /// Customer credit screen, covering receivables ageing, receiving money, credit limits and
    /// refunds.
    /// </summary>
    private void ComposeCustomerCreditScreens(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.CustomerCredit) return;
        // utcOffsetMinutes takes the business-local offset at the effective time and truncates it
        // to whole minutes. For example, an offset of +05:30 gives 330.
        var customerCreditModel = new CreditPageViewModel(InterfaceLanguages, FormatterNow(),
            ReceivablesAgeing, Permissions,
            today: () =>
                BusinessCalendar().DayOf(Clock.Effective),
            utcOffsetMinutes: () =>
                (int)BusinessCalendar().TimeZone.ToBusinessLocal(Clock.Effective).Offset.TotalMinutes,
            receive: CreateReceiveMoney(),
            limit: CreateCreditLimit(),
            route: RouteToCustomerPage,
            openWhatsApp: TryOpenWhatsAppAsync,
            shopName: () => PrintedBusinessNameOf(BusinessProfiles.Read()),
            writeOwnership: WriteOwnership,
            notifier: Notifier,
            draftLeave: DraftLeave,
            refund: CreateRefundMoney());
        // Export is gated by the CustomerExport permission passed to TableExporter.
        customerCreditModel.AttachExport(TableExporter(TalroVia.Application.Security.Permissions.CustomerExport));
        customerCreditModel.LoadAsync();
        screen = new CreditPageView { DataContext = customerCreditModel };
    }
    /// <summary>One seat for Refund Money, built per call like Receive Money, over the same live methods.</summary>
    private RefundMoneyViewModel CreateRefundMoney()
        => new(InterfaceLanguages, FormatterNow(), Khata, Customers, Permissions, Permissions, ReceiveMethods,
            () => Ids.NewId(), BaseCurrency);

    /// <summary>
    /// All of the construction is done by ComposeCustomerStatements, and this method only adds the
    /// destination check.
    /// </summary>
    private void ComposeCustomerStatementsScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.CustomerStatements) return;
        screen = ComposeCustomerStatements();
    }
    /// <summary>
    /// Stock counts screen.
    /// </summary>
    private void ComposeStockCountsScreen(NavigationDestination destination, ref Control screen)
    {
        if (destination != NavigationDestination.StockCounts) return;
        // Called before the model is built because the scanInput field is read into ScanInput
        // below.
        RefreshScanInput();
        // OpenReports jumps to the stock reports with the count-accuracy report preselected. Actor
        // returns null when no user is signed in.
        var stockCountsModel = new StockCountsPageViewModel(InterfaceLanguages, FormatterNow(),
            new StockCountsPageServices
            {
                Open = OpenStockCount,
                Apply = ApplyCountAsync,
                Finish = FinishCounting,
                MarkReviewed = MarkCountReviewed,
                Recount = Recount,
                Cancel = CancelStockCount,
                Export = ExportCountSheet,
                Import = ImportCountSheet,
                Scanner = CountEntry,
                Counts = StockCounts,
                Stocked = StockedProducts,
                PackStock = PackStock,
                Picking = ProductPicking,
                Filter = new SqliteProductNameQuery(writer),
                Ledger = StockLedger,
                Settings = Settings,
                SettingScope = new SettingScopeContext(BranchUid, RegisterUid, null),
                Categories = Categories,
                Brands = Brands,
                Suppliers = Suppliers,
                Locations = Locations,
                BranchUid = BranchUid,
                Currency = BaseCurrency,
                Actor = () => Permissions.UserUid is { } actorUid ? Permissions.BeginActionAs() : null,
                Permissions = Permissions,
                Route = RouteToStockPage,
                ScanInput = scanInput,
                OpenReports = () => RouteToReportsPage(
                    ReportsIntent.Report(NavigationDestination.ReportsStock, "count-accuracy", null))
            }, Notifier, DraftLeave);
        // Bulk edit and approvals are attached after the model exists. Any pending stock intent is
        // then applied before LoadAsync starts.
        AttachStockCountBulkEdit(stockCountsModel.BulkEdit);
        UseStockApprovals(stockCountsModel.Approvals);
        stockCountsModel.Take(TakeStockIntent(destination));
        stockCountsModel.LoadAsync();
        screen = new StockCountsPageView { DataContext = stockCountsModel };
    }
}
