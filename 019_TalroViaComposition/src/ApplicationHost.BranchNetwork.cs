using System.Buffers;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Location;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Network;
using TalroVia.Persistence.Payments;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Security;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Sync;
using DevicePepper = TalroVia.Core.Security.DevicePepper;
using ReplicatedCredential = TalroVia.Application.Network.ReplicatedCredential;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Reads this branch's credential set: the peppers its stored credentials name and the
    /// credential rows themselves. Null for any branch other than this device's own.
    /// </summary>
    private async System.Threading.Tasks.Task<TalroVia.Application.Network.BranchCredentialSet?> ReadBranchCredentialsAsync(System.Guid branchUid, System.Threading.CancellationToken cancellationToken)
    {
        // Only this device's branch is read locally. A credential set belongs to the branch it is
        // sent to, so a read for any other branch would either have to fail or hand back a database
        // this device has no right to expose.
        if (branchUid != await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // The read runs on the writer, so it sees the credential table in the same serialised
        // order as every domain write.
        var credentials = await writer.Submit(connection => BranchCredentialAccess.Read(connection), cancellationToken).ConfigureAwait(false);
        // This device's own pepper first, then each further era the stored credentials name, once.
        // Credentials whose era no pepper on this device resolves are left out.
        var peppers = new List<DevicePepper> { CredentialPeppers.Own };
        var replicated = new List<ReplicatedCredential>();
        foreach (var credential in credentials)
        {
            var pepper = CredentialPeppers.For(credential);
            if (pepper is null)
            {
                continue;
            }

            // Peppers are deduplicated by identifier, so each era appears once however many
            // credentials name it; the own pepper already sits first and is never added twice.
            if (!peppers.Any(held => held.IsNamedBy(pepper.Identifier)))
            {
                peppers.Add(pepper);
            }

            // Each replicated row carries a copy of its pepper's identifier, so the receiver can
            // match the row to the pepper that verifies it.
            replicated.Add(new ReplicatedCredential(
                credential.UserUid,
                credential.Method,
                credential.Version,
                credential.Verifier,
                credential.MustChange,
                credential.ExpiresAtEffectiveUtc,
                pepper.Identifier.ToArray()));
        }

        // The peppers list is never empty: this device's own pepper is always in it, even when no
        // credential row was kept.
        return new TalroVia.Application.Network.BranchCredentialSet(branchUid, peppers, replicated);
    }

    /// <summary>
    /// Pulls the branch's credential set from <paramref name="role"/>'s first reachable target when
    /// this device is a till; a head already is the store, and there is nobody upstream to ask.
    /// </summary>
    private async System.Threading.Tasks.Task<int> RefreshCredentialsAmongAsync(
        System.Guid branch,
        TalroVia.Application.Network.BranchRole role,
        System.Collections.Generic.IReadOnlyList<ReplicationTarget> targets,
        System.Threading.CancellationToken cancellationToken)
    {
        // A head answers 0, meaning nothing to do, which is kept apart from the -1 below.
        if (role == TalroVia.Application.Network.BranchRole.Coordinator)
        {
            return 0;
        }

        // No target at all is reported as -1, so a caller can tell "nobody to ask" from "nothing
        // pulled".
        if (targets.Count == 0)
        {
            return -1;
        }

        // One answering address is enough: the set is the branch's, so any member holds the same rows.
        foreach (var target in targets)
        {
            var pulled = await RefreshCredentialsFromAsync(target.Address, target.DeviceUid, branch, cancellationToken).ConfigureAwait(false);
            if (pulled is not null)
            {
                return pulled.Value;
            }
        }

        return 0;
    }

    private async System.Threading.Tasks.Task<int?> RefreshCredentialsFromAsync(
        string address,
        System.Guid deviceUid,
        System.Guid branch,
        System.Threading.CancellationToken cancellationToken)
    {
        // A failed dial, or a peer that hands no set, returns null, so the next peer can be asked;
        // only an empty target list yields -1 here. The peer answering must be the device asked for.
        var connection = await ConnectToPeerAsync(address, deviceUid, cancellationToken).ConfigureAwait(false);
        if (connection is null)
        {
            return null;
        }

        TalroVia.Application.Network.BranchCredentialSet? set;
        await using (connection.ConfigureAwait(false))
        {
            set = await ReplicationExchange.FetchCredentialsAsync(connection, branch, cancellationToken).ConfigureAwait(false);
        }

        return set is null ? null : await ApplyBranchCredentialsAsync(set, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies a verified credential set to this device: the peppers it carries, then the branch's
    /// credential rows. Returns how many entries were admitted, 0 when none were, or -1 when the
    /// set was rejected.
    /// </summary>
    public async Task<int> ApplyBranchCredentialsAsync(TalroVia.Application.Network.BranchCredentialSet set, System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(set);

        // A set for any branch but this device's own is rejected whole, before anything is kept.
        if (set.BranchUid != await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false))
        {
            return -1;
        }

        // The peppers first, so no credential lands before the pepper that verifies it: each one
        // the set carries, other than this device's own, is kept beside those already kept.
        if (receivedPeppers is { } kept)
        {
            var peppers = new List<DevicePepper>(kept.Read());
            foreach (var pepper in set.Peppers)
            {
                if (!CredentialPeppers.Own.IsNamedBy(pepper.Identifier)
                    && !peppers.Any(held => held.IsNamedBy(pepper.Identifier)))
                {
                    peppers.Add(pepper);
                }
            }

            kept.Keep(peppers);
        }

        // Then each credential newer than the one held here. One whose pepper the set does not
        // carry could never be verified on this device, so it is left out.
        int admitted = 0;
        foreach (var incoming in set.Credentials)
        {
            if (!set.Peppers.Any(pepper => pepper.IsNamedBy(incoming.PepperId)))
            {
                continue;
            }

            var stored = Credentials.Find(incoming.UserUid, incoming.Method);
            if (stored is not null && stored.Version >= incoming.Version)
            {
                continue;
            }

            Credentials.Save(new TalroVia.Application.Security.StoredCredential
            {
                UserUid = incoming.UserUid,
                Method = incoming.Method,
                Verifier = incoming.Verifier,
                MustChange = incoming.MustChange,
                ExpiresAtEffectiveUtc = incoming.ExpiresAtEffectiveUtc,
                Version = incoming.Version,
                PepperId = incoming.PepperId,
            });
            admitted++;
        }

        return admitted;
    }

    public TalroVia.Application.Network.RevokeDeviceOperation RevokeDevice { get; private set; }

    /// The branch's one authority, loaded or issued while the host was built. Null until then.
    public TalroVia.Persistence.Network.BranchAuthorityOutcome BranchAuthority { get; private set; }

    /// <summary>
    /// The current branch's authority, issuing it when the branch has none (e.g. a branch created
    /// after first run). Blocking by design: the security operations whose head needs it are sync
    /// calls that cannot await. Never call it from the UI thread.
    /// </summary>
    private Persistence.Network.BranchAuthorityOutcome EnsureAuthorityForCurrentBranch() =>
        branchAuthority.EnsureIssuedAsync(CurrentBranchUidAsync(CancellationToken.None).GetAwaiter().GetResult()).GetAwaiter().GetResult();

    /// <summary>
    /// The result of starting LAN discovery: the local peer ceremony always stands, and the
    /// branch-network ceremony — who may speak about this branch's data — is reported on its own.
    /// </summary>
    public TalroVia.Application.Network.DiscoveryStartVerdict? BranchNetwork { get; private set; }

    public TalroVia.Application.Network.RepairFirewallOperation RepairFirewall { get; private set; }

    public BranchReplication Replication
    {
        get
        {
            // Disposal is checked on every read, so a stale reference throws instead of handing
            // out the replication object.
            ObjectDisposedException.ThrowIf(disposed, this);
            return replication;
        }
    }

    /// The outcome of opening the authenticated branch channel; null until it was started.
    public TalroVia.Adapters.Lan.ChannelVerdict? BranchChannelStatus { get; private set; }

    public BranchChannelRefusal BranchChannelRefusalReason { get; private set; }

    /// <summary>The log area of the upstream sequence grants.</summary>
    private const string SequenceGrantLogArea = "sync.sequence_grant";

    /// <summary>
    /// On a head, settles what is owed upstream to no particular peer. A failure is logged and
    /// never thrown; only cancellation propagates.
    /// </summary>
    private async System.Threading.Tasks.Task DischargeUpstreamOwedToNobodyAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // Only a head discharges; every other role, including none, returns quietly.
            if (await BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false) != Application.Network.BranchRole.Coordinator)
            {
                return;
            }

            // Null peer with 0 acknowledged settles what is owed to no particular device.
            await SettleUpstreamAsync(TalroVia.Application.Network.BranchRole.Coordinator, peer: null, 0L, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // This catch must stay ahead of the general one, or cancellation would be logged and
            // swallowed.
            throw;
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, so no message text reaches the log.
            Diagnostics.Write(Core.Diagnostics.LogLevel.Warning, SequenceGrantLogArea, "upstream_discharge_alone_failed", [Core.Diagnostics.LogField.Text("error", exception.GetType().Name)]);
        }
    }

    private async System.Threading.Tasks.Task<System.Nullable<TalroVia.Adapters.Lan.ChannelVerdict>> StartBranchChannelAsync(
        System.Guid deviceUid,
        System.Threading.CancellationToken cancellationToken)
    {
        // One start at a time. A Task cannot be awaited twice, so callers awaiting a
        // per-await snapshot would trip InvalidOperationException; they all await this one.
        var starting = branchChannelStarting;
        // A start already in flight is joined, not repeated.
        if (starting is not null)
        {
            return await starting.ConfigureAwait(false);
        }

        var channel = OpenBranchChannelAsync(deviceUid, cancellationToken);
        // The task is published before it is awaited, so a caller arriving meanwhile joins it.
        branchChannelStarting = channel;
        try
        {
            var verdict = await channel.ConfigureAwait(false);
            // Disposal can finish while the open is awaited, so this is checked only after it.
            if (disposed)
            {
                // Disposal ran dispose() once; this channel opened after that and must not survive
                // the host.
                var orphan = branchChannel;
                if (orphan is not null)
                {
                    branchChannel = null;
                    await orphan.DisposeAsync().ConfigureAwait(false);
                    return null;
                }
            }

            BranchChannelStatus = verdict;
            BranchChannelRefusalReason = branchChannel?.Refusal ?? Composition.BranchChannelRefusal.None;
            if (BranchChannelRefusalReason != Composition.BranchChannelRefusal.None)
            {
                Diagnostics.Write(Core.Diagnostics.LogLevel.Warning, MtlsChannel.LogArea, "channel_refused",
                    [Core.Diagnostics.LogField.Text("reason", BranchChannelRefusalReason.ToString())]);
            }

            return verdict;
        }
        finally
        {
            // The slot is cleared on success, failure and cancellation alike, so a later call
            // starts afresh.
            branchChannelStarting = null;
        }
    }

    private async System.Threading.Tasks.Task<System.Nullable<TalroVia.Adapters.Lan.ChannelVerdict>> OpenBranchChannelAsync(
        System.Guid deviceUid,
        System.Threading.CancellationToken cancellationToken)
    {
        var branch = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
        // The branch's issues are read before the channel exists, so the channel never serves with
        // an earlier branch's set.
        issuesForThisBranch = await IssuesForBranchAsync(branch, cancellationToken).ConfigureAwait(false);

        var channel = new BranchChannel(writer, new TalroVia.Persistence.Keyring.DeviceKeyPairStore(Location.KeyringFolder, DeviceKeyring), Scheduler, clock, Diagnostics);
        // The field is set before StartAsync so disposal can reach a channel that is still
        // starting.
        branchChannel = channel;
        return await channel.StartAsync(branch, deviceUid, BranchChannelPort, IsDeviceRevoked, ServePairingAsync, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Issues this device's join offer for its own branch — null when the device is not in one.
    /// The head shows it as a code; the join wizard takes it as part of the pack.
    /// </summary>
    public System.Threading.Tasks.Task<TalroVia.Application.Network.PairingOffer?> OfferPairingAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return OfferForCurrentBranchAsync(cancellationToken);
    }

    private async System.Threading.Tasks.Task<TalroVia.Application.Network.PairingOffer?> OfferForCurrentBranchAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Offered for THIS device's own branch.
        var branch = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
        // An empty uid means the device is in no branch, so there is nothing to offer; nor is
        // there while the branch channel a till would pair through refused to start.
        if (branch == Guid.Empty || BranchChannelRefusalReason != Composition.BranchChannelRefusal.None)
        {
            return null;
        }

        return await pairing.OfferAsync(branch, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes a till: revokes it so it can never sync again, and — only if the caller asked — releases
    /// the work it still holds.
    ///
    /// Returns <see cref="TalroVia.Application.Network.TillRemovalVerdict.RefusedStillHolding"/> — and
    /// changes nothing — when the till still has unsynced sales. Losing those would be silent data
    /// loss, so the operator must see them and choose explicitly to discard.
    /// </summary>
    public async System.Threading.Tasks.Task<TalroVia.Application.Network.TillRemovalOutcome> RemoveTillAsync(System.Guid deviceUid, string reason, bool evenIfItStillHoldsWork = false, System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var device = await writer.Submit(connection => new DeviceRegistry(connection).Read(deviceUid), cancellationToken)
            .ConfigureAwait(false);
        if (device is null)
        {
            // Named, not collapsed: "that device is unknown" must not read as "removed".
            return new TalroVia.Application.Network.TillRemovalOutcome(TalroVia.Application.Network.TillRemovalVerdict.NotFound, string.Empty);
        }

        if (device.IsSelf)
        {
            return new TalroVia.Application.Network.TillRemovalOutcome(TalroVia.Application.Network.TillRemovalVerdict.RefusedThisComputer, device.Name);
        }

        // The removal is stamped with the acting user; without one it is refused rather than
        // applied locally as if it went through.
        if (Permissions.UserUid is null)
        {
            return new TalroVia.Application.Network.TillRemovalOutcome(TalroVia.Application.Network.TillRemovalVerdict.NotAllowed, device.Name);
        }

        // What it still holds: what it recorded that the branch has not yet received, and the
        // baskets it holds. Seeing that here — before the operator chooses yes or no — is what
        // makes the question honest.
        var held = await AssessTillAsync(deviceUid, cancellationToken).ConfigureAwait(false);
        if (held.IsHolding && !evenIfItStillHoldsWork)
        {
            return new TalroVia.Application.Network.TillRemovalOutcome(TalroVia.Application.Network.TillRemovalVerdict.RefusedStillHolding, device.Name, held);
        }

        var outcome = await RevokeDevice.InvokeAsync(Permissions.BeginActionAs(),
            new TalroVia.Application.Network.RevokeDeviceRequest(deviceUid, reason), cancellationToken).ConfigureAwait(false);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return new TalroVia.Application.Network.TillRemovalOutcome(TalroVia.Application.Network.TillRemovalVerdict.NotAllowed, device.Name, held);
        }

        return new TalroVia.Application.Network.TillRemovalOutcome(outcome.Result.Verdict switch
        {
            TalroVia.Application.Network.DeviceRevocationVerdict.Revoked => TalroVia.Application.Network.TillRemovalVerdict.Removed,
            TalroVia.Application.Network.DeviceRevocationVerdict.AlreadyRevoked => TalroVia.Application.Network.TillRemovalVerdict.AlreadyRemoved,
            TalroVia.Application.Network.DeviceRevocationVerdict.UnknownDevice => TalroVia.Application.Network.TillRemovalVerdict.NotFound,
            TalroVia.Application.Network.DeviceRevocationVerdict.RefusedSelf => TalroVia.Application.Network.TillRemovalVerdict.RefusedThisComputer,
            _ => TalroVia.Application.Network.TillRemovalVerdict.Failed,
        }, device.Name, held);
    }

    public async System.Threading.Tasks.Task<TalroVia.Application.Network.FirewallRepairOutcome> RepairFirewallAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The unknown reachability is computed first so every refusal path returns the same shape.
        var unknown = TalroVia.Application.Network.FirewallReachability.Evaluate(null, Environment.ProcessPath);
        if (!Permissions.UserUid.HasValue)
        {
            return new TalroVia.Application.Network.FirewallRepairOutcome(TalroVia.Application.Network.FirewallRepairVerdict.NotAllowed, unknown);
        }

        var outcome = await RepairFirewall.InvokeAsync(Permissions.BeginActionAs(), new TalroVia.Application.Network.FirewallRepairRequest(), cancellationToken).ConfigureAwait(false);
        // Anything other than an allowed guard with a result is reported as NotAllowed.
        return outcome.Verdict == GuardVerdict.Executed && outcome.Result is not null
            ? outcome.Result
            : new TalroVia.Application.Network.FirewallRepairOutcome(TalroVia.Application.Network.FirewallRepairVerdict.NotAllowed, unknown);
    }

    public System.Threading.Tasks.Task<TalroVia.Persistence.Device.DeviceRecord?> ReadSelfDeviceAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return writer.Submit(connection => new DeviceRegistry(connection).ReadSelf(), cancellationToken);
    }

    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<TalroVia.Application.Network.BranchDeviceRow>> ReadBranchDevicesAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return writer.Submit(
            connection => new SqliteBranchTopology(connection, new DeviceRegistry(connection).ReadSelf()?.Ordinal ?? DeviceOrdinal).Read(),
            cancellationToken);
    }

    public System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<TalroVia.Application.Sync.BranchStreamRow>> ReadBranchStreamsAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return new SqliteBranchStreams(writer).ReadAsync(cancellationToken);
    }

    public System.Threading.Tasks.Task<TalroVia.Application.Network.BranchJoinOutcome> JoinBranchAsync(TalroVia.Application.Network.UnpairedPeer peer, string typedCode, System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return joinBranch.JoinAsync(peer, typedCode, cancellationToken);
    }

    /// <summary>
    /// Serves one connection the branch channel accepted. Pairing is one of the exchanges the branch
    /// serves, so the connection goes to the one dispatcher every exchange runs through.
    /// </summary>
    private System.Threading.Tasks.Task ServePairingAsync(TalroVia.Adapters.Lan.PeerConnection connection, System.Threading.CancellationToken cancellationToken)
        => ServeBranchPeerAsync(connection, cancellationToken);

    private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ReplicationTarget>> ReplicationTargetsAsync(System.Threading.CancellationToken cancellationToken)
    {
        var heard = await ListenForBranchAsync(true, cancellationToken).ConfigureAwait(false);
        return await AuthorityTargetsAsync(heard, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns already-heard peers into named replication targets.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<ReplicationTarget>> ReplicationTargetsAmongAsync(
        System.Collections.Generic.IReadOnlyList<Application.Network.DiscoveredPeer> heard,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Branch-scoped: discovery also sees other branches' heads on the LAN. A coordinator pulls
        // from every teammate; a till only from the coordinator it proved, and never from itself,
        // since discovery also hears its own responder.
        var role = await BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false);
        var branch = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
        var self = await ReadSelfDeviceAsync(cancellationToken).ConfigureAwait(false);
        var targets = ReplicationTargets.In(branch, role, self?.Uid ?? Launch.DeviceUid ?? Guid.Empty, provenCoordinator, heard);

        ReportTargets(branch, heard.Count, targets.Count);

        return targets;
    }

    private void ReportTargets(System.Guid branch, int heard, int asking)
    {
        // Reported only when the counts change, so a repeated sweep does not flood the log.
        if (reportedTargets is { } last && last.Item1 == branch && last.Item2 == heard && last.Item3 == asking)
        {
            return;
        }

        reportedTargets = (branch, heard, asking);
        Diagnostics.Write(
            heard > 0 && asking == 0 ? TalroVia.Core.Diagnostics.LogLevel.Warning : TalroVia.Core.Diagnostics.LogLevel.Information,
            "sync.schedule",
            "sweep_targets",
            [
                TalroVia.Core.Diagnostics.LogField.Identifier("branch", branch),
                TalroVia.Core.Diagnostics.LogField.Number("heard", heard),
                TalroVia.Core.Diagnostics.LogField.Number("asking", asking),
            ]);
    }

    /// <summary>
    /// Records the stream position a paired peer reported for this device and settles what was
    /// owed upstream to it. Returns this device's own stream, or null when it has none yet.
    /// </summary>
    private TalroVia.Application.Sync.StreamIdentity? SettleFromRequest(DatastoreConnection connection, TalroVia.Application.Network.PeerIdentity asker, TalroVia.Application.Sync.StreamSetRequest request)
    {
        var registry = new DeviceRegistry(connection);
        var self = registry.ReadSelf();
        // Ordinal and epoch both start at 1; below that this device has no stream to report.
        if (self is null || self.Ordinal < 1 || self.InstallEpoch < 1L)
        {
            return null;
        }

        var own = new TalroVia.Application.Sync.StreamIdentity(self.Ordinal, self.InstallEpoch);
        var peer = registry.Read(asker.DeviceUid);
        // An unknown, unpaired or ordinal-mismatched asker changes nothing and only learns this
        // device's stream.
        if (peer is null || peer.AuthState != DeviceAuthState.Authorised || peer.Ordinal != request.Self.DeviceOrdinal)
        {
            return own;
        }

        registry.RecordPeerEpoch(asker.DeviceUid, request.Self.InstallEpoch);
        long acknowledgedThrough = 0L;
        // If the request does not name this device's own stream, acknowledgedThrough stays 0.
        foreach (var stream in request.Streams)
        {
            if (stream.DeviceOrdinal == self.Ordinal && stream.InstallEpoch == self.InstallEpoch)
            {
                acknowledgedThrough = stream.AfterSeq;
                break;
            }
        }

        // Milliseconds times 1000 gives microseconds, for example 1,500 ms becomes 1,500,000.
        long now = clock.Effective.ToUnixTimeMilliseconds() * 1000L;
        // A claim is recorded only for a positive sequence; 0 means the peer has nothing to claim.
        if (request.Self.AfterSeq > 0L)
        {
            new SqlitePeerClaimStore(connection).Record(new TalroVia.Application.Sync.PeerClaim(
                new TalroVia.Application.Sync.StreamIdentity(peer.Ordinal, request.Self.InstallEpoch),
                peer.Ordinal,
                request.Self.AfterSeq,
                null,
                now));
        }

        new SqliteUpstreamSettlement(connection).Settle(
            TalroVia.Application.Network.BranchRole.Coordinator,
            new TalroVia.Application.Sync.ExpectedPeer(peer.Ordinal, request.Self.InstallEpoch),
            acknowledgedThrough,
            now);
        return own;
    }

    private System.Threading.Tasks.Task<UpstreamDischargeOutcome> SettleUpstreamAsync(
        TalroVia.Application.Network.BranchRole role,
        TalroVia.Application.Sync.ExpectedPeer? peer,
        long acknowledgedThrough,
        System.Threading.CancellationToken cancellationToken)
    {
        return writer.Submit(
            connection => new SqliteUpstreamSettlement(connection).Settle(role, peer, acknowledgedThrough, clock.Effective.ToUnixTimeMilliseconds() * 1000L),
            cancellationToken);
    }

    // The claim verifier anchored at the branch's current authority certificate, if any.
    private async System.Threading.Tasks.Task<TalroVia.Application.Sync.ICoordinatorClaimVerifier> ClaimVerifierAsync(System.Guid branch, System.Threading.CancellationToken cancellationToken)
    {
        var certificate = (await writer.Submit(connection => new TalroVia.Persistence.Network.BranchAuthorityStore(connection).ReadCurrent(branch), cancellationToken).ConfigureAwait(false))?.Certificate;
        return TalroVia.Persistence.Security.BranchAuthorityClaimVerifier.Anchored(certificate);
    }

    private void ReportCoordinator(CoordinatorProof proof)
    {
        // The proven coordinator is updated on every call, even when the log line below is
        // skipped.
        provenCoordinator = proof.DeviceUid;
        // Reported only when the proof changes, so a repeated sweep does not flood the log.
        if (reportedCoordinator is { } last && last.Item1 == proof.DeviceUid && last.Item2 == proof.Asked && last.Item3 == proof.Forgeries)
        {
            return;
        }

        reportedCoordinator = (proof.DeviceUid, proof.Asked, proof.Forgeries);
        Diagnostics.Write(
            proof.Forgeries > 0 ? TalroVia.Core.Diagnostics.LogLevel.Warning : TalroVia.Core.Diagnostics.LogLevel.Information,
            "sync.schedule",
            "coordinator_claim",
            [
                TalroVia.Core.Diagnostics.LogField.Identifier("coordinator", proof.DeviceUid ?? Guid.Empty),
                TalroVia.Core.Diagnostics.LogField.Number("asked", proof.Asked),
                TalroVia.Core.Diagnostics.LogField.Number("forged", proof.Forgeries),
            ]);
    }

    public System.Threading.Tasks.Task<ReplicationSweep> SyncNowAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        return replicationSchedule.SweepAsync("manual", cancellationToken);
    }

    /// <summary>
    /// A manual sync over branch peers a scan already heard — the same sweep as
    /// <see cref="SyncNowAsync"/>, aimed at those peers.
    /// </summary>
    public async System.Threading.Tasks.Task<ReplicationSweep> SyncNowAmongAsync(
        System.Collections.Generic.IReadOnlyList<Application.Network.DiscoveredPeer> heard,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(heard);
        var targets = await ReplicationTargetsAmongAsync(heard, cancellationToken).ConfigureAwait(false);
        return await replicationSchedule.SweepAmongAsync("manual", targets, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens a connection over the branch channel to the peer at <paramref name="address"/>; null when
    /// the channel is not open, the address cannot be parsed or the dial fails. When
    /// <paramref name="expectedDevice"/> is given, the device the channel authenticated must be that
    /// one, or the connection is closed and null returned.
    /// </summary>
    private async System.Threading.Tasks.Task<PeerConnection?> ConnectToPeerAsync(
        string address,
        System.Guid? expectedDevice,
        CancellationToken cancellationToken)
    {
        if (branchChannel is not { } channel
            || !TalroVia.Application.Network.NetworkAddress.TryParse(address, out TalroVia.Application.Network.NetworkEndpoint? parsed)
            || parsed is not { } endpoint)
        {
            return null;
        }

        var branch = await CurrentBranchUidAsync(cancellationToken).ConfigureAwait(false);
        var outcome = await channel.ConnectAsync(endpoint, branch, IsDeviceRevoked, cancellationToken).ConfigureAwait(false);
        // Every outcome without a connection becomes null, so callers see one failure shape.
        if (outcome?.Connection is not { } connection)
        {
            return null;
        }

        if (expectedDevice is { } expected && connection.Peer?.DeviceUid != expected)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            return null;
        }

        return connection;
    }

    private async System.Threading.Tasks.Task<TalroVia.Sync.SharedReconcileOutcome> ReconcileSharedDatasetAsync(
        TalroVia.Sync.SharedReconcileReason reason,
        System.Collections.Generic.IReadOnlyCollection<TalroVia.Application.Sync.SharedEntityKind> only,
        System.Threading.CancellationToken cancellationToken)
    {
        var targets = await ListenForBranchAsync(true, cancellationToken).ConfigureAwait(false);
        return await ReconcileSharedDatasetAmongAsync(targets, reason, only, cancellationToken, null).ConfigureAwait(false);
    }
}
