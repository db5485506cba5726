using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Backup;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Diagnostics;
using TalroVia.Persistence.Device;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Joins the branch network: opens the branch channel, starts UDP peer discovery with this
    /// device's advertisement, announces the master PC when this device issues for the branch,
    /// and starts the replication schedule once. Returns <c>null</c> when the branch network is
    /// switched off or the device has no identity yet.
    /// </summary>
    private async Task<DiscoveryStartVerdict?> StartLanNetworkAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        await DischargeUpstreamOwedToNobodyAsync(cancellationToken).ConfigureAwait(false);

        // The master PC client skips the branch-network setting and always continues to the
        // identity check.
        if (!IsMasterPcClient)
        {
            var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
            if (!Settings.Effective(SettingsCatalog.BranchNetworkEnabled, ref scope).Value)
            {
                return null;
            }
        }

        // Both the device uid and the install epoch must be present. Without them the
        // advertisement cannot be built, so the call logs a warning and returns null.
        if (Launch.DeviceUid is not { } deviceUid || Launch.DeviceInstallEpoch is not { } installEpoch)
        {
            Diagnostics.Write(LogLevel.Warning, SequenceGrantLogArea, "discovery_no_device_identity", []);
            return null;
        }

        await StartBranchChannelAsync(deviceUid, cancellationToken).ConfigureAwait(false);
        // A second call returns the verdict stored by the first start instead of binding another
        // discovery socket. That verdict is the value held in BranchNetwork at the time of the
        // call.
        if (peerDiscovery is not null)
        {
            return BranchNetwork;
        }

        var self = await writer.Submit(
            connection => new DeviceRegistry(connection).ReadSelf(),
            cancellationToken).ConfigureAwait(false);

        var discovery = new UdpPeerDiscovery(
            Scheduler,
            clock,
            Diagnostics,
            47707,
            BranchNudgeReceiver.Sink(nudgeAdmission, replicationWake, Diagnostics));

        var branchUid = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
        // Values read from the registry take precedence and the launch values are the fallback. If
        // the branch channel has no positive bound port, 47708 is advertised instead.
        var advertisement = new PeerAdvertisement(
            branchUid,
            deviceUid,
            self?.Ordinal ?? DeviceOrdinal,
            self?.InstallEpoch ?? installEpoch,
            branchChannel?.BoundPort is int port && port > 0 ? port : 47708,
            self?.Name ?? string.Empty);
        selfAdvertisement = advertisement;

        // Only a device that issues for this branch announces itself as the master PC, before
        // discovery starts.
        if (issuesForThisBranch)
        {
            discovery.AnnounceMasterPc(new MasterPcBeacon(
                advertisement.BranchUid,
                deviceUid,
                BusinessNameOf(BusinessProfiles.Read())));
        }

        DiscoveryStartVerdict? verdict;
        peerDiscovery = discovery;
        nudgeSender = discovery;
        try
        {
            verdict = await discovery.StartAsync(advertisement, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            peerDiscovery = null;
            nudgeSender = null;
            await discovery.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Replication starts only once per host: a later call finds replicating already set and
        // does not start a second schedule. The linked source stops it when the caller's token is
        // cancelled, or when the host cancels the stored source.
        if (replicating is null)
        {
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            replicating = source;
            Scheduler.Run(token => replicationSchedule.RunAsync(token), source.Token);
        }

        BranchNetwork = verdict;
        return verdict;
    }

    /// <summary>
    /// Takes a manual backup as the signed-in operator through the guarded backup operation.
    /// Returns <c>true</c> only when the guard allowed it and the backup succeeded; signed out,
    /// it does nothing and returns <c>false</c>.
    /// </summary>
    public async Task<bool> BackUpNowAsync(CancellationToken cancellationToken)
    {
        // A signed-out operator never reaches the guard, so no backup attempt is made or recorded.
        if (Permissions.UserUid is null)
        {
            return false;
        }

        var outcome = await TakeBackup.InvokeAsync(
            Permissions.BeginActionAs(),
            new BackupRequest(BackupTrigger.Manual),
            cancellationToken).ConfigureAwait(true);

        return outcome.Verdict == GuardVerdict.Executed
            && outcome.Result?.Outcome == BackupOutcome.Verified;
    }
}
