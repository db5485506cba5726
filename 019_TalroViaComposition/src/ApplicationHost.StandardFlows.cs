namespace TalroVia.Composition;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using TalroVia.Adapters.Cloud;
using TalroVia.Application.Customers;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Reporting;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Diagnostics;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Persistence;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Reporting;
using TalroVia.Application.Updates;
using TalroVia.Sync;

public sealed partial class ApplicationHost
{
public async Task<SaleCorrectionStart> BeginSaleCorrectionAsync(
        TalroVia.Application.Security.UserActor actor,
        Guid saleUid,
        string reason,
        CancellationToken cancellationToken)
    {
        var operation = Returns.Correct;
        if (operation is null)
        {
            return new(SaleCorrectionStartKind.Failed);
        }

        // A consultation cannot become a correction, and a live cart cannot make a second invoice.
        CurrentSalesScreen();
        var cart = salesCart;
        var screen = salesScreen;
        if (cart is null || screen is null)
        {
            return new(SaleCorrectionStartKind.Failed);
        }

        // An open return flow counts as busy even when the cart holds no lines.
        if (!cart.IsEmpty || screen.ReturnFlow is not null)
        {
            return new(SaleCorrectionStartKind.CartNotEmpty);
        }

        var outcome = await operation.InvokeAsync(actor, new(saleUid, reason), cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return new(SaleCorrectionStartKind.Denied);
        }

        if (outcome.Result.Verdict != SaleCorrectionVerdict.Ready || outcome.Result.Reopening is null)
        {
            return new(SaleCorrectionStartKind.Declined, outcome.Result.Verdict);
        }

        var reopening = outcome.Result.Reopening;
        // The reopening already carries the voided bill's lines as cart lines.
        var lines = reopening.Lines;

        try
        {
            // The order type is not carried over from the sale, so only the stored invoice
            // discount shapes the restored totals; the last restored line is selected.
            cart.RestoreFromProjection(
                lines,
                reopening.CustomerName,
                selectedLineIndex: lines.Count - 1,
                restoredInvoiceDiscount: reopening.InvoiceDiscount,
                orderType: null,
                customerUid: reopening.CustomerUid,
                customerGroup: reopening.CustomerGroup,
                salespersonUid: reopening.SalespersonUid);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
        {
            // A product withdrawn since the sale or a stale unit row cannot be corrected right now.
            return new(SaleCorrectionStartKind.Declined, SaleCorrectionVerdict.NotReopenable);
        }

        // Reopening is reproduction, not recalculation. If today's prices would produce a different total, stop before a cashier
        // adjusts lines.
        if (cart.Totals.Total != reopening.OriginalTotal)
        {
            cart.Clear();
            return new(SaleCorrectionStartKind.Declined, SaleCorrectionVerdict.NotReopenable);
        }

        // The reopening is recorded before the cart is watched and the screen is marked, so the
        // watcher starts with a correction already set.
        correctionInProgress = reopening;
        WatchCorrectionCart(cart, screen);
        screen.SetCorrection(reopening.OriginalNumber);
        // Undo history is cleared so an undo cannot step back past the restored lines.
        screen.ResetUndoHistory();
        ComposeShell().NavigateTo(NavigationDestination.Sales);
        return new(SaleCorrectionStartKind.Opened);
    }

    public async Task<IReadOnlyList<DiscoveredPeer>> ListenForBranchAsync(bool probe, CancellationToken cancellationToken)
    {
        // The peer list, not the route, is where the probe result is folded in.
        var peers = BranchPeers();
        if (!probe || peerDiscovery is null)
        {
            return peers;
        }

        var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
        var coordinator = Settings.Effective(SettingsCatalog.CoordinatorAddress, ref scope);
        if (string.IsNullOrWhiteSpace(coordinator.Value))
        {
            return peers;
        }

        // A device that is already the coordinator speaks for itself on every scan.
        if (await BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false) == TalroVia.Application.Network.BranchRole.Coordinator)
        {
            return peers;
        }

        var branch = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);

        // A good master already heard by scanning needs no probe.
        if (peerDiscovery.MasterPcs(clock.SystemUtc).Any(GoodMaster(branch)))
        {
            return peers;
        }

