/*
 * Runs three register operations for the host: taking back goods without a receipt, connecting to
 * the branch coordinator, and discarding a held order. The no-receipt return sends the same
 * request to the return service up to three times. After each approval it gets back, it adds the
 * approver's id and submits again. Every refusal goes to the return flow view model, and a
 * recorded return goes to the completion screen. Connecting needs the branch channel to be open
 * already and the host not disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Takes back goods that came in without a receipt. An exchange is
    /// planned and committed as one step. A plain return may first need
    /// an approver, then a refund authorisation, before it completes.
    /// </summary>
    private async Task ConfirmNoReceiptReturnAsync(
        SalesViewModel screen, ReturnFlowViewModel flow, SalesCart cart,
        NoReceiptConfirmRequest ask)
    {
        // One actor is captured here and reused for every submission below, so each retry runs
        // under the same action.
        UserActor actor = Permissions.BeginActionAs();
        if (ask.IsExchange)
        {
            // An exchange is planned against the cart total; a null plan ends the call without
            // handling any exchange.
            ExchangeReturn? plan = await PlanTotalSwapAsync(
                screen, actor, flow, cart.Totals.Total, ask).ConfigureAwait(true);
            if (plan is not null)
            {
                await HandleExchange(flow, cart, screen, actor, plan)
                    .ConfigureAwait(true);
            }
            return;
        }

        NoInvoiceReturn request = NoReceiptAsk(ask.Request, ask.ApprovedBy, ask.Mode, ask.Expiry);
        GuardedOutcome<ReturnOutcome> outcome = await Returns.TakeWithoutInvoice
            .InvokeAsync(actor, request, CancellationToken.None).ConfigureAwait(true);

        // The approver step runs only when the guard executed, the service asks for approval, and
        // it supplied the no-receipt facts to show the approver.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == ReturnVerdict.NoReceiptNeedsApproval
            && outcome.Result.NoReceipt is { } facts)
        {
            Guid? approver = await AskNoReceiptApproverAsync(screen, actor, ask.Request, facts)
                .ConfigureAwait(true);
            if (approver is not { } approvedBy)
            {
                // No line applies here, so the line index is -1 and the drawer amount is zero in
                // the base currency.
                flow.ReportNoReceiptRefusal(outcome.Verdict, outcome.Result.Verdict, -1,
                    default, default, Money.Zero(BaseCurrency));
                return;
            }

            flow.RecordNoReceiptApprover(approvedBy, DisplayNameOf(approvedBy));
            // The with expression copies the request with the approver set, and the copy is
            // submitted again.
            request = request with { ApprovedBy = approvedBy };
            outcome = await Returns.TakeWithoutInvoice
                .InvokeAsync(actor, request, CancellationToken.None).ConfigureAwait(true);
        }

        // This also checks the outcome of the approval retry, so one return can need a second,
        // refund-level approval.
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict == ReturnVerdict.RefundNeedsApproval)
        {
            Guid? authoriser = await AuthoriseRefundAsync(screen, actor,
                FirstReasonOf(ask.Request), outcome.Result.RefundCash).ConfigureAwait(true);
            if (authoriser is not { } authorisedBy)
            {
                flow.ReportNoReceiptRefusal(outcome.Verdict, outcome.Result.Verdict, -1,
                    default, outcome.Result.RemainingOnLine, outcome.Result.DrawerHolds);
                return;
            }

            // The same ApprovedBy field is overwritten with the refund authoriser, so the
            // completion screen later names the authoriser, not the earlier approver.
            request = request with { ApprovedBy = authorisedBy };
            outcome = await Returns.TakeWithoutInvoice
                .InvokeAsync(actor, request, CancellationToken.None).ConfigureAwait(true);
        }

        // Any verdict other than Recorded, or a completed result without a document, ends here as
        // a refusal, including a retry that is refused again.
        if (outcome.Verdict != GuardVerdict.Executed
            || outcome.Result.Verdict != ReturnVerdict.Recorded
            || outcome.Result.Document is not { } document)
        {
            flow.ReportNoReceiptRefusal(outcome.Verdict, outcome.Result.Verdict,
                outcome.Result.LineIndex, outcome.Result.TodaysPrice,
                outcome.Result.RemainingOnLine, outcome.Result.DrawerHolds);
            return;
        }

        // The approver's display name is shown only when the final request carries one; otherwise
        // it is empty.
        ShowReturnCompletion(screen, document, string.Empty,
            request.ApprovedBy is { } by ? DisplayNameOf(by) : string.Empty);
    }

    /// <summary>
    /// Opens a connection to the branch coordinator at the given address
    /// over the already open branch channel.
    /// </summary>
    private async Task<PeerConnection> ConnectToCoordinatorAsync(
        string address, CancellationToken cancellationToken)
    {
        // Disposal is checked first, before the channel is used or any await runs.
        ObjectDisposedException.ThrowIf(disposed, this);
        BranchChannel channel = branchChannel
            ?? throw new InvalidOperationException("The branch channel is not open.");

        // The branch id is fetched before the address is parsed, so a bad address is reported only
        // after that lookup.
        Guid branchUid = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
        if (!NetworkAddress.TryParse(address, out NetworkEndpoint? parsed)
            || parsed is not { } endpoint)
        {
            throw new InvalidOperationException("The coordinator's address cannot be parsed.");
        }

        ChannelOutcome? outcome = await channel
            .ConnectAsync(endpoint, branchUid, IsDeviceRevoked, cancellationToken)
            .ConfigureAwait(false);
        // A null outcome and an outcome without a connection both end in the same exception.
        return outcome?.Connection
            ?? throw new InvalidOperationException("The coordinator could not be reached.");
    }

    /// <summary>
    /// Discards a held order and refreshes the register's held count.
    /// </summary>
    private async Task DiscardHeldOrderAsync(SalesViewModel screen, Guid uid, string reason)
    {
        GuardedOutcome<HeldOrderOutcome> outcome = await HeldOrders.Discard
            .InvokeAsync(Permissions.BeginActionAs(), new DiscardHeldOrder(uid, reason),
                CancellationToken.None)
            .ConfigureAwait(true);

        // When the guard did not execute, the result's verdict is not used and Unknown is
        // reported.
        screen.ReportDiscard(outcome.Verdict != GuardVerdict.Executed
            ? HeldOrderVerdict.Unknown
            : outcome.Result.Verdict);
        // Without a register id, the count is taken for the store's NoRegister key.
        screen.RefreshHeldCount(
            HeldOrderStore.Count(RegisterUid ?? SqliteCartStateStore.NoRegister));
    }
}
