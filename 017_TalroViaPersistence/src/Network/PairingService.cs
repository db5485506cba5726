using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Network;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Keyring;

namespace TalroVia.Persistence.Network;

/// <summary>
/// The branch coordinator's roster half: admitting a new device into the
/// branch's own authority. Offering mints the in-memory code and a
/// durable session; redeeming recomputes it, checks the session, mints the
/// device's branch-signed certificate, registers it under its own sequence
/// ordinal, grants the block that device's rows need and counts the grant where
/// the device's own snapshot already records it - all in the one write
/// transaction, so a device with its certificate is a device with its ordinal
/// and its block.
/// </summary>
[EditionFeature(Feature.Sync)]
public sealed class PairingService
{
    /// <summary>PII-free: a session identifier and a count, never the code, the salt or a key.</summary>
    public const string LogArea = "persistence.network.pairing";

    private readonly DatastoreWriter writer;
    private readonly BranchAuthorityKeyStore keys;
    private readonly IClock clock;
    private readonly Func<TimeConfidence> confidence;
    private readonly IIdGenerator ids;
    private readonly int deviceOrdinal;
    private readonly IAuditWriter audit;
    private readonly Guid actorUid;
    private readonly ILog log;
    private readonly BranchRoleSource? branchRole;
    private readonly IKeyMaterialSource? keyMaterial;
    private readonly Func<CancellationToken, Task<MasterLicenceRelay?>>? masterLicence;
    private readonly ConcurrentDictionary<Guid, string> live = new();

    /// <summary>Creates the service over the branch's own store, key and clock.</summary>
    public PairingService(
        DatastoreWriter writer, BranchAuthorityKeyStore keys, IClock clock,
        Func<TimeConfidence> confidence, IIdGenerator ids, int deviceOrdinal,
        IAuditWriter audit, Guid actorUid, string appVersion, ILog log,
        BranchRoleSource? branchRole = null, IKeyMaterialSource? keyMaterial = null,
        Func<CancellationToken, Task<MasterLicenceRelay?>>? masterLicence = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(appVersion);
        ArgumentNullException.ThrowIfNull(log);
        this.writer = writer;
        this.keys = keys;
        this.clock = clock;
        this.confidence = confidence;
        this.ids = ids;
        this.deviceOrdinal = deviceOrdinal;
        this.audit = audit;
        this.actorUid = actorUid;
        this.log = log;
        this.branchRole = branchRole;
        this.keyMaterial = keyMaterial;
        this.masterLicence = masterLicence;
    }

    /// <summary>Offers the branch's pairing code; null when this branch has no authority yet.</summary>
    public async Task<PairingOffer?> OfferAsync(Guid branchUid, CancellationToken cancellationToken = default)
    {
        var authority = await writer.Submit(connection => new BranchAuthorityStore(connection).ReadCurrent(branchUid),
            cancellationToken).ConfigureAwait(false);
        if (authority is null)
        {
            return null;
        }

        using (var authorityKey = keys.Load())
        using (var certificate = X509CertificateLoader.LoadCertificate(authority.Certificate))
        {
            // The check is that the stored authority certificate was signed by the key this
            // machine holds. A device that only copied the authority record cannot offer codes.
            if (!BranchAuthorityPolicy.KeySignedAuthority(authorityKey, certificate))
            {
                log.Write(LogLevel.Warning, LogArea, "pairing_offer_refused_not_the_coordinator"); // PII-free
                return null;
            }
        }

        var code = PairingCode.Generate();
        var salt = PairingCode.NewSalt();
        var issuedAt = clock.SystemUtc;
        var session = new PairingSessionRecord(
            ids.NewId(), branchUid, salt, PairingCode.Digest(code, salt),
            issuedAt, issuedAt + PairingCode.Lifetime, PairingState.Offered, 0, null);

        // Earlier offers are cancelled in the same transaction that inserts the new one. The new
        // code is added to memory only after that transaction returns, so a failed insert never
        // leaves a code that has no session.
        await writer.Submit(connection =>
        {
            var store = new PairingSessionStore(connection);
            foreach (var earlier in store.Offered(branchUid))
            {
                // Superseded in the same transaction the new offer commits in:
                // two live codes for one branch are never both real.
                store.Update(earlier with { State = PairingState.Closed });
                live.TryRemove(earlier.Uid, out _);
            }

            store.Insert(session, clock, confidence, deviceOrdinal);
            return 0;
        }, cancellationToken).ConfigureAwait(false);
        live[session.Uid] = code;

        log.Write(LogLevel.Information, LogArea, "pairing_offered",
            LogField.Identifier("session", session.Uid),
            LogField.Number("valid_seconds", (long)PairingCode.Lifetime.TotalSeconds));
        return new PairingOffer(session.Uid, code, session.ExpiresAtUtc);
    }

