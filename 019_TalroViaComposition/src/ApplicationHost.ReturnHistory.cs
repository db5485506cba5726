using TalroVia.Adapters.Hardware.Pdf;
using TalroVia.Application.Customers;
using TalroVia.Application.Network;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

/// <summary>
/// The production composition root — the single place concrete adapters and services are assembled. It
/// opens the datastore, seeds a fresh shop, ensures governed user devices, activates local licensing and wires sync,
/// reporting, low-stock notifications and the main window. Injection is run-time (the presentation child cannot reference
/// the Persistence assembly); tests assemble independently.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>The refund policy every return flow applies — built on first use, so a host that never opens the till never opens the policy source.</summary>
    public IRefundPolicySource RefundPolicySource =>
        refundPolicySource ??= new SettingsRefundPolicySource(Settings, new SettingScopeContext(BranchUid, RegisterUid, null));

    /// <summary>Saves the edited policy — guarded and audited, persisted through the governed settings chain.</summary>
    public SaveRefundPolicyOperation SaveRefundPolicy => saveRefundPolicy ??= new SaveRefundPolicyOperation(
        Settings,
        new SqliteRefundPolicyStore(writer, Clock, clockConfidence, DeviceOrdinal),
        RefundPolicySource,
        Audit,
        BranchUid,
        RegisterUid,
        new BranchRoleSource(token => BranchRole.CurrentAsync(token)));

    /// <summary>The registered phone of a sale's named customer — empty when none.</summary>
    public string CustomerPhoneOf(Guid customerUid)
    {
        // An empty customer id means the sale had no named customer, so no lookup is attempted.
        if (customerUid == Guid.Empty) return string.Empty;
        var customer = Customers.Find(customerUid);
        return customer?.PrimaryPhone?.Typed ?? string.Empty;
    }

    /// <summary>
    /// Opens a return for correction: reasons first, then — with the cart and the return flow confirmed
    /// free — the original copy read for the lines and the prefilled edit, opened at the review step exactly as
    /// an ordinary return flow is. Every refusal leaves the counter untouched.
    /// </summary>
    private async Task<ReturnCorrectionStart> BeginReturnCorrectionAsync(UserActor actor, Guid returnUid, string reason, CancellationToken cancellationToken)
    {
        if (Returns.CorrectReturn is not { } correct) return new ReturnCorrectionStart(ReturnCorrectionStartKind.Failed);
        CurrentSalesScreen();
        if (salesCart is not { } cart || salesScreen is not { } screen || salesLineEditors is not { } editors) return new ReturnCorrectionStart(ReturnCorrectionStartKind.Failed);
        // A correction reuses the live cart and return flow, so it is refused while either holds
        // work. That way an unfinished sale or return is never overwritten.
        if (!cart.IsEmpty || screen.ReturnFlow is not null) return new ReturnCorrectionStart(ReturnCorrectionStartKind.CartNotEmpty);
        var opened = await correct.InvokeAsync(actor, new ReturnCorrectionRequest(returnUid, reason), cancellationToken).ConfigureAwait(true);
        // The guard's verdict is checked first. The correction's own verdict is only read once the
        // guard has allowed the call, and it is passed back so the page can explain the refusal.
        if (opened.Verdict != GuardVerdict.Executed) return new ReturnCorrectionStart(ReturnCorrectionStartKind.Denied);
        if (opened.Result.Verdict != ReturnCorrectionVerdict.Ready || opened.Result.Original is not { } original) return new ReturnCorrectionStart(ReturnCorrectionStartKind.Declined, opened.Result.Verdict);
        // A correction starts with no cart item names, because the cart was just confirmed empty.
        var flow = NewReturnFlow(screen, cart, editors, []);
        flow.BeginCorrection(original.Uid, original.BusinessNumber, reason);
        screen.OpenReturnFlow(flow);
        await ReturnCorrectLast(original.SaleUid, flow).ConfigureAwait(true);
        // The correction only proceeds if loading the original sale left the flow at its select
        // step. Any other state means the lines could not be loaded, so the flow is closed again
        // and the counter is left as it was.
        if (!flow.IsSelectStep)
        {
            screen.CloseReturnFlow(true);
            return new ReturnCorrectionStart(ReturnCorrectionStartKind.Failed);
        }
        ComposeShell().NavigateTo(NavigationDestination.Sales);
        return new ReturnCorrectionStart(ReturnCorrectionStartKind.Opened);
    }

    public ReturnListQuery ReturnList { get; }
    public ReturnDetailQuery ReturnDetails { get; }

    /// <summary>Wires the Returns history export.</summary>
    private void AttachReturnHistoryExport(ReturnsHistoryViewModel model)
    {
        model.AttachExport(HistoryExporter());
    }

    /// <summary>Wires the page-level Download invoice action — the return's readable record re-rendered as a PDF through the invoice composer; a vanished record or a guard refusal reads as NotAvailable, a remote record as Elsewhere.</summary>
    private void AttachReturnHistoryInvoice(ReturnsHistoryViewModel model)
    {
        model.AttachInvoice(async (actor, uid, token) =>
        {
            // The detail only counts when the guard allowed the read and a row came back. Anything
            // else collapses to null.
            var detail = (await ReturnDetails.InvokeAsync(actor, uid, token).ConfigureAwait(true)) is { Verdict: GuardVerdict.Executed, Result: { } row }
                ? row : null;
            if (detail is null) return new SaleInvoiceOutcome(SaleInvoiceKind.Refused, null, "", 0);
            var copy = await Reprinting.TakeDocumentCopyAsync(actor, HistoryReturnReceipt(detail), token).ConfigureAwait(true);
            // A refused copy reads as Refused, one past the allowed copies as NeedsApproval.
            if (copy.Verdict == ReprintVerdict.PermissionDenied) return new SaleInvoiceOutcome(SaleInvoiceKind.Refused, null, "", 0);
            if (copy.Verdict == ReprintVerdict.ExcessAuthorisationRequired) return new SaleInvoiceOutcome(SaleInvoiceKind.NeedsApproval, null, "", 0);
            if (copy.Document is not { } document || copy.Marker is not { } invoiceMarker) return new SaleInvoiceOutcome(SaleInvoiceKind.Failed, null, "", 0);
            // The invoice footer joins the copy marker's banner and attribution. The file name is
            // then the invoice title plus the return's business number.
            var invoice = ComposeInvoice(new SettingScopeContext(BranchUid, RegisterUid, null), document, invoiceMarker.BannerText + "  ·  " + invoiceMarker.AttributionText);
            var rendered = PdfInvoiceRenderer.Render(invoice);
            return new SaleInvoiceOutcome(SaleInvoiceKind.Produced, rendered.Payload, invoice.Title + " " + document.BusinessNumber + ".pdf", copy.CopyNumber);
        });
    }

    /// <summary>
    /// The returns history page: customer lookup, reprint, correction, void, export and invoice wired in,
    /// a pending drill range or deep-linked return applied, and a sale opened from a row shown through the
    /// Sales history detail.
    /// </summary>
    private ReturnsHistoryView ComposeReturnHistory()
    {
        var lookups = new ReturnHistoryLookups(
            term => [.. Customers.List(term, includeArchived: true, limit: 20).Where(customer => !customer.IsWalkIn).Select(customer => new PickerOption(customer.Uid, customer.Name, customer.PrimaryPhone?.Typed ?? string.Empty))],
            ReturnHistoryNamesNow);
        var view = new ReturnsHistoryViewModel(ReturnList, ReturnDetails, InterfaceLanguages, FormatterNow(),
            () => Permissions.UserUid is { } actorUid ? Permissions.BeginActionAs() : null,
            () => BusinessCalendar().DayOf(Clock.Effective),
            FirstDayOfWeek,
            () => saleHistoryWindow?.EarliestBusinessDay(),
            lookups);
        // A return's receipt is reprinted from its loaded record (ApplicationHost.StaffPayAndReprint.cs).
        view.AttachReprint(ReprintHistorySaleAsync);
        view.AttachCorrect((actor, uid, reason, token) => BeginReturnCorrectionAsync(actor, uid, reason, token));
        view.AttachVoid((actor, uid, reason, token) => VoidReturnFromHistoryAsync(actor, uid, reason, token));
        AttachReturnHistoryExport(view);
        AttachReturnHistoryInvoice(view);
        // A drill range is only applied when the page is not limited. A limited view keeps its own
        // range, and the drill is consumed either way.
        if (TakeOrdersDrill(OrdersDrillTarget.Returns) is { } drill && !view.IsLimited) view.Duration.SelectRange(drill.Range);
        // Opening the deep-linked return is fire-and-forget, so the view is returned without
        // waiting for the detail to load.
        if (TakePendingReturn() is { } returnUid) _ = view.OpenAsync(returnUid);
        // A sale whose detail does not open yields no view.
        return new ReturnsHistoryView(view, async uid =>
        {
            var sale = ComposeSalesHistory();
            var model = (SalesHistoryViewModel)sale.DataContext!;
            await model.OpenAsync(uid).ConfigureAwait(true);
            // The sale view is only returned when its detail actually opened. Otherwise its model
            // is disposed here, because no caller will own it.
            if (model.IsDetailOpen) return sale;
            model.Dispose();
            return null;
        });
    }

    /// <summary>
    /// Voids a return from the history page through the guarded Void command; every outcome is a typed
    /// result the page turns into copy.
    /// </summary>
    private async Task<ReturnVoidResult> VoidReturnFromHistoryAsync(UserActor actor, Guid returnUid, string reason, CancellationToken cancellationToken)
    {
        // When the void command is not available, the kind carries the meaning. The verdict is
        // just a placeholder the page does not read for this kind.
        if (Returns.VoidReturn is not { } operation) return new ReturnVoidResult(ReturnVoidKind.Failed);
        // The operation runs off the UI thread.
        return await Task.Run(async () =>
        {
            var outcome = await operation.InvokeAsync(actor, new ReturnVoidRequest(returnUid, reason), cancellationToken);
            // A guard refusal is reported as Unavailable. Refusal details are only carried for the
            // command's own refusal.
            if (outcome.Verdict != GuardVerdict.Executed) return new ReturnVoidResult(ReturnVoidKind.Denied);
            var result = outcome.Result;
            return result.Verdict == ReturnVoidVerdict.Voided
                ? new ReturnVoidResult(ReturnVoidKind.Voided, result.Verdict)
                : new ReturnVoidResult(ReturnVoidKind.Declined, result.Verdict, result.Detail, result.Available);
        }, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>The history row's return reshaped as a finalised document-copy receipt, with its cashier and void state.</summary>
    private FinalisedDocumentReceipt HistoryReturnReceipt(ReturnHistoryDetail detail) => ReturnReceiptOf(detail.Document, detail.Header.Settlement,
            BusinessCalendar().TimeZone.ToBusinessLocal(detail.Header.OccurredAtUtc), "") with
    { CashierDisplayName = DisplayNameOf(detail.Header.UserUid), IsVoided = detail.Header.IsVoided };

    /// <summary>The deep-link into one return's record — remembers the return and opens Returns History, which consumes it once. False when navigation is refused.</summary>
    internal bool RouteToReturn(Guid returnUid)
    {
        // The pending return is set before navigating because composing the history page consumes
        // it during navigation. It is cleared again on refusal, so a later, unrelated visit does
        // not open it.
        pendingReturnUid = returnUid;
        if (ComposeShell().NavigateTo(NavigationDestination.Returns)) return true;
        pendingReturnUid = null;
        return false;
    }

    /// <summary>The names a kept return receipt is re-rendered with: the staff, and the location, register and branch names.</summary>
    private ReturnHistoryNames ReturnHistoryNamesNow() => new(
        [.. Users.List().Select(user => new PickerOption(user.Uid, DisplayNameOf(user.Uid), string.Empty))],
        LocationName,
        RegisterName,
        branchUid => Branches.Find(branchUid)?.Name ?? string.Empty);

    /// <summary>
    /// This is a take-once read: the first caller gets the return and every later call gets null
    /// until a new deep link is routed.
    /// </summary>
    private Guid? TakePendingReturn()
    {
        var pending = pendingReturnUid;
        pendingReturnUid = null;
        return pending;
    }

    /// <summary>Opens the return flow on the sales screen with the cart's item names, unless a correction is in progress.</summary>
    private void OpenReturnFlow(SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        // While a correction holds the counter, a plain return flow is not opened over it.
        if (correctionInProgress is not null) return;
        var names = Array.AsReadOnly(cart.Lines.Select(line => line.ProductName).ToArray());
        var flow = NewReturnFlow(screen, cart, editors, names);
        screen.OpenReturnFlow(flow);
        flow.SearchNow();
    }

    private ReturnFlowViewModel NewReturnFlow(SalesViewModel screen, SalesCart cart, CartLineEditors editors,
        IReadOnlyList<string> cartItemNames)
    {
        // The actions close over the flow before it exists. They only run after the constructor
        // below has assigned it, which is why they can dereference it with the null-forgiving
        // operator.
        ReturnFlowViewModel? flow = null;
        var actions = new ReturnFlowActions
        {
            Search = (mode, term) => FindReturnSalesAsync(flow!, term, mode),
            Open = uid => ReturnCorrectLast(uid, flow!),
            Refund = request => CommitReturnAsync(request, flow!, screen),
            SettleDifference = () => SettleExchangeDifferenceAsync(screen, flow!, cart, editors),
            SettleExchange = request => CommitExchangeRefundAsync(screen, flow!, cart, request),
            UnitShortName = UnitAbbreviationFor,
            PickCreditCustomer = pick => OpenCounterCustomerPicker(screen, pick),
            ShopCountry = () => TalroVia.Core.Localisation.CountryPresets.Shipped.Find(BusinessCountryOf())?.Name ?? string.Empty,
            NoReceiptItems = NoReceiptItemActions(screen, () => flow),
            NoReceiptOffered = CanOfferNoReceipt,
            NoReceiptReview = (request, exchange) => ReviewNoReceiptReturnAsync(request, flow!, exchange, screen),
            NoReceiptConfirm = request => ConfirmNoReceiptReturnAsync(screen, flow!, cart, request),
        };
        flow = new ReturnFlowViewModel(InterfaceLanguages, FormatterNow(), actions, cartItemNames,
            ReturnReasons(), BaseCurrency, screen.ScanInput) { CreditCustomerKeystroke = screen.CustomerKeystroke };
        return flow;
    }

    private IReadOnlyList<SaleReturnReason> ReturnReasons() =>
        TalroVia.Domain.Sales.SaleReturnReasons.Parse(SaleReturnReasons());

    private async Task ShowSalesAsync(ReturnFlowViewModel flow, UserActor actor, SaleSearch request, string term)
    {
        var outcome = await SaleSearch.InvokeAsync(actor, request, CancellationToken.None).ConfigureAwait(true);
        // A search the guard refused carries no result, so the refusal is reported instead.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            flow.ReportSearchRefusal(SalesReturnStringKeys.NotPermitted);
            return;
        }
        var result = outcome.Result;
        // A search reaching past the retained history is refused with its typed reason.
        if (result.OutsideHistoryWindow)
        {
            flow.ReportSearchRefusal(SalesReturnStringKeys.OutsideHistoryWindow);
            return;
        }
        // A null match list is shown as empty rather than skipped, so earlier results are cleared.
        flow.ShowMatches(result.Matches ?? [], result.NarrowedToOwn, term);
    }

    /// <summary>
    /// Commits an exchange whose new lines cost no more than the return's credit: the exchange is planned with
    /// the refund the flow chose, a sale past its return window is authorised first, and the plan is then
    /// settled like any other exchange. A refusal is reported on the flow.
    /// </summary>
    private async Task CommitExchangeRefundAsync(SalesViewModel screen, ReturnFlowViewModel flow, SalesCart cart, ReturnRefundRequest request)
    {
        var actor = Permissions.BeginActionAs();
        var exchange = new NewExchange(request.SaleUid, request.Lines, request.Reason, cart.Totals.Total, null, request.Mode)
        {
            RefundMethodUid = request.MethodUid,
            StoreCreditExpiry = request.Expiry,
            StoreCreditCustomerUid = request.CreditCustomerUid,
            WindowApprovedBy = flow.WindowApprover,
        };
        var planned = await Returns.PlanExchange.InvokeAsync(actor, exchange, CancellationToken.None).ConfigureAwait(true);
        if (planned.Verdict == GuardVerdict.Executed
            && planned.Result.Verdict == ReturnVerdict.NeedsWindowApproval
            && planned.Result.Window is { } window
            && await AcquireReturnWindowApprovalAsync(actor, screen, flow, window).ConfigureAwait(true) is { } approver)
        {
            planned = await Returns.PlanExchange
                .InvokeAsync(actor, exchange with { WindowApprovedBy = approver }, CancellationToken.None).ConfigureAwait(true);
        }

        if (planned.Verdict != GuardVerdict.Executed || planned.Result.Verdict != ReturnVerdict.Recorded || planned.Result.Plan is not { } plan)
        {
            flow.ReportRefusal(planned.Verdict, planned.Result.Verdict, planned.Result.RemainingOnLine, planned.Result.DrawerHolds);
            screen.Refresh();
            return;
        }

        await HandleExchange(flow, cart, screen, actor, plan).ConfigureAwait(true);
    }

    private async Task SettleExchangeDifferenceAsync(SalesViewModel screen, ReturnFlowViewModel flow, SalesCart cart, CartLineEditors editors)
    {
        // An empty cart means a plain return: the whole credit is refunded, nothing is charged and
        // no new lines are counted.
        if (cart.IsEmpty)
        {
            // A full return with nothing new to buy: the review shows the credit and takes no tender.
            flow.ShowSettlement(false, flow.ReturnCredit, Money.Zero(BaseCurrency), 0);
            return;
        }
        // The difference is what the customer still owes: new cart total minus the credit from the
        // returned lines. For example, a cart of 30.00 against a credit of 45.00 gives −15.00, a
        // net refund of 15.00.
        var difference = cart.Totals.Total - flow.ReturnCredit;
        // Zero and negative take the same path, so an exactly even exchange shows a settlement
        // with nothing refunded and never opens the tender.
        if (difference.ScaledUnits <= 0)
        {
            // Net-neutral or net-refund exchange — the refund owed is shown on the flow.
            flow.ShowSettlement(true, -difference, cart.Totals.Total, cart.Lines.Count);
            return;
        }
        // Positive total due: the ordinary tender takes the new money.
        await OpenPaymentAsync(screen, cart, editors, Guid.Empty).ConfigureAwait(true);
    }
}
