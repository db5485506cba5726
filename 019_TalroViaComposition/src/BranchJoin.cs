using System.Security.Cryptography.X509Certificates;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Network;

namespace TalroVia.Composition;

/// <summary>
/// Joins this branch to the master it discovered: dials it, presents the
/// pairing code over the connection, and, on acceptance, adopts the grant the
/// master handed back.
///
/// The client opened here stands up MtlsChannel directly, without any peer
/// infrastructure, because it serves only the pairing exchange.
/// </summary>
[EditionFeature(Feature.MultiPc)]
internal sealed class BranchJoin : IBranchJoining
{
    private readonly DatastoreWriter writer;
    private readonly Func<PairingClient> client;
    private readonly string keyringFolder;
    private readonly IClock clock;
    private readonly TalroVia.Core.Diagnostics.ILog log;
    private readonly Func<string?>? masterName;
    private readonly Func<string?>? clientName;

    /// <summary>
    /// masterName and clientName are the technician's win over an automatic
    /// name on the accepting side. Both are optional, so a host that does not
    /// supply them never renames this device.
    /// </summary>
    public BranchJoin(
        DatastoreWriter writer,
        Func<PairingClient> client,
        string keyringFolder,
        IClock clock,
        TalroVia.Core.Diagnostics.ILog log,
        Func<string?>? masterName = null,
        Func<string?>? clientName = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(keyringFolder);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(log);
        this.writer = writer;
        this.client = client;
        this.keyringFolder = keyringFolder;
        this.clock = clock;
        this.log = log;
        this.masterName = masterName;
        this.clientName = clientName;
    }

    /// <inheritdoc />
    public async Task<BranchJoinOutcome> JoinAsync(
        UnpairedPeer peer,
        string typedCode,
        CancellationToken cancellationToken = default)
    {
        // Without a licence check the judgement, relay and binding stay null, so only the join
        // outcome is returned.
        return (await JoinCoreAsync(peer, typedCode, masterLicence: null, stage: null, cancellationToken)
            .ConfigureAwait(false)).Join;
    }

    /// <summary>
    /// Joins while putting the master's own legitimacy behind the connection
    /// the join already established: when masterLicence is given, the grant's
    /// relayed bundle is judged here, before any identity moves -- so a shop
    /// whose licence is not valid is never written to this database. stage
    /// reports how far the join has come.
    /// </summary>
    internal Task<MasterJoin> JoinMasterAsync(
        UnpairedPeer peer,
        string typedCode,
        Func<MasterLicenceRelay?, byte[], MasterLicenceJudgement> masterLicence,
        Action<MasterPcConnectStage>? stage,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(masterLicence);
        return JoinCoreAsync(peer, typedCode, masterLicence, stage, cancellationToken);
    }

