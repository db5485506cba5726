using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>
/// The composition root: wires every presentation-surface interface to its
/// SQLite store or platform adapter and holds the running instances.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// The replication authorities this device's acceptance gate may take
    /// from the network: heard peers narrowed to the proven coordinator
    /// where one is known.
    /// </summary>
    /// <returns>The devices whose rule sets this device may take.</returns>
    private async Task<IReadOnlyList<ReplicationTarget>> AuthorityTargetsAsync(
        IReadOnlyList<DiscoveredPeer> heard,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(heard);

        Guid branchUid = await this.CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
        BranchRole role = await this.BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false);
        DeviceRecord? self = await this.ReadSelfDeviceAsync(cancellationToken).ConfigureAwait(false);
        // Prefer the stored self record, then the launch identity, and fall back to Guid.Empty
        // when neither is known.
        Guid deviceUid = self?.Uid ?? Launch.DeviceUid ?? Guid.Empty;

        // A device that already holds the coordinator role searches for no coordinator; only other
        // roles try to prove one among the heard peers.
        CoordinatorProof proof = role == TalroVia.Application.Network.BranchRole.Coordinator
            ? CoordinatorProof.None
            : await CoordinatorSearch.FindAsync(
                heard, branchUid, deviceUid, this.ClaimCoordinatorAsync, cancellationToken).ConfigureAwait(false);

        // When this device is not the coordinator and the authority assessment returns true, the
        // proven coordinator is dropped. The asked and forgery counts are kept for reporting, so
        // the targets are built from the heard peers alone.
        if (await this.AssessAuthoritiesAsync(
            branchUid, role, deviceUid, proof, heard, cancellationToken).ConfigureAwait(false)
            && role != TalroVia.Application.Network.BranchRole.Coordinator)
        {
            proof = new CoordinatorProof(null, proof.Asked, proof.Forgeries);
        }

        this.ReportCoordinator(proof);
        IReadOnlyList<ReplicationTarget> targets = ReplicationTargets.In(
            branchUid, role, deviceUid, proof.DeviceUid, heard);
        this.ReportTargets(branchUid, heard.Count, targets.Count);

        // Revocations are refreshed before identity and credentials, all from the same narrowed
        // target list.
        await this.RefreshRevocationsAmongAsync(branchUid, role, targets, cancellationToken)
            .ConfigureAwait(false);

        await this.RefreshMasterIdentityAmongAsync(
            branchUid, role, targets, cancellationToken).ConfigureAwait(false);

        await this.RefreshCredentialsAmongAsync(
            branchUid, role, targets, cancellationToken).ConfigureAwait(false);

        await this.ReportVersionAmongAsync(role, targets, cancellationToken).ConfigureAwait(false);

        return targets;
    }

    /// <summary>
    /// Resume a held order into the sales screen's cart, which must be empty;
    /// the screen is told the outcome and its held-order count is refreshed.
    /// </summary>
    /// <returns>A task that completes when the resume attempt ends.</returns>
    private async Task ResumeHeldOrderAsync(SalesCart cart, SalesViewModel screen, Guid uid)
    {
        // Resuming onto existing lines is refused outright, so a held order is never merged into a
        // live cart.
        if (!cart.IsEmpty)
        {
            screen.ReportResume(HeldOrderVerdict.CartNotEmpty, null);
            return;
        }

        // These lists are filled by the restore callback while the resume runs, and are acted on
        // only after an Applied verdict.
        List<string> movedCodes = [];
        List<object> lotNotices = [];
        List<CartLineInput> lotChoices = [];
        GuardedOutcome<HeldOrderOutcome> outcome = await this.HeldOrders.Resume.InvokeAsync(
            this.Permissions.BeginActionAs(),
            new ResumeHeldOrder(uid, projection => this.RestoreHeldCart(cart, projection, movedCodes, lotNotices, lotChoices)),
            CancellationToken.None).ConfigureAwait(true);

        // Devices and lots are restored only when the guard allowed the action and the resume
        // succeeded; other outcomes leave them untouched.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == HeldOrderVerdict.Applied)
        {
            this.RestoreMovedDevices(movedCodes);
            this.ResumeRestoredLots(lotNotices, lotChoices);
            screen.ShowCounterPrompts();
        }

        // A guard refusal is reported as an unknown order, whatever verdict the result carries.
        screen.ReportResume(
            outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Verdict : HeldOrderVerdict.Unknown,
            outcome.Result.Summary);
        // The held-order count is refreshed on every path past the empty-cart check, including
        // failures.
        screen.RefreshHeldCount(this.HeldOrderStore.Count(this.RegisterUid ?? SqliteCartStateStore.NoRegister));
    }

    /// <summary>
    /// Restores a held basket into the cart the way a saved basket is restored at start: lines of
    /// devices moved elsewhere are set aside and named, and lots are reviewed for the cashier.
    /// </summary>
    private bool RestoreHeldCart(SalesCart cart, CartStateProjection projection, List<string> movedCodes,
        List<object> lotNotices, List<CartLineInput> lotChoices)
    {
        CartStateProjection restoring = projection;
        SetAsideMovedDevices(ref restoring, movedCodes);
        restoring = ProductEntry.WithPictures(restoring);
        ReviewRestoredLots(ref restoring, lotNotices, lotChoices);
        cart.RestoreFrom(restoring);
        return true;
    }

    /// <summary>
    /// Review a return without a receipt and move the return flow on to the
    /// exchange or the settlement step, asking for an approver when the
    /// review requires one.
    /// </summary>
    /// <returns>A task that completes when the flow has been updated.</returns>
    private async Task ReviewNoReceiptReturnAsync(
        NoReceiptRequest request,
        ReturnFlowViewModel flow,
        bool exchange,
        SalesViewModel screen)
    {
        UserActor actor = this.Permissions.BeginActionAs();
        GuardedOutcome<NoReceiptReviewOutcome> outcome = await this.Returns.ReviewWithoutReceipt.InvokeAsync(
            actor,
            NoReceiptAsk(request, null, RefundMode.OriginalMethod, null),
            CancellationToken.None).ConfigureAwait(true);

        // Only Recorded and NoReceiptNeedsApproval continue; every other verdict, or a refused guard, ends
        // the flow with a zero refund in the base currency.
        if (outcome.Verdict != GuardVerdict.Executed
            || outcome.Result.Verdict is not (ReturnVerdict.Recorded or ReturnVerdict.NoReceiptNeedsApproval))
        {
            flow.ReportNoReceiptRefusal(
                outcome.Verdict,
                outcome.Result.Verdict,
                outcome.Result.LineIndex,
                outcome.Result.TodaysPrice,
                default,
                Money.Zero(this.BaseCurrency));
            return;
        }

        ReturnRefundOptions options = this.NoReceiptRefundOptions(request);
        if (outcome.Result.Facts is { } facts && outcome.Result.Verdict == ReturnVerdict.NoReceiptNeedsApproval)
        {
            flow.NoReceipt?.SetWarning(this.NoReceiptWhy(actor, facts));
        }
        else
        {
            // Clear any warning left from an earlier review so it does not carry into this one.
            flow.NoReceipt?.SetWarning(string.Empty);
        }

        // An exchange skips the refund-method checks and the approver prompt.
        if (exchange)
        {
            flow.ShowNoReceiptExchange(options);
            return;
        }

        // With money back disallowed and no usable store credit (no name or not allowed), only an
        // exchange can settle the return.
        if (!options.AllowMoneyBack && (options.StoreCreditName.Length <= 0 || !options.AllowStoreCredit))
        {
            flow.NoReceipt?.ShowNotice(
                InterfaceLanguages.Text(NoReceiptStringKeys.SettleOnlyExchange), true);
            return;
        }

        Guid? approver = null;
        string approverName = string.Empty;
        if (outcome.Result.Verdict == ReturnVerdict.NoReceiptNeedsApproval && outcome.Result.Facts is { } approvalFacts)
        {
            approver = await this.AskNoReceiptApproverAsync(screen, actor, request, approvalFacts).ConfigureAwait(true);
            // A dismissed approver prompt is reported as an allowed review still needing approval,
            // with no line index (-1).
            if (approver is not { } approverUid)
            {
                flow.ReportNoReceiptRefusal(
                    GuardVerdict.Executed,
                    ReturnVerdict.NoReceiptNeedsApproval,
                    -1,
                    default,
                    default,
                    Money.Zero(this.BaseCurrency));
                return;
            }

            approverName = this.DisplayNameOf(approverUid);
        }

        // The customer's outstanding balance is shown at settlement beside the refund options.
        Money outstanding = this.CustomerLedger.BalanceOf(request.CustomerUid, PartyKind.Customer).Outstanding;
        flow.ShowNoReceiptSettlement(options, approver, approverName, outstanding);
    }
}