    /// <summary>Redeems a claim: no grant on any refusal, the branch's material on admission.</summary>
    public async Task<PairingOutcome> RedeemAsync(
        PairingClaim claim, byte[] serverCertificateHash, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(claim);
        ArgumentNullException.ThrowIfNull(serverCertificateHash);

        // Only the branch that runs the roster may issue: a common
        // role is a device of this branch, and the claim is refused as not
        // offered here. The refusal is audited like every other,
        // so a misrouted claim is visible rather than silent.
        var role = branchRole is null
            ? Application.Network.BranchRole.Coordinator
            : await branchRole(cancellationToken).ConfigureAwait(false);
        if (role != Application.Network.BranchRole.Coordinator)
        {
            log.Write(LogLevel.Warning, LogArea, "pairing_refused_not_coordinator",
                LogField.Identifier("device", claim.DeviceUid)); // PII-free
            return Refuse(claim, PairingVerdict.RefusedNotOffered);
        }

        // The licence relay is fetched before the write transaction opens, and
        // only once the branch is certainly the coordinator: the master token
        // never crosses a network inside a write transaction, and a
        // misrouted claim does not pay the master's licence.
        var relay = claim.RequestsMasterLicence && masterLicence is not null
            ? await masterLicence(cancellationToken).ConfigureAwait(false)
            : null;

        var authority = await writer.Submit(connection => new BranchAuthorityStore(connection).ReadCurrent(claim.BranchUid),
            cancellationToken).ConfigureAwait(false);
        if (authority is null)
        {
            return Refuse(claim, PairingVerdict.RefusedNotOffered);
        }

        var existing = await writer.Submit(connection => new DeviceCertificateStore(connection).Read(claim.DeviceUid),
            cancellationToken).ConfigureAwait(false);
        // A revoked certificate does not block re-pairing. The same device uid may be admitted
        // again and receives a new certificate.
        if (existing is { IsRevoked: false })
        {
            return Refuse(claim, PairingVerdict.RefusedAlreadyPaired);
        }

        var pending = await writer.Submit(connection => new PairingSessionStore(connection).Offered(claim.BranchUid),
            cancellationToken).ConfigureAwait(false);
        // Only the first offered session for the branch is tried. An offer made on another
        // coordinator instance, or before a restart, has no code in the in-memory map and is
        // refused as not offered, because the code itself is never stored.
        if (pending.Count == 0 || !live.TryGetValue(pending[0].Uid, out var code))
        {
            return Refuse(claim, PairingVerdict.RefusedNotOffered);
        }

        var session = pending[0];
        // The proof covers the code, both uids, the device key and the hash of the certificate
        // this side presented. A claim relayed over a different channel therefore computes a
        // different proof even with the right code.
        var expected = PairingProtocol.Proof(code, claim.BranchUid, claim.DeviceUid,
            claim.DevicePublicKey, serverCertificateHash);
        var verdict = PairingVerdict.Granted;
        var advanced = session;

        // The claim is judged and a refusal written in one write transaction, on the session as
        // stored then, so claims made at the same time each see the attempts counted before them.
        // A refusal still writes the advanced session, so failed attempts are counted durably. The
        // code is dropped from memory only once the session is cancelled or locked, so a wrong
        // guess leaves the code usable until then.
        await writer.Submit(connection =>
        {
            var store = new PairingSessionStore(connection);
            var current = store.Read(session.Uid) ?? session;
            verdict = PairingStateMachine.Evaluate(current, claim.BranchUid, clock.SystemUtc, claim.Proof, expected);
            advanced = PairingStateMachine.Advance(current, verdict, claim.DeviceUid);
            if (verdict != PairingVerdict.Granted)
            {
                store.Update(advanced);
            }

            return 0;
        }, cancellationToken).ConfigureAwait(false);
        if (verdict != PairingVerdict.Granted)
        {
            if (advanced.State is PairingState.Closed)
            {
                live.TryRemove(session.Uid, out _);
            }

            return Refuse(claim, verdict); // the entered code is never logged, audited or echoed
        }

        // This check runs after the session has been advanced to admitted but before anything is
        // written. A missing, lapsed, empty or oversized relay token therefore refuses without
        // issuing a certificate, ordinal or block.
        if (claim.RequestsMasterLicence && (relay is null || !relay.InForce || relay.Token is not { Length: > 0 and <= 4096 }))
        {
            return Refuse(claim, PairingVerdict.RefusedMasterUnlicensed);
        }

        var grant = await GrantAsync(claim, authority, advanced, cancellationToken).ConfigureAwait(false);
        if (claim.RequestsMasterLicence)
        {
            grant = grant with { MasterLicence = relay };
        }

        // The code is removed only after the grant commits. If GrantAsync throws, the code stays
        // in memory and the stored session keeps its prior state.
        live.TryRemove(session.Uid, out _);
        return new PairingOutcome(PairingVerdict.Granted, grant);
    }