    private async Task<MasterJoin> JoinCoreAsync(
        UnpairedPeer peer,
        string typedCode,
        Func<MasterLicenceRelay?, byte[], MasterLicenceJudgement>? masterLicence,
        Action<MasterPcConnectStage>? stage,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(typedCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(peer.Address);
        // A port below 1 cannot be dialled, so it fails as an argument error rather than a
        // connection refusal.
        ArgumentOutOfRangeException.ThrowIfLessThan(peer.Port, 1);

        var self = await writer
            .Submit(static connection => new DeviceRegistry(connection).ReadSelf(), cancellationToken)
            .ConfigureAwait(false);
        // Without a self row there is nothing to claim with, so the join is refused before any
        // connection is made.
        if (self is null)
        {
            return new MasterJoin(Refuse(BranchJoinVerdict.ThisMachineCannotPair));
        }

        // The rename half of a join: a name that is still what the accepting
        // side held for this host is a stand-in, and the branch's own chosen
        // name replaces it. A name that differs from the stand-in never moves.
        string? renamed = null;
        var hostHeldName = masterName?.Invoke();
        if (hostHeldName is { Length: > 0 })
        {
            var branchChose = clientName?.Invoke();
            // The rename applies only when the current name matches the host's held name exactly,
            // ordinal and case-sensitive; any other name is kept.
            if (branchChose is { Length: > 0 } && string.Equals(self.Name, hostHeldName, StringComparison.Ordinal))
            {
                renamed = branchChose;
                // The renamed self goes into the claim, so the master sees the chosen name while
                // the local row keeps the old one until the join succeeds.
                self = self with { Name = branchChose };
            }
        }

        // No certificate or authorities are supplied and nothing counts as revoked, because before
        // pairing this branch holds no grant to present or check against; the peer is pinned by
        // its branch uid alone.
        var options = new PeerChannelOptions(peer.BranchUid, ownCertificate: null!, authority: null!, isRevoked: static _ => false);
        var opened = await MtlsChannel
            .ConnectAsync(peer.Address, peer.Port, options, clock, log, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (opened.Connection is null)
        {
            return new MasterJoin(Refuse(BranchJoinVerdict.Unreachable));
        }

        await using (opened.Connection.ConfigureAwait(false))
        {
            PairingClaim? claim;
            // The claim is bound to the remote certificate hash of this very connection, so a
            // grant cannot be replayed over a different channel.
            if (!PairingClient.TryClaim(
                    typedCode,
                    peer.BranchUid,
                    self,
                    opened.Connection.RemoteCertificateHash,
                    out claim,
                    requestsMasterLicence: masterLicence is not null)
                || claim is null)
            {
                // Nothing to exchange and nothing to adopt. PublicKey reads
                // whether there was a pairing to refuse at all.
                var key = self.PublicKey;
                // An invalid claim with a key on the device means the typed code was wrong; with
                // no key there was never a pairing to offer.
                return new MasterJoin(Refuse(key is not null && key.Length > 0
                    ? BranchJoinVerdict.CodeMalformed
                    : BranchJoinVerdict.ThisMachineCannotPair));
            }

            stage?.Invoke(MasterPcConnectStage.CheckingCode);

            var (verdict, grant) = await PairingExchange
                .RequestAsync(opened.Connection, claim, cancellationToken)
                .ConfigureAwait(false);

            // A missing grant is treated as a rejection even when the verdict says accepted, since
            // there is nothing to adopt.
            if (verdict != PairingVerdict.Granted || grant is null)
            {
                return new MasterJoin(new BranchJoinOutcome(
                    BranchJoinVerdict.Refused,
                    Refusal: verdict,
                    Ordinal: 0,
                    SecretsDiverged: false));
            }

            // The shop behind the master, judged off the connection that
            // carried the relayed bundle -- before a single row is adopted,
            // so a refusal leaves no pairing to tear down.
            MasterLicenceJudgement? judgement = null;
            byte[]? shopBinding = null;
            if (masterLicence is not null)
            {
                stage?.Invoke(MasterPcConnectStage.CheckingLicence);
                // The binding is taken from the certificate of the connection that carried the
                // relay, so the licence is judged against the peer actually spoken to rather than
                // anything the relay claims.
                shopBinding = MasterLicenceCheck.BindingOfCertificate(
                    opened.Connection.RemoteCertificate?.RawData);
                judgement = masterLicence(grant.MasterLicence, shopBinding);
                // Returning here, before AdoptAsync, means a master whose licence fails leaves no
                // identity, epoch or peer row behind.
                if (!judgement.IsValid)
                {
                    return new MasterJoin(new BranchJoinOutcome(
                        BranchJoinVerdict.Refused,
                        Refusal: PairingVerdict.RefusedMasterUnlicensed,
                        Ordinal: 0,
                        SecretsDiverged: false),
                        judgement,
                        grant.MasterLicence,
                        shopBinding);
                }

                // Preparing is only reported on the licence path; a plain join never raises the
                // licence stages.
                stage?.Invoke(MasterPcConnectStage.Preparing);
            }

            var joined = await AdoptAsync(grant, peer, cancellationToken).ConfigureAwait(false);
            // A failed adopt leaves the old name in place, so a retry still sees the host's held
            // name and renames then.
            if (renamed is not null && joined.Verdict == BranchJoinVerdict.Joined)
            {
                // The chosen name is persisted only once the join succeeded.
                await writer
                    .Submit(connection => new DeviceRegistry(connection).NameSelf(renamed), cancellationToken)
                    .ConfigureAwait(false);
            }

            return new MasterJoin(joined, judgement, grant.MasterLicence, shopBinding);
        }
    }

    /// <summary>
    /// What joining a master reads back: the join verdict, and -- when the
    /// caller put the master's own legitimacy behind it -- the shop's verdict
    /// and the exact bundle bytes it was judged on.
    /// </summary>
    internal sealed record MasterJoin(
        BranchJoinOutcome Join,
        MasterLicenceJudgement? Licence = null,
        MasterLicenceRelay? Relay = null,
        byte[]? MasterBinding = null);

    private async Task<BranchJoinOutcome> AdoptAsync(
        PairingGrant grant,
        UnpairedPeer peer,
        CancellationToken cancellationToken)
    {
        // The authority certificate is disposed when adoption returns; only its subject, serial
        // and validity dates are passed on.
        using var authority = X509CertificateLoader.LoadCertificate(grant.AuthorityCertificate);

        // A fresh PairingClient is created per adopt through the factory instead of one kept for
        // the object's lifetime.
        var accepted = await client()
            .AcceptAsync(
                grant,
                authority.Subject,
                authority.GetSerialNumber(),
                authority.NotBefore,
                authority.NotAfter,
                cancellationToken)
            .ConfigureAwait(false);

        // Histories are split only after the grant is accepted, so a rejected or refused join
        // never advances the epoch.
        await SeparateHistoriesAsync(cancellationToken).ConfigureAwait(false);
        await RecordTheShopAsync(peer, cancellationToken).ConfigureAwait(false);

        return new BranchJoinOutcome(
            BranchJoinVerdict.Joined,
            PairingVerdict.Granted,
            accepted.Ordinal,
            accepted.Diverged);
    }

    // The install epoch moves past both the local anchor and the registry's
    // own record, and is written to both, so the history before the join is
    // kept apart from the history after it.
    private async Task SeparateHistoriesAsync(CancellationToken cancellationToken)
    {
        var anchor = new InstallEpochAnchor(keyringFolder);
        var advertised = await writer
            .Submit(static connection => new DeviceRegistry(connection).ReadSelf()?.InstallEpoch ?? 0L,
                cancellationToken)
            .ConfigureAwait(false);

        // The epoch is one past the larger of the local anchor and the registry's record, so it
        // beats both even if one was lost or lags; with anchor 4 and registry 6 the new epoch is
        // 7, and with neither present it is 1.
        var next = Math.Max(anchor.Read() ?? 0L, advertised) + 1L;
        // The anchor is written before the registry so that a failure between the two leaves the
        // anchor ahead, and the next join still moves past it.
        anchor.Write(next);
        await writer
            .Submit(connection => new DeviceRegistry(connection).RecordSelfEpoch(next), cancellationToken)
            .ConfigureAwait(false);

        log.Write(LogLevel.Info, "adapters.lan.channel", "join_epoch_separated", LogField.Number("epoch", next));
    }

    private async Task RecordTheShopAsync(UnpairedPeer peer, CancellationToken cancellationToken)
    {
        // Only for a master that is not already registered on this device.
        await writer
            .Submit(connection =>
            {
                var registry = new DeviceRegistry(connection);
                // An existing row for the master is left untouched, so repeating a join neither
                // duplicates nor overwrites it.
                if (registry.Read(peer.DeviceUid) is not null)
                {
                    // The returned value is ignored; it only gives Submit a result type.
                    return 0;
                }

                // The master is registered without a public key, at epoch 1 and with an empty file
                // path; its time confidence is recorded as confirmed.
                registry.RegisterPeer(
                    peer.DeviceUid, peer.Name, publicKey: null, peer.BranchUid,
                    installEpoch: 1, filePath: string.Empty, clock,
                    confidence: static () => TalroVia.Core.Time.TimeConfidence.Confirmed,
                    ordinal: peer.Ordinal);
                return 0;
            }, cancellationToken)
            .ConfigureAwait(false);
    }

    private static BranchJoinOutcome Refuse(BranchJoinVerdict verdict)
        => new(verdict, Refusal: PairingVerdict.RefusedNotOffered, Ordinal: 0, SecretsDiverged: false);
}
