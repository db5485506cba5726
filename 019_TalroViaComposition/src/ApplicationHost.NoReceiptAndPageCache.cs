using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Network;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Reporting;

namespace TalroVia.Composition;

/// <summary>
/// Wires the services, stores and screens that the shell runs.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Batch and pack level are copied per line, and the idempotency key is carried over so a
    /// retried submit is recognised.
    /// </summary>
    private static TalroVia.Application.Sales.NoInvoiceReturn NoReceiptAsk(NoReceiptRequest request,
        System.Guid? approvedBy, RefundMode mode, TalroVia.Application.Customers.StoreCreditExpiry? expiry) =>
        new([.. request.Lines.Select(line => new NoReceiptLine(
                line.ProductUid, line.Quantity, line.UnitPrice, line.Reason)
            { BatchUid = line.BatchUid, PackLevelUid = line.PackLevelUid })],
            request.CustomerUid, approvedBy, mode)
        { IdempotencyKey = request.IdempotencyKey, StoreCreditExpiry = expiry };

    private TalroVia.Presentation.ViewModels.ReturnRefundOptions NoReceiptRefundOptions(NoReceiptRequest request)
    {
        var policy = NoReceiptPolicies().Current;
        var refunds = RefundPolicySource.Current;
        var cash = CashRefundMethod();
        var storeCredit = StoreCreditRefundMethod();
        var owed = CustomerLedger.BalanceOf(request.CustomerUid, PartyKind.Customer).Outstanding;
        // The customer's outstanding balance is read once and captured, so every plan the screen
        // asks for uses the same owed amount. Nothing was paid or refunded before, since there is
        // no receipt.
        Func<Money, RefundMode, Guid, RefundPlanResult> legs = (total, mode, target) => RefundPlan.For(
            total, owed, mode, NoReceiptNoPayments, NoReceiptNothingRefundedBefore, cash,
            Ids, target, storeCredit);
        // Store credit is the default only when a store-credit method exists and the policy allows
        // store credit; money back also needs the no-receipt policy to allow cash.
        return new(legs,
            [new(cash.Uid, cash.Name, FluentIcons.Common.Symbol.Money, true, 0, false)],
            storeCredit?.Name ?? string.Empty, true, request.CustomerName, string.Empty,
            storeCredit is not null && refunds.AllowStoreCredit ? RefundMode.StoreCredit : RefundMode.Cash,
            Guid.Empty, policy.AllowsCash && refunds.AllowMoneyBack, refunds.AllowStoreCredit,
            request.CustomerPhone.Length > 0, refunds.DefaultExpiry.Kind,
            BusinessCalendar().DayOf(Clock.Effective));
    }

    /// <summary>
    /// Only the first line's reason is used; with no lines the reason is empty.
    /// </summary>
    private static string FirstReasonOf(NoReceiptRequest request) =>
        request.Lines.Count > 0 ? request.Lines[0].Reason : string.Empty;

    /// <summary>States what is being allowed. The pack lines come only
    /// when a pack was actually over-sold.</summary>
    private string NoReceiptWhy(UserActor actor, NoReceiptApprovalFacts facts)
    {
        var formatter = FormatterNow();
        var days = NoReceiptPolicies().Current.LookbackDays;
        var parts = new List<string>();
        // Each reason that applies adds one sentence; they are joined with spaces in this fixed
        // order, and no reasons give an empty text.
        if (facts.Reasons.HasFlag(NoReceiptApprovalReasons.NoPermission))
            parts.Add(InterfaceLanguages.Text(NoReceiptStringKeys.WhyCashier));
        if (facts.Reasons.HasFlag(NoReceiptApprovalReasons.OverReturnLimit))
            parts.Add(InterfaceLanguages.Text(NoReceiptStringKeys.WhyReturnLimit, new Dictionary<string, string>
                { ["limit"] = formatter.AmountPlain(facts.PerReturnLimit) }));
        if (facts.Reasons.HasFlag(NoReceiptApprovalReasons.OverDayLimit))
            parts.Add(InterfaceLanguages.Text(NoReceiptStringKeys.WhyDayLimit,
                new Dictionary<string, string> { ["name"] = DisplayNameOf(actor.UserUid) }));
        // Every over-sold product gets its own sentence with the lookback window in days.
        if (facts.Reasons.HasFlag(NoReceiptApprovalReasons.MoreThanSold))
            foreach (var overSold in facts.OverSold)
                parts.Add(InterfaceLanguages.Text(NoReceiptStringKeys.WhyMoreThanSold, new Dictionary<string, string>
                {
                    ["product"] = overSold.ProductName,
                    ["requested"] = BaseQuantityText(overSold.RequestedBase),
                    ["sold"] = BaseQuantityText(overSold.AvailableBase),
                    ["days"] = formatter.Count(days),
                }));
        return string.Join(" ", parts);
    }

    /// <summary>A base-unit quantity as a plain number: the stored value
    /// is scaled by a million.</summary>
    private static string BaseQuantityText(long scaled) =>
        (scaled / 1_000_000m)
            .ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>The numbers behind the request, for the manager who did not
    /// type it. The limit lines are marked when the request goes over them.</summary>
    private List<ApprovalFact> NoReceiptFacts(UserActor actor, NoReceiptRequest request,
        NoReceiptApprovalFacts facts)
    {
        var formatter = FormatterNow();
        var asked = DisplayNameOf(actor.UserUid);
        var lines = new List<ApprovalFact>
        {
            new(InterfaceLanguages.Text(NoReceiptStringKeys.FactCustomer),
                request.CustomerPhone.Length > 0
                    ? request.CustomerName + " · " + request.CustomerPhone
                    : request.CustomerName, false),
            new(InterfaceLanguages.Text(NoReceiptStringKeys.FactValue), formatter.AmountPlain(facts.Total), false),
            new(InterfaceLanguages.Text(NoReceiptStringKeys.FactReturnLimit),
                formatter.AmountPlain(facts.PerReturnLimit),
                facts.Reasons.HasFlag(NoReceiptApprovalReasons.OverReturnLimit)),
            new(InterfaceLanguages.Text(NoReceiptStringKeys.FactDaySoFar, new Dictionary<string, string>
                { ["name"] = asked }),
                InterfaceLanguages.Plural(NoReceiptStringKeys.FactDaySoFarValue, facts.DayReturnsBefore,
                    new Dictionary<string, string>
                    {
                        ["total"] = formatter.AmountPlain(facts.DayTotalBefore),
                        ["count"] = formatter.Count(facts.DayReturnsBefore),
                    }), false),
            new(InterfaceLanguages.Text(NoReceiptStringKeys.FactDayWithThis),
                formatter.AmountPlain(facts.DayTotalBefore + facts.Total),
                facts.Reasons.HasFlag(NoReceiptApprovalReasons.OverDayLimit)),
            new(InterfaceLanguages.Text(NoReceiptStringKeys.FactDayLimit),
                formatter.AmountPlain(facts.PerDayLimit), false),
        };
        // Over-sold products are always marked, since each needs the manager's attention.
        foreach (var overSold in facts.OverSold)
            lines.Add(new(overSold.ProductName,
                InterfaceLanguages.Text(NoReceiptStringKeys.FactNoteOverSold,
                    new Dictionary<string, string> { ["sold"] = BaseQuantityText(overSold.AvailableBase) }),
                true));
        return lines;
    }

    /// <summary>Plans the exchange when the cart is tendered. With nothing
    /// left to pay, or nothing in the cart, the settlement is shown instead
    /// and no plan is made.</summary>
    private async Task<TalroVia.Application.Sales.ExchangeReturn?> PlanNoReceiptExchangeForTenderAsync(
        SalesViewModel screen, ReturnFlowViewModel flow, SalesCart cart)
    {
        var due = cart.Totals.Total - flow.ReturnCredit;
        // Zero or negative due means the return credit covers the cart; the settlement shows what
        // is owed to the customer, the full credit when the cart is empty, otherwise the credit
        // left after the cart, e.g. credit 30 and cart 20 shows 10.
        if (due.ScaledUnits <= 0 || cart.IsEmpty)
        {
            flow.ShowSettlement(!cart.IsEmpty, cart.IsEmpty ? flow.ReturnCredit : -due,
                cart.Totals.Total, cart.Lines.Count);
            return null;
        }
        var ask = flow.CurrentNoReceiptRequest();
        // Without a current no-receipt request there is nothing to plan, and no settlement is
        // shown either.
        if (ask is null)
            return null;
        return await PlanTotalSwapAsync(screen, Permissions.BeginActionAs(), flow, cart.Totals.Total, ask)
            .ConfigureAwait(true);
    }

    public INotifier Notifier => notifier ??= UiNotifier.OnDispatcher(alert => ComposeShell().PostNotice(alert));

    /// <summary>
    /// The dashboard's one reading path, built once so every composition
    /// reads the same way.
    /// </summary>
    public TalroVia.Application.Sales.OrdersDashboardQuery OrdersDashboardRead =>
        ordersDashboard ??= new TalroVia.Application.Sales.OrdersDashboardQuery(
            new TalroVia.Persistence.Stores.SqliteOrdersDashboardStore(writer, BaseCurrency),
            Audit, BranchUid, () => RegisterUid, BaseCurrency, saleHistoryWindow);

    /// <summary>The orders dashboard with its connections wired: a click
    /// on any figure is remembered as a pending drill and the screen it
    /// names is opened. The register, coverage and payment method lookups
    /// read disk.
    /// </summary>
    private TalroVia.Presentation.Views.OrdersDashboardView ComposeOrdersDashboard()
    {
        var viewModel = new OrdersDashboardViewModel(OrdersDashboardRead, InterfaceLanguages,
            FormatterNow(),
            () => Permissions.UserUid is null ? null : Permissions.BeginActionAs(),
            () => BusinessCalendar().DayOf(Clock.Effective),
            FirstDayOfWeek,
            () => saleHistoryWindow?.EarliestBusinessDay(),
            () => Clock.Effective,
            instant => BusinessCalendar().TimeZone.ToBusinessLocal(instant),
            BaseCurrency,
            lookups: new(() => [.. Branches.List()
                    .SelectMany(branch => Registers.ListOf(branch.Uid))
                    .Select(register => new RegisterChoice(register.Uid, register.Name))],
                ReadDashboardCoverage, EnabledPaymentMethods));
        viewModel.DrillRequested += (_, drill) =>
        {
            // The drill is stored before navigating because the destination screen takes it while
            // being composed.
            pendingOrdersDrill = drill;
            // A failed navigation drops the drill at once.
            // A drill aimed at returns opens the return appraisal; every other
            // one opens sales.
            var destination = drill.Target == OrdersDrillTarget.Returns
                ? NavigationDestination.Returns
                : NavigationDestination.SalesHistory;
            if (!ComposeShell().NavigateTo(destination))
                pendingOrdersDrill = null;
        };
        return new(viewModel);
    }

    /// <summary>Takes a pending orders drill only when it belongs to the
    /// screen that asked.</summary>
    private OrdersDrill? TakeOrdersDrill(OrdersDrillTarget target)
    {
        var drill = pendingOrdersDrill;
        // A drill aimed at the other screen is left in place so that screen can still take it.
        if (drill is null || drill.Target != target)
            return null;
        // Taking clears the drill, so it is delivered at most once.
        pendingOrdersDrill = null;
        return drill;
    }

    /// <summary>The wanted-method filter's choices: every selectable method,
    /// card methods only where the edition has payment traceability, in
    /// display order.</summary>
    private IReadOnlyList<DashboardMethod> EnabledPaymentMethods()
    {
        // Card methods are hidden without payment traceability so the filter never offers a method
        // the edition cannot trace.
        return [.. PaymentMethods.List()
            .Where(method => method.IsSelectable
                && (method.BehaviourClass != PaymentBehaviourClass.Card
                    || EditionFeatures.Has(Feature.PaymentTraceability)))
            .OrderBy(method => method.DisplayOrder)
            .Select(method => new DashboardMethod(method.Uid, PaymentMethodNaming.NameOf(method)))];
    }

    /// <summary>What the honesty rules read off the machine itself:
    /// the freshness clock, whether a seed is still being built,
    /// and the branch devices that are not counted in these figures
    /// because they never synced or are stale.</summary>
    private TalroVia.Application.Sales.DashboardCoverage ReadDashboardCoverage()
    {
        var freshness = DataFreshness.Read();
        // Only other devices are listed, and only those never synced or stale; a device's register
        // name is preferred, falling back to the device name when the register is unknown or
        // unnamed.
        var uncounted = new SqliteBranchDirectory(writer).Read()
            .Where(device => !device.IsThisDevice
                && device.SyncState is DeviceSyncState.NeverSynced or DeviceSyncState.Behind)
            .Select(device => new TalroVia.Application.Sales.UncountedRegister(device.RegisterUid,
                (device.RegisterUid is { } id ? Registers.Find(id)?.Name : null) is { Length: > 0 } name
                    ? name
                    : device.Name))
            .ToList();
        return new(freshness.AsOfUtc, freshness.MayQuoteAsOfTime, freshness.AsOfIsDerivedClock,
            freshness.Seeding.IsSeeding, uncounted);
    }

    public PageCachePolicy PageCaching { get; set; }

    /// <summary>Shows a kept page again when it still belongs to the same
    /// owner and nothing is waiting to be delivered to it; otherwise the
    /// page is composed fresh and kept when the owner has not changed.</summary>
    private Control ComposeKeptOrFresh(NavigationDestination destination, ReportIntent intent)
    {
        var owner = KeptPageOwnerNow();
        // Pruning first drops pages kept for any other owner, so a null owner here clears them
        // all.
        pages.Prune(owner);
        ReleaseSalesScreenUnlessKeptFor(Permissions.UserUid);
        // Only non-clickable report intents are cacheable; anything waiting for the destination
        // forces a fresh compose so the hand-off is not lost on a kept copy.
        var keepable = owner is not null && intent == ReportIntent.NotClickable
            && PageCaching.IsCacheable(destination) && !HasPendingIntentFor(destination);
        // A kept page's own gate can veto reuse; a vetoed page is forgotten and a fresh one
        // composed in its place.
        if (keepable && pages.TryGet(destination, owner!.Value, out var kept))
        {
            if (kept.Page.DataContext is IPageKeepGate gate && !gate.MayBeShownAgain)
                pages.Forget(destination);
            else
            {
                Reactivate(kept);
                return kept.Page;
            }
        }
        var page = ComposeDestinationFresh(destination, intent);
        // A page is kept only if the owner is unchanged after composing; composing can sign out,
        // change language or bump the generation, and a page kept under the old owner would be
        // shown to the wrong one. Pages that register what a cache hit cannot restore are never
        // kept.
        if (keepable && KeptPageOwnerNow() is { } ownerNow && ownerNow.Matches(owner!.Value)
            && !PageCachePolicy.RegistersWhatACacheHitCannotRestore(page))
            pages.Put(new KeptPage(destination, page, ownerNow, RegistrationsOf(destination)));
        else
            pages.Forget(destination);
        return page;
    }

    /// <summary>Composes the screen for a destination afresh: the pages composed on their own first, then
    /// each page group's composers, which fill the screen only for their own destinations; a destination
    /// no composer answers gets the unavailable screen.</summary>
    private Control ComposeDestinationFresh(NavigationDestination destination, ReportIntent intent)
    {
        Control? screen = destination switch
        {
            NavigationDestination.Sales => CurrentSalesScreen(),
            NavigationDestination.Profile => ComposeProfileScreen(),
            NavigationDestination.Help => ComposeHelpScreen(),
            NavigationDestination.SalesHistory => ComposeSalesHistory(),
            NavigationDestination.Returns => ComposeReturnHistory(),
            NavigationDestination.OrdersDashboard => ComposeOrdersDashboard(),
            NavigationDestination.CashManagement => ComposeCashManagement(),
            NavigationDestination.CustomerList => ComposeCustomerList(),
            NavigationDestination.StockOnHand => ComposeStockOnHandScreen(intent),
            _ => null,
        };
        ComposeProductsGroupScreen(destination, ref screen);
        ComposePurchasesGroupScreen(destination, ref screen);
        ComposeCustomerGroupsScreen(destination, ref screen);
        ComposeCustomerCreditScreens(destination, ref screen);
        ComposeCustomerStatementsScreen(destination, ref screen);
        ComposeStockCountsScreen(destination, ref screen);
        ComposeStockTransfersScreen(destination, ref screen);
        ComposeStockBatchesScreen(destination, ref screen);
        ComposeStockAdjustmentsScreen(destination, ref screen);
        ComposeStockReorderScreen(destination, ref screen);
        ComposeMoneyAccountsPage(destination, intent, ref screen);
        ComposeMoneyExpensesPage(destination, intent, ref screen);
        ComposeMoneyTransfersPage(destination, intent, ref screen);
        ComposeMoneyOwedPage(destination, intent, ref screen);
        ComposeMoneyStatementsPage(destination, intent, ref screen);
        ComposeMoneyStoreCreditsPage(destination, intent, ref screen);
        ComposeReportScreen(destination, intent, ref screen);
        ComposeStaffMembersPage(destination, intent, ref screen);
        ComposeStaffRolesPage(destination, intent, ref screen);
        ComposeStaffAttendancePage(destination, intent, ref screen);
        ComposeStaffPayPage(destination, intent, ref screen);
        ComposeSetupPage(destination, ref screen);
        return screen ?? ComposeUnavailableScreen(destination);
    }

    /// <summary>Who a kept page belongs to: the signed-in user with current
    /// permissions, the language, the navigation and the page generation.
    /// None while nobody is signed in or the permissions are stale.</summary>
    private PageOwner? KeptPageOwnerNow()
    {
        // A stale or empty permission set yields no owner, so nothing is kept or reused until
        // permissions are current again.
        if (Permissions.UserUid is not { } userUid || Permissions.IsStale
            || ReferenceEquals(Permissions.Current, EffectivePermissionSet.None)
            || shell is not { } currentShell)
            return null;
        return new PageOwner(userUid, Permissions.Current, InterfaceLanguages.Language,
            currentShell.Navigation, Volatile.Read(ref pageGeneration));
    }

    /// <summary>Whether something is waiting to be handed to the screen when
    /// it is composed, so a kept copy must not be shown instead.</summary>
    private bool HasPendingIntentFor(NavigationDestination destination)
    {
        var pending = pendingCustomerIntent?.Target == destination
            || pendingProductsIntent?.Target == destination
            || pendingPurchasesIntent?.Target == destination
            || pendingStockIntent?.Target == destination
            || (pendingSaleUid is not null && destination == NavigationDestination.SalesHistory)
            || (pendingProductUid is not null && destination == NavigationDestination.ProductsProducts)
            || (pendingReturnUid is not null && destination == NavigationDestination.Returns)
            || (pendingOrdersDrill is { } drill && destination == (drill.Target == OrdersDrillTarget.Returns
                ? NavigationDestination.Returns
                : NavigationDestination.SalesHistory));
        // A setup arrival only counts for destinations that take it when composed; for others it
        // does not block reuse.
        pending |= (setupNavigation?.HasArrivalFor(destination) ?? false)
            && PageCachePolicy.TakesSetupArrivalWhenComposed.Contains(destination);
        // Each helper may only set the flag, never clear it, so the order of these calls does not
        // matter.
        HasPendingReportsIntentFor(destination, ref pending);
        HasPendingBarcodeLabelsIntentFor(destination, ref pending);
        HasPendingBulkEditIntentFor(destination, ref pending);
        HasPendingPayslipFor(destination, ref pending);
        return pending;
    }
}