    private async Task<PairingGrant> GrantAsync(
        PairingClaim claim, BranchAuthorityRecord authority, PairingSessionRecord session, CancellationToken cancellationToken)
    {
        var issuedAt = clock.SystemUtc;
        // The serial is made before the transaction, so the certificate bytes and the audited
        // serial match the stored record exactly.
        var serial = BranchAuthorityPolicy.NewSerial();

        // A missing private key makes this throw before any write. The session then remains as it
        // was stored and no grant is counted.
        using var authorityKey = keys.Load()
            ?? throw new InvalidOperationException("The branch authority's private key is unreadable, so this coordinator cannot issue (SEC-DEV-009).");
        using var authorityPublic = X509CertificateLoader.LoadCertificate(authority.Certificate);
        using var issuer = authorityPublic.CopyWithPrivateKey(authorityKey);
        using var leaf = BranchAuthorityPolicy.IssueDevice(
            issuer, claim.DevicePublicKey, claim.DeviceUid, claim.BranchUid, issuedAt, authority.NotAfter, serial);
        var der = leaf.Export(X509ContentType.Cert);

        // An existing pin salt travels too, so a returning device verifies the
        // pins it already holds instead of locking. An empty array means this
        // branch has no pins yet, and the returning device must learn that -
        // absence here once silently met a stale cache.
        var pinSalt = Array.Empty<byte>();
        var receiptKeys = new List<BranchReceiptKey>();
        // The session update, registration, authorisation, sequence block, certificate, pin salt
        // and receipt keys all commit together or not at all. Moving any of them out of this
        // lambda breaks the rule that a certificate implies an ordinal and a block.
        var ordinal = await writer.Submit(connection =>
        {
            new PairingSessionStore(connection).Update(session);
            var registry = new DeviceRegistry(connection);
            // A returning device keeps its existing registry record and ordinal. Only a device
            // unknown to the registry is registered as a new peer.
            var record = registry.Read(claim.DeviceUid)
                ?? registry.RegisterPeer(claim.DeviceUid, claim.DeviceName, claim.DevicePublicKey,
                    claim.BranchUid, 1, string.Empty, clock, confidence);
            registry.SetAuthState(claim.DeviceUid, DeviceAuthState.Authorised);

            // The device's own existing-row window: one statement, and the
            // snapshot its sync will run on already counts it.
            var allocator = new SequenceGrantAllocator(connection, clock, confidence, deviceOrdinal);
            foreach (var kind in Enum.GetValues<SequenceKind>())
            {
                allocator.Allocate(
                    claim.BranchUid, record.Ordinal, 1, kind, string.Empty,
                    SequenceGrantAllocator.BlockSize(kind));
            }

            // The certificate and the ordinal travel together and here:
            // a device never holds a certificate the roster does not know.
            new DeviceCertificateStore(connection).Issue(
                new DeviceCertificateRecord(claim.DeviceUid, authority.Uid, der, serial, issuedAt, authority.NotAfter, null, string.Empty),
                clock, confidence, deviceOrdinal);

            // The pin salt the device will run under, and the branch's current
            // receipt key: a device pairing after a rotation would otherwise
            // hold QR codes by every older key and none the branch signed now.
            pinSalt = BranchSecretAccess.CreatePinSalt(connection, claim.BranchUid);
            // A new receipt key is created only when a key source was supplied. With no source,
            // the device gets whatever keys already exist, which may be none.
            var source = keyMaterial;
            if (source is not null)
            {
                BranchSecretAccess.CreateReceiptQrKey(connection, ids, source, clock, confidence, deviceOrdinal);
            }
            foreach (var key in BranchSecretAccess.ReadReceiptQrKeys(connection))
            {
                // The material is copied into each grant entry, so the returned keys do not share
                // buffers with the store's records.
                receiptKeys.Add(new BranchReceiptKey(key.Uid, key.Generation,
                    key.Material.ToArray(), key.IsCurrent));
            }

            return record.Ordinal;
        }, cancellationToken).ConfigureAwait(false);

        // The audit is queued after the commit. A transaction that fails or is cancelled therefore
        // audits no admission, and the refusal path audits separately.
        audit.Enqueue(new AuditEvent
        {
            Action = AuditAction.DeviceRegistered, EntityType = AuditEntityType.Device, EntityUid = claim.DeviceUid,
            ActorUid = actorUid, BeforeValue = AuditValue.Absent,
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"ordinal={ordinal} serial={Convert.ToHexString(serial)}")),
            Reason = string.Empty, BranchUid = claim.BranchUid, RegisterUid = null, OnlineState = AuditOnlineState.Unknown,
        });

        log.Write(LogLevel.Information, LogArea, "pairing_granted",
            LogField.Identifier("session", session.Uid), LogField.Identifier("device", claim.DeviceUid),
            LogField.Number("ordinal", ordinal));
        return new PairingGrant(claim.BranchUid, ordinal, authority.Certificate, der, pinSalt, receiptKeys);
    }

    /// <summary>
    /// Every refusal is audited under the same action as an admission. The verdict name alone tells
    /// them apart, so queries on DeviceRegistered must read AfterValue.
    /// </summary>
    private PairingOutcome Refuse(PairingClaim claim, PairingVerdict verdict)
    {
        audit.Enqueue(new AuditEvent
        {
            Action = AuditAction.DeviceRegistered, EntityType = AuditEntityType.Device, EntityUid = claim.DeviceUid,
            ActorUid = actorUid, BeforeValue = AuditValue.Absent, AfterValue = AuditValue.FromText(verdict.ToString()),
            Reason = string.Empty, BranchUid = claim.BranchUid, RegisterUid = null, OnlineState = AuditOnlineState.Unknown,
        });
        log.Write(LogLevel.Warning, LogArea, "pairing_refused",
            LogField.Identifier("device", claim.DeviceUid), LogField.Text("verdict", verdict.ToString())); // PII-free, the code never
        return new PairingOutcome(verdict, null);
    }

    /// <summary>SHA-256 of the responder's DER certificate - the channel binding.</summary>
    public static byte[] CertificateHash(byte[] derCertificate)
    {
        ArgumentNullException.ThrowIfNull(derCertificate);
        // The result is always 32 bytes, whatever the length of the certificate.
        return SHA256.HashData(derCertificate);
    }
}
