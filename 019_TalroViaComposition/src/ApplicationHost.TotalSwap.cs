using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Device;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Plans an Exchange without receipt. When the plan lacks the no-receipt
    /// approval, a manager is asked and the plan is made again with their id;
    /// when the refund then exceeds the actor's limit, a refund authoriser is
    /// asked and the plan is made again with theirs. Every refusal is reported
    /// on the return flow and yields null.
    /// </summary>
    private async Task<ExchangeReturn?> PlanTotalSwapAsync(
        SalesViewModel screen,
        UserActor actor,
        ReturnFlowViewModel flow,
        Money replacementTotal,
        NoReceiptConfirmRequest ask)
    {
        NoInvoiceReturn plan = NoReceiptAsk(ask.Request, ask.ApprovedBy, ask.Mode, ask.Expiry);

        // ConfigureAwait(true) keeps the continuation on the UI context, since the flow and screen
        // are touched afterwards.
        GuardedOutcome<ExchangeOutcome> planned =
            await Returns.PlanExchangeWithoutReceipt.InvokeAsync(
                actor,
                new NoReceiptExchange(plan, replacementTotal),
                CancellationToken.None).ConfigureAwait(true);

        if (planned.Verdict == GuardVerdict.Executed
            && planned.Result.Verdict == ReturnVerdict.NoReceiptNeedsApproval
            && planned.Result.NoReceipt is { } facts)
        {
            Guid? approved = await AskNoReceiptApproverAsync(screen, actor, ask.Request, facts).ConfigureAwait(true);

            if (approved is null)
            {
                // Index -1 and default prices are passed because no line caused this refusal; the
                // drawer amount is zero in the base currency.
                flow.ReportNoReceiptRefusal(
                    planned.Verdict, planned.Result.Verdict,
                    -1, default, default, Money.Zero(BaseCurrency));
                screen.Refresh();
                return null;
            }

            Guid managerUid = approved.Value;
            flow.RecordNoReceiptApprover(managerUid, DisplayNameOf(managerUid));

            // The original plan is reused with only ApprovedBy replaced, so the manager's id is
            // carried into the second attempt and all other request facts stay as first built.
            planned = await Returns.PlanExchangeWithoutReceipt.InvokeAsync(
                actor,
                new NoReceiptExchange(plan with { ApprovedBy = managerUid }, replacementTotal),
                CancellationToken.None).ConfigureAwait(true);
        }

        if (planned.Verdict == GuardVerdict.Executed
            && planned.Result.Verdict == ReturnVerdict.RefundNeedsApproval)
        {
            Guid? authorised = await AuthoriseRefundAsync(
                screen, actor,
                FirstReasonOf(ask.Request),
                planned.Result.RefundCash).ConfigureAwait(true);

            if (authorised is null)
            {
                // No screen refresh follows this refusal, unlike the other two refusal paths.
                flow.ReportNoReceiptRefusal(
                    planned.Verdict, planned.Result.Verdict, -1,
                    default, planned.Result.RemainingOnLine, planned.Result.DrawerHolds);
                return null;
            }

            // The authoriser's id overwrites ApprovedBy on the original plan, so this attempt
            // carries the refund authoriser rather than any manager id set in the earlier step.
            planned = await Returns.PlanExchangeWithoutReceipt.InvokeAsync(
                actor,
                new NoReceiptExchange(plan with { ApprovedBy = authorised.Value }, replacementTotal),
                CancellationToken.None).ConfigureAwait(true);
        }

        // A Blocked guard, any verdict but Fulfilled, or a missing plan all end here, including a
        // verdict still unresolved after both approval steps.
        if (planned.Verdict != GuardVerdict.Executed
            || planned.Result.Verdict != ReturnVerdict.Recorded
            || planned.Result.Plan is null)
        {
            flow.ReportNoReceiptRefusal(
                planned.Verdict, planned.Result.Verdict,
                planned.Result.LineIndex, planned.Result.TodaysPrice,
                planned.Result.RemainingOnLine, planned.Result.DrawerHolds);
            screen.Refresh();
            return null;
        }

        return planned.Result.Plan;
    }

    /// <summary>
    /// Connects once to the peer's advertised address and runs the coordinator
    /// claim over that connection with a fresh random challenge bound to the
    /// peer's branch and this device. Returns the claim's verdict; an address
    /// that cannot be parsed or a connection that cannot be opened is Unavailable.
    /// </summary>
    private async Task<CoordinatorClaimVerdict> ClaimCoordinatorAsync(
        DiscoveredPeer peer,
        CancellationToken cancellationToken)
    {
        BranchChannel? channel = branchChannel;
        // A missing branch channel is reported as Unavailable, the same verdict as an address that
        // cannot be parsed.
        if (channel is null
            || !NetworkAddress.TryParse(ReplicationTargets.DialAddress(peer), out NetworkEndpoint? endpoint)
            || endpoint is null)
        {
            return CoordinatorClaimVerdict.Unavailable;
        }

        Guid peerBranch = peer.Advertisement.BranchUid;
        ChannelOutcome? opened = await channel.ConnectAsync(
            endpoint.Value, peerBranch, IsDeviceRevoked, cancellationToken).ConfigureAwait(false);

        PeerConnection? connection = opened?.Connection;
        if (connection is null)
        {
            return CoordinatorClaimVerdict.Unavailable;
        }

        // The connection is disposed when the claim finishes or throws, so every claim is made
        // over a connection of its own.
        await using (connection.ConfigureAwait(false))
        {
            DeviceRecord? self = await ReadSelfDeviceAsync(cancellationToken).ConfigureAwait(false);
            // When no device record is stored, the launch device id is used, and an empty Guid
            // when that is also absent.
            Guid requester = self is null ? (Launch.DeviceUid ?? Guid.Empty) : self.Uid;
            // Thirty-two fresh random bytes make each challenge unique, so a reply recorded for
            // one claim cannot satisfy another.
            CoordinatorClaimChallenge challenge =
                new CoordinatorClaimChallenge(peerBranch, requester, RandomNumberGenerator.GetBytes(32));

            return await ReplicationExchange.ClaimAsync(
                connection,
                challenge,
                await ClaimVerifierAsync(peerBranch, cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
