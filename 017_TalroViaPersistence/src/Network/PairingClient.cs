using TalroVia.Application.Network;
using TalroVia.Application.Printing;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Persistence.Network;

/// <summary>
/// The device's side of pairing: holds the private key, applies the grant.
///
/// <para>The private key never leaves this device. What travels to the branch is only
/// the public half, inside <see cref="PairingClaim"/>. The grant that comes back carries
/// the ordinal, the certificates and the branch's local secrets.</para>
/// </summary>
[EditionFeature(Feature.LocalNetworking)]
public sealed class PairingClient
{
    public const string LogArea = "persistence.network.pairing.client";

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly Func<TimeConfidence> confidence;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly Guid actorUid;
    private readonly ILog log;

    public PairingClient(
        DatastoreWriter writer,
        IClock clock,
        Func<TimeConfidence> confidence,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid actorUid,
        ILog log)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(log);

        this.writer = writer;
        this.clock = clock;
        this.confidence = confidence;
        this.ids = ids;
        this.audit = audit;
        this.actorUid = actorUid;
        this.log = log;
    }

    /// <summary>
    /// Normalises the typed code and puts it through the SAME
    /// <see cref="PairingProtocol.Proof"/> the branch checks the claim against;
    /// the code itself is not what is sent, and the shown spelling is not what is proved over.
    /// The server's certificate hash is bound into the proof.
    /// </summary>
    public static bool TryClaim(
        string typedCode,
        Guid branchUid,
        DeviceRecord self,
        byte[] serverCertificateHash,
        out PairingClaim claim,
        bool requestsMasterLicence = false)
    {
        ArgumentNullException.ThrowIfNull(typedCode);
        ArgumentNullException.ThrowIfNull(self);
        ArgumentNullException.ThrowIfNull(serverCertificateHash);

        claim = null;

        // Parsing fails closed: any code PairingCode rejects yields no claim and false.
        if (!PairingCode.TryParse(typedCode.AsSpan(), out string canonical) || canonical is null)
        {
            return false;
        }

        byte[] publicKey = self.PublicKey;
        // A device without a public key cannot claim, since the proof binds that key.
        if (publicKey is null || publicKey.Length == 0)
        {
            return false;
        }

        claim = new PairingClaim(
            branchUid,
            self.Uid,
            self.Name,
            publicKey,
            PairingProtocol.Proof(canonical, branchUid, self.Uid, publicKey, serverCertificateHash),
            requestsMasterLicence);

        return true;
    }

    /// <summary>
    /// Writes what a <see cref="PairingGrant"/> carries. One transaction, so a device never ends
    /// up with the certificate and not the ordinal naming it.
    ///
    /// <para>The ordinal is the grant's, assigned by the branch. A device does not choose one
    /// of its own.</para>
    /// </summary>
    public async Task<TalroVia.Persistence.Network.PairingAcceptance> AcceptAsync(
        PairingGrant grant,
        string authoritySubject,
        byte[] authoritySerial,
        DateTimeOffset authorityNotBefore,
        DateTimeOffset authorityNotAfter,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(grant);
        ArgumentNullException.ThrowIfNull(authoritySubject);
        ArgumentNullException.ThrowIfNull(authoritySerial);

        // Read in its own submission before the transaction, so `before` is the ordinal held
        // before this grant.
        DeviceRecord self = await writer.Submit(connection => new DeviceRegistry(connection).ReadSelf(), cancellationToken)
            .ConfigureAwait(false)
            ?? throw new TalroVia.Persistence.Device.DeviceNotRegisteredException();

        // Each write in the transaction is stamped with this old ordinal, since the new one is
        // only adopted within it.
        int before = self.Ordinal;
        BranchSecretAdoption pinSalt = BranchSecretAdoption.NotGranted;
        BranchSecretAdoption receiptQrKeys = BranchSecretAdoption.NotGranted;

        await writer.Submit(
            connection =>
            {
                BranchAuthorityStore authorities = new(connection);

                BranchAuthorityRecord current = authorities.ReadCurrent(grant.BranchUid);
                Guid authorityUid = current?.Uid ?? Guid.Empty;

                // A byte-for-byte match with the current authority skips the insert, so accepting
                // the same grant twice adds no authority row.
                if (current is null
                    || !current.Certificate.AsSpan().SequenceEqual(grant.AuthorityCertificate))
                {
                    // Superseded, not duplicated. Only one authority is current per branch.
                    authorities.MarkSuperseded(grant.BranchUid);

                    authorityUid = ids.NewId();
                    authorities.Insert(
                        uid: authorityUid,
                        branchUid: grant.BranchUid,
                        subject: authoritySubject,
                        certificate: grant.AuthorityCertificate,
                        serial: authoritySerial,
                        notBefore: authorityNotBefore,
                        notAfter: authorityNotAfter,
                        clock: clock,
                        confidence: confidence,
                        deviceOrdinal: before);
                }

                DeviceRegistry registry = new(connection);

                registry.AdoptBranchOrdinal(grant.Ordinal, grant.BranchUid);

                // Adopted BEFORE the certificate is written, so the device never holds the new
                // certificate alongside the secrets it had before.
                pinSalt = BranchSecretAccess.AdoptPinSalt(
                    connection,
                    grant.BranchUid,
                    grant.PinSalt ?? []);

                receiptQrKeys = BranchSecretAccess.AdoptReceiptQrKeys(
                    connection,
                    [.. (grant.ReceiptQrKeys ?? [])
                        .Select(key => new ReceiptQrKey(
                            key.Uid,
                            key.Generation,
                            key.Material,
                            key.IsCurrent))],
                    clock,
                    confidence,
                    before);

                new DeviceCertificateStore(connection).Issue(
                    new DeviceCertificateRecord(
                        deviceUid: self.Uid,
                        authorityUid: authorityUid,
                        certificate: grant.DeviceCertificate,
                        serial: authoritySerial,
                        issuedAtUtc: clock.SystemUtc,
                        notAfterUtc: authorityNotAfter,
                        revokedAtUtc: null,
                        revokedReason: string.Empty),
                    clock,
                    confidence,
                    before);

                // The return value is unused; it only gives Submit a result type.
                return 0;
            },
            cancellationToken).ConfigureAwait(false);

        // Ordinal change and authority adoption are one transaction above and take one journal
        // row here that says so — both numbers, written as exactly what was committed.
        audit.Enqueue(new AuditEvent
        {
            Action = AuditAction.DeviceRegistered,
            EntityType = AuditEntityType.Device,
            EntityUid = self.Uid,
            ActorUid = actorUid,
            BeforeValue = AuditValue.FromNumber(before),
            AfterValue = AuditValue.FromNumber(grant.Ordinal),
            Reason = string.Empty,
            BranchUid = grant.BranchUid,
            RegisterUid = null,
            OnlineState = AuditOnlineState.Offline
        });

        log.Write(
            LogLevel.Information,
            LogArea,
            "pairing_accepted",
            [
                LogField.Identifier("branch", grant.BranchUid),
                LogField.Number("ordinal_before", before),
                LogField.Number("ordinal_after", grant.Ordinal)
            ]);

        return new PairingAcceptance(grant.Ordinal, pinSalt, receiptQrKeys);
    }
}

/// <summary>
/// What <see cref="PairingClient.AcceptAsync"/> did to this device's copies of the branch's
/// local secrets.
/// </summary>
[EditionFeature(Feature.LocalNetworking)]
public readonly record struct PairingAcceptance(
    int Ordinal,
    BranchSecretAdoption PinSalt,
    BranchSecretAdoption ReceiptQrKeys)
{
    /// <summary>
    /// True when either secret diverged; the ordinal is returned as granted either way.
    /// </summary>
    public bool Diverged =>
        PinSalt == BranchSecretAdoption.Diverged
        || ReceiptQrKeys == BranchSecretAdoption.Diverged;
}