        // Single-flight: the scan loop runs every few seconds.
        var now = clock.SystemUtc;
        // Reading the stamp and then compare-exchanging against it lets only one concurrent caller
        // win the slot inside each TypedAddressGap. A loser, or a call made before the gap has
        // passed, returns the current peers without probing.
        var last = Interlocked.Read(ref typedAddressAskedTicks);
        if (now.UtcTicks - last < TypedAddressGap.Ticks || Interlocked.CompareExchange(ref typedAddressAskedTicks, now.UtcTicks, last) != last)
        {
            return peers;
        }

        var result = await peerDiscovery.ProbeAsync(coordinator.Value, branch, cancellationToken).ConfigureAwait(false);

        // Every scan asks, so only a verdict that changed since the last ask is worth keeping.
        if (typedAddressLastVerdict != result.Verdict)
        {
            typedAddressLastVerdict = result.Verdict;
            Diagnostics.Write(LogLevel.Information, SequenceGrantLogArea, "typed_address_asked", LogField.Text("verdict", result.Verdict.ToString()));
        }

        // The peers are read again because the probe may have added a master.
        return BranchPeers();
    }

    /// <summary>A master heard in <paramref name="branch"/>: its beacon and its advertisement both name that branch.</summary>
    private static Func<(DiscoveredPeer Peer, MasterPcBeacon MasterPc), bool> GoodMaster(Guid branch) =>
        heard => heard.MasterPc.BranchUid == branch && heard.Peer.Advertisement.BranchUid == branch;

    public async Task<bool> AdoptMasterHeardDuringProbeAsync(MasterPcFound master, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        await StartBranchNetworkAsync(cancellationToken).ConfigureAwait(false);

        // The address is formatted with the invariant culture so the host and port text does not
        // depend on the current culture.
        var address = string.Create(CultureInfo.InvariantCulture, $"{master.Peer.Address}:{master.Peer.Port}");
        var adopted = await RefreshMasterIdentityFromAsync(address, master.Peer.DeviceUid, master.Peer.BranchUid, cancellationToken).ConfigureAwait(false);

        var peer = new DiscoveredPeer(
            new PeerAdvertisement(master.Peer.BranchUid, master.Peer.DeviceUid, master.Peer.Ordinal, master.InstallEpoch, master.Peer.Port, master.Peer.Name),
            address,
            PeerSource.ManualAddress);
        // The master is passed as a single manually sourced peer, built from the probe's
        // advertisement and install epoch.
        var reconcile = await ReconcileSharedDatasetAmongAsync([peer], SharedReconcileReason.Join, cancellationToken).ConfigureAwait(false);
        var credentials = await RefreshCredentialsFromAsync(address, master.Peer.DeviceUid, master.Peer.BranchUid, cancellationToken).ConfigureAwait(false) ?? 0;
        // Adoption counts only when the identity refresh succeeded, reconciliation was not refused,
        // and the credential refresh returned zero or more. A reconcile that applies nothing still
        // counts when nothing was refused.
        return adopted && reconcile.Refusal is ReplicationRefusalReason.None && credentials >= 0;
    }


    public async Task<bool?> MasterLicenceHeldAsync(IReadOnlyList<DiscoveredPeer> heard, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(heard);

        // Null means "unknown": no licence is held, no peer matching its master was heard, or the
        // identity refresh failed.
        var held = MasterLicences.Read().Held;
        if (held is null)
        {
            return null;
        }

        // Only a heard peer whose branch and device both match the held licence's master is used.
        var live = heard.FirstOrDefault(peer => peer.Advertisement.BranchUid == held.MasterBranchUid
            && peer.Advertisement.DeviceUid == held.MasterDeviceUid);
        if (live is null)
        {
            return null;
        }

        await StartBranchNetworkAsync(cancellationToken).ConfigureAwait(false);
        // A heard address may already carry a port. Only a bare host gets the advertised channel
        // port appended, so a port is never added twice.
        var address = live.Address.Contains(':', StringComparison.Ordinal)
            ? live.Address
            : string.Create(CultureInfo.InvariantCulture, $"{live.Address}:{live.Advertisement.ChannelPort}");
        if (!await RefreshMasterIdentityFromAsync(address, held.MasterDeviceUid, held.MasterBranchUid, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        LanClientLicence? licence = null;
        ReadLanClientLicence(ref licence);
        // With no LAN client licence read, the result is null, not false.
        return licence?.InForce;
    }
}
