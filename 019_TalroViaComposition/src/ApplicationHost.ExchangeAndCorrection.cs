/*
 * Finishes two return-flow branches: an exchange, where returned goods pay toward a replacement
 * sale, and a correction, which replaces an earlier return. The exchange path opens a payment
 * session for the cart totals, applies the plan's credit, confirms tenders, activates the
 * replacement sale through SaleConfirmation, then shows the saved return document. The correction
 * path calls the CorrectReturn operation and retries it once with an approver when the refund
 * needs approval. Failures are reported on the flow through ShowNotice or ReportRefusal, and the
 * method stops there.
 */
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Payments;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Licensing;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    async System.Threading.Tasks.Task HandleExchange(ReturnFlowViewModel flow, SalesCart cart, SalesViewModel screen, UserActor actor, ExchangeReturn plan)
    {
        var payment = await PaymentOpen.InvokeAsync(actor, new OpenPaymentRequest(cart.Totals), CancellationToken.None).ConfigureAwait(true);
        // A verdict other than Executed means the guard did not run the open. The payment result
        // is not read in that case, and a generic not-permitted notice is shown.
        if (payment.Verdict != GuardVerdict.Executed)
        {
            flow.ShowNotice(InterfaceLanguages.Text(SalesReturnStringKeys.NotPermitted), error: true);
            return;
        }
        // The refusal text is picked per outcome, and its discrepancy placeholder is filled with
        // the formatted discrepancy amount.
        if (payment.Result.Outcome != PaymentOpenOutcome.Opened || payment.Result.Session is null)
        {
            flow.ShowNotice(InterfaceLanguages.Text(PaymentStringKeys.Refusal(payment.Result.Outcome),
                new Dictionary<string, string>(StringComparer.Ordinal) { ["discrepancy"] = SalesText.Amount(FormatterNow(), payment.Result.Discrepancy) }), error: true);
            return;
        }

        // Exchange credit is applied as its own credit for the amount of the plan that goes to the
        // sale, before confirming, so that the confirmed tenders include it.
        payment.Result.Session.ApplyCredit(ExchangeCredit.MethodUid, ExchangeCreditName(), ExchangeCredit.Class, ExchangeCredit.AccountCode, plan.AppliedToSale);
        // A null tender list means confirmation failed. The already opened session is abandoned
        // before the notice.
        var tenders = payment.Result.Session.Confirm("", Guid.Empty);
        if (tenders is null)
        {
            PaymentCancellation.Abandon(payment.Result.Session);
            flow.ShowNotice(InterfaceLanguages.Text(FinalisationStringKeys.RefusedExchangeUnavailable), error: true);
            return;
        }
        // The sale draft is built from the cart and the confirmed tenders, with Exchange set to
        // the plan so the sale records the exchange.
        var replacement = DraftOf(cart, tenders, actor.UserUid) with { Exchange = plan };
        var activation = await new SaleConfirmation(Checkout).ActivateAsync(replacement, cart, actor).ConfigureAwait(true);
        // Success needs both Accepted and a completion whose IsCompleted is true. A completion
        // that exists but is not completed shows its own finalisation text; with no completion at
        // all, the generic notice is shown.
        if (!activation.Accepted || activation.Completion is not { IsCompleted: true } sale)
        {
            flow.ShowNotice(activation.Completion is { } denied ? SaleFinalisationText.Render(InterfaceLanguages, denied.Finalisation) : InterfaceLanguages.Text(SalesReturnStringKeys.NotPermitted), error: true);
            return;
        }
        screen.ResetCustomerAfterSale(sale);
        // The return is looked up by the plan's document uid. If it is not found, the return flow
        // is closed instead of showing completion.
        var saved = ReturnDocuments.Find(plan.Document.Uid);
        if (saved is null) { screen.CloseReturnFlow(true); return; }
        ShowReturnCompletion(screen, saved, sale.Finalisation.BusinessNumber, flow.ApprovedByName);
    }

    async System.Threading.Tasks.Task HandleCorrectionAsync(ReturnFlowViewModel flow, SalesViewModel screen, UserActor actor, NewReturn replacement)
    {
        var correct = Returns.CorrectReturn;
        // Without a CorrectReturn operation, nothing is sent and the generic failure notice is
        // shown.
        if (correct is null) { flow.ShowNotice(InterfaceLanguages.Text(ReturnCorrectionStringKeys.Failed), error: true); return; }

        var request = new ReturnCorrectionRequest(flow.CorrectingReturnUid, flow.CorrectionReason, replacement);
        var outcome = await correct.InvokeAsync(actor, request, CancellationToken.None).ConfigureAwait(true);
        // Only an executed call refused with RefundNeedsApproval asks for authorisation, and it
        // asks for the amount in RefundCash.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == ReturnCorrectionVerdict.ReturnRefused && outcome.Result.Return.Verdict == ReturnVerdict.RefundNeedsApproval)
        {
            var approver = await AuthoriseRefundAsync(screen, actor, replacement.Reason, outcome.Result.Return.RefundCash).ConfigureAwait(true);
            // When no approver is given, the first refusal is reported with its remaining line
            // amounts and drawer holds.
            if (approver is not { } approved) { flow.ReportRefusal(outcome.Verdict, outcome.Result.Return.Verdict, outcome.Result.Return.RemainingOnLine, outcome.Result.Return.DrawerHolds); return; }
            // The same request is sent again with only the replacement changed, so the
            // corrected return's uid and reason stay as first given.
            request = request with { Replacement = replacement with { ApprovedBy = approved } };
            outcome = await correct.InvokeAsync(actor, request, CancellationToken.None).ConfigureAwait(true);
        }
        // A guard refusal has no return result to show, so the default return verdict and zero in
        // the base currency are passed.
        if (outcome.Verdict != GuardVerdict.Executed) { flow.ReportRefusal(outcome.Verdict, default, default, Money.Zero(BaseCurrency)); return; }
        // A successful correction shows completion with an empty business number and no approver
        // name.
        if (outcome.Result.Verdict == ReturnCorrectionVerdict.Corrected && outcome.Result.Return.Document is { } document) { ShowReturnCompletion(screen, document, string.Empty, ""); return; }
        // A second attempt that still needs approval is reported, not retried again.
        if (outcome.Result.Verdict == ReturnCorrectionVerdict.ReturnRefused && outcome.Result.Return.Verdict == ReturnVerdict.RefundNeedsApproval) { flow.ReportRefusal(outcome.Verdict, outcome.Result.Return.Verdict, outcome.Result.Return.RemainingOnLine, outcome.Result.Return.DrawerHolds); return; }
        // Each remaining verdict maps to its own text. Unlisted cases, such as Corrected without a
        // document or another return refusal, fall to Failed.
        flow.ShowNotice(InterfaceLanguages.Text(outcome.Result.Verdict switch
        {
            ReturnCorrectionVerdict.ReasonRequired => ReturnCorrectionStringKeys.ReasonRequired,
            ReturnCorrectionVerdict.UnknownReturn => ReturnCorrectionStringKeys.UnknownReturn,
            ReturnCorrectionVerdict.AlreadyReplaced => ReturnCorrectionStringKeys.AlreadyReplaced,
            ReturnCorrectionVerdict.AlreadyVoided => ReturnCorrectionStringKeys.AlreadyVoided,
            ReturnCorrectionVerdict.IsExchange => ReturnCorrectionStringKeys.IsExchange,
            ReturnCorrectionVerdict.WithoutInvoice => ReturnCorrectionStringKeys.WithoutInvoice,
            ReturnCorrectionVerdict.IssuedStoreCredit => ReturnCorrectionStringKeys.IssuedStoreCredit,
            ReturnCorrectionVerdict.SessionClosed => ReturnCorrectionStringKeys.SessionClosed,
            ReturnCorrectionVerdict.ReturnNotPermitted => ReturnCorrectionStringKeys.ReturnNotPermitted,
            ReturnCorrectionVerdict.Conflict => ReturnCorrectionStringKeys.Conflict,
            _ => ReturnCorrectionStringKeys.Failed,
        }), error: true);
    }
}
