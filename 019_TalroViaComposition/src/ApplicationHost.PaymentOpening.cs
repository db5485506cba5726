using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Payments;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private async Task OpenPaymentAsync(
        SalesViewModel screen,
        SalesCart cart,
        CartLineEditors editors,
        Guid preferredMethodUid)
    {
        var blocked = PaymentBlockedReason();
        if (blocked is not null) { Notifier.Danger(blocked); return; }
        CreditApproval? granted = null;
        // One actor is taken for the whole payment. It is used to open payment, to check the
        // credit permission and to approve credit.
        var actor = Permissions.BeginActionAs();
        var exchange = (ExchangeReturn?)null;
        if (screen.ReturnFlow is { IsExchangeStep: true } flow)
        {
            exchange = await PlanExchangeForTenderAsync(screen, flow, cart);
            // A null plan means the settlement was shown or the return was refused, so no payment
            // screen opens.
            if (exchange is null) return;
        }
        PaymentViewModel? tenderModel = null;
        var opened = await PaymentOpen.InvokeAsync(actor, new OpenPaymentRequest(
            cart.Totals,
            preferredMethodUid == Guid.Empty ? null : preferredMethodUid)
        {
            StoreCreditBalance = StoreCredits.BalanceOf(cart.CustomerUid),
            HasCustomer = cart.CustomerUid != Guid.Empty,
            AcceptsVouchers = GivesStoreCredit(),
        });
        // A guarded open that is not allowed says so.
        if (opened.Verdict != GuardVerdict.Executed) { Notifier.Danger(InterfaceLanguages.Text(PaymentStringKeys.RefusedNotPermitted)); return; }
        var outcome = opened.Result;
        if (outcome.Outcome != PaymentOpenOutcome.Opened)
        {
            screen.ShowPaymentRefusal(opened.Result);
            return;
        }
        // An Opened outcome carries a session.
        var session = outcome.Session!;
        Func<PaymentViewModel, Task>? afterTenderScreenCreated = null;
        // This may set a hook that runs once the payment screen exists, before the screen is
        // shown.
        ComposeTradeInTender(screen, cart, session, ref afterTenderScreenCreated);
        // The exchange's settlement line goes on the session before the
        // payment screen is built, so its totals read the settle-up.
        if (exchange is not null)
            session.ApplyCredit(ExchangeCredit.MethodUid, ExchangeCreditName(),
                ExchangeCredit.Class, ExchangeCredit.AccountCode, exchange.AppliedToSale);
        var confirmation = new SaleConfirmation(Checkout);
        // The scope carries this payment's state: the completion callback reads its credit grant
        // and exchange when it runs, so an approval granted on the screen reaches the sale.
        var scope = new TenderScope
        {
            host = this,
            confirmation = confirmation,
            cart = cart,
            actor = actor,
            granted = granted,
            exchange = exchange!,
            session = session,
            screen = screen,
            editors = editors,
        };
        var payment = new PaymentViewModel(
            InterfaceLanguages,
            FormatterNow(),
            session,
            // A walk-in after a finished sale has no name on the cart; the link then reads walk-in,
            // as the sales screen's own customer line does.
            cart.CustomerDisplayName.Length > 0 ? cart.CustomerDisplayName : screen.Localiser.Text(StringKeys.SalesCustomerWalkin),
            SalesText.Chord(InterfaceLanguages, screen.ChordFor(SalesCommand.ConfirmPayment)),
            scope.ConfirmSaleAsync,
            scope.AbandonTender,
            new CreditSaleContext(
                cart.CustomerUid,
                actor.Permissions.Has(TalroVia.Application.Security.Permissions.SalesCredit),
                session.AvailableMethods.Any(method =>
                    method.BehaviourClass == PaymentBehaviourClass.Credit))
            {
                Evaluate = cart.CustomerUid == Guid.Empty ? null : scope.EvaluateCredit,
                ApproveCredit = cart.CustomerUid == Guid.Empty
                    ? null
                    : (total, verdict, prompt, ct) => scope.ApproveCreditAsync(total, verdict, prompt ?? string.Empty, ct),
            },
            cart.DiscountSplit().Item2,
            // The picker attaches the customer to this sale; the sales screen then replaces the
            // tender when the customer changed.
            () =>
            {
                OpenCounterCustomerPicker(screen);
                return Task.CompletedTask;
            })
        {
            ConfirmChordText = SalesText.Chord(InterfaceLanguages, screen.ChordFor(SalesCommand.FinishSale)),
            VoucherLookup = GivesStoreCredit() ? ScanTenderVoucher : null,
            CustomerSelectable = screen.Toolbar.Any(button => button.Command == SalesCommand.SelectCustomer),
            CustomerKeystroke = screen.CustomerKeystroke,
            CustomerNote = screen.CustomerNote,
            IsCustomerCreditBlocked = screen.IsCustomerCreditBlocked,
            // A different customer before any tender is taken opens a fresh tender for them.
            CustomerChanged = () => OpenPaymentAsync(screen, cart, editors, preferredMethodUid),
            // A bill discount standing on the sale can be taken off from the payment.
            RemoveBillDiscount = cart.DiscountSplit().Item2.IsZero ? null : scope.RemoveInvoiceDiscountAsync,
        };
        if (afterTenderScreenCreated is not null)
            await afterTenderScreenCreated(payment);
        // The customer-select callback captures this variable and sees null until this point, so
        // it only gets the screen after the trade-in hook has run.
        tenderModel = payment;
        scope.tenderModel = payment;
        AttachCustomerDisplayToPayment(payment, session, screen);
        screen.OpenPayment(payment);
    }

    /// <summary>
    /// Plans the exchange a sale settles against. A no-receipt return plans
    /// through its own path; otherwise a sale that owes nothing shows its
    /// settlement instead, and a return outside its window asks for an
    /// approver before planning again.
    /// </summary>
    private async Task<ExchangeReturn?> PlanExchangeForTenderAsync(
        SalesViewModel screen,
        ReturnFlowViewModel flow,
        SalesCart cart)
    {
        if (flow.IsNoReceipt)
            return await PlanNoReceiptExchangeForTenderAsync(screen, flow, cart).ConfigureAwait(true);
        // For example, a total of 50.00 against 80.00 of return credit gives owed = -30.00, and
        // the settlement shows 30.00 due back. An empty cart shows the whole return credit
        // instead.
        var owed = cart.Totals.Total - flow.ReturnCredit;
        if (owed.ScaledUnits <= 0 || cart.IsEmpty)
        {
            flow.ShowSettlement(
                !cart.IsEmpty,
                cart.IsEmpty ? flow.ReturnCredit : -owed,
                cart.Totals.Total,
                cart.Lines.Count);
            return null;
        }
        var request = flow.CurrentRequest();
        // Without a current request there is nothing to plan, so the exchange is abandoned and the cashier told why.
        if (request is null) { Notifier.Danger(InterfaceLanguages.Text(SalesReturnStringKeys.NothingSelected)); return null; }
        await DefaultSalespersonFrom(cart, request.SaleUid).ConfigureAwait(true);
        var actor = Permissions.BeginActionAs();
        var exchange = new NewExchange(
            request.SaleUid,
            request.Lines,
            request.Reason,
            cart.Totals.Total,
            null,
            RefundMode.Cash)
        {
            WindowApprovedBy = flow.WindowApprover,
        };
        var planned = await Returns.PlanExchange
            .InvokeAsync(actor, exchange, CancellationToken.None).ConfigureAwait(true);
        // Only an out-of-window result that carries its window asks for an approver. Every other
        // refusal goes straight to the check below.
        if (planned.Verdict == GuardVerdict.Executed
            && planned.Result.Verdict == ReturnVerdict.NeedsWindowApproval
            && planned.Result.Window is { } window)
        {
            var approver = await AcquireReturnWindowApprovalAsync(actor, screen, flow, window).ConfigureAwait(true);
            // If no approver is given, the first plan's refusal is reported.
            if (approver is null)
            {
                flow.ReportRefusal(
                    planned.Verdict,
                    planned.Result.Verdict,
                    planned.Result.RemainingOnLine,
                    planned.Result.DrawerHolds);
                screen.Refresh();
                return null;
            }
            // The replan keeps every field of the first request and only adds the approver. A
            // second out-of-window result is not prompted again and is refused by the check below.
            planned = await Returns.PlanExchange
                .InvokeAsync(actor, exchange with { WindowApprovedBy = approver }, CancellationToken.None)
                .ConfigureAwait(true);
        }
        // This check covers both the first plan and the replan.
        if (planned.Verdict != GuardVerdict.Executed
            || planned.Result.Verdict != ReturnVerdict.Recorded
            || planned.Result.Plan is null)
        {
            flow.ReportRefusal(
                planned.Verdict,
                planned.Result.Verdict,
                planned.Result.RemainingOnLine,
                planned.Result.DrawerHolds);
            screen.Refresh();
            return null;
        }
        return planned.Result.Plan;
    }
}
