using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Time;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Keyring;

namespace TalroVia.Persistence.Network;

/// <summary>
/// Makes sure a branch has its one authority. A branch with none gets one here: a new P-256 key,
/// kept in the keyring, and its self-signed certificate as the branch's current authority. A
/// branch that has one is left as it is; when this computer holds the key that signed it, this
/// computer also gets its own device certificate under it, the one its branch channel presents.
/// A computer that only received the authority (a till) holds no key and issues nothing.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.NetworkAccess)]
public sealed class BranchAuthorityIssuer
{
    private const string LogArea = "persistence.network.branch_authority";

    private readonly DatastoreWriter writer;
    private readonly BranchAuthorityKeyStore keys;
    private readonly IClock clock;
    private readonly Func<TimeConfidence> confidence;
    private readonly IIdGenerator ids;
    private readonly int deviceOrdinal;
    private readonly ILog log;

    public BranchAuthorityIssuer(DatastoreWriter writer, BranchAuthorityKeyStore keys, IClock clock, Func<TimeConfidence> confidence,
        IIdGenerator ids, int deviceOrdinal, ILog log)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(log);
        this.writer = writer;
        this.keys = keys;
        this.clock = clock;
        this.confidence = confidence;
        this.ids = ids;
        this.deviceOrdinal = deviceOrdinal;
        this.log = log;
    }

    /// <summary>Loads or issues the authority of <paramref name="branchUid"/>, and this computer's certificate under it.</summary>
    public async Task<BranchAuthorityOutcome> EnsureIssuedAsync(Guid branchUid)
    {
        if (branchUid == Guid.Empty)
        {
            return new BranchAuthorityOutcome(BranchAuthorityVerdict.NoBranchYet, null);
        }

        var current = await writer.Submit(connection => new BranchAuthorityStore(connection).ReadCurrent(branchUid))
            .ConfigureAwait(false);
        if (current is not null)
        {
            using var held = keys.Load();
            using var certificate = X509CertificateLoader.LoadCertificate(current.Certificate);
            if (!BranchAuthorityPolicy.KeySignedAuthority(held, certificate))
            {
                return new BranchAuthorityOutcome(BranchAuthorityVerdict.NoKeyCustody, current);
            }

            await EnsureOwnCertificateAsync(current, certificate, held!).ConfigureAwait(false);
            return new BranchAuthorityOutcome(BranchAuthorityVerdict.AlreadyIssued, current);
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var now = clock.Effective;
        using var authority = BranchAuthorityPolicy.CreateAuthority(key, branchUid, now);
        // The key is kept before the certificate is recorded, so a recorded authority always has
        // its key on this computer.
        keys.Save(key);
        var der = authority.Export(X509ContentType.Cert);
        var serial = authority.SerialNumberBytes.ToArray();
        var issued = await writer.Submit(connection =>
        {
            var store = new BranchAuthorityStore(connection);
            // Another start may have issued one meanwhile; the branch keeps the first.
            return store.ReadCurrent(branchUid) ?? store.Insert(ids.NewId(), branchUid, BranchAuthorityPolicy.AuthoritySubject(branchUid),
                der, serial, authority.NotBefore.ToUniversalTime(), authority.NotAfter.ToUniversalTime(), clock, confidence, deviceOrdinal);
        }).ConfigureAwait(false);
        log.Write(LogLevel.Information, LogArea, "branch_authority_issued");
        using var recorded = X509CertificateLoader.LoadCertificate(issued.Certificate);
        if (BranchAuthorityPolicy.KeySignedAuthority(key, recorded))
        {
            await EnsureOwnCertificateAsync(issued, recorded, key).ConfigureAwait(false);
            return new BranchAuthorityOutcome(BranchAuthorityVerdict.Issued, issued);
        }

        return new BranchAuthorityOutcome(BranchAuthorityVerdict.NoKeyCustody, issued);
    }

    /// <summary>
    /// Issues this computer's device certificate under <paramref name="authority"/> when it has none
    /// standing under it, for the public key its device row holds.
    /// </summary>
    private Task EnsureOwnCertificateAsync(BranchAuthorityRecord authority, X509Certificate2 authorityCertificate, ECDsa authorityKey) =>
        writer.Submit(connection =>
        {
            var self = new DeviceRegistry(connection).ReadSelf();
            if (self?.PublicKey is not { Length: > 0 } publicKey)
            {
                return;
            }

            var certificates = new DeviceCertificateStore(connection);
            var existing = certificates.Read(self.Uid);
            if (existing is { IsRevoked: false } && existing.AuthorityUid == authority.Uid)
            {
                return;
            }

            var issuedAt = clock.Effective;
            var serial = BranchAuthorityPolicy.NewSerial();
            using var issuer = authorityCertificate.CopyWithPrivateKey(authorityKey);
            using var leaf = BranchAuthorityPolicy.IssueDevice(issuer, publicKey, self.Uid, authority.BranchUid, issuedAt,
                authority.NotAfter, serial);
            certificates.Issue(
                new DeviceCertificateRecord(self.Uid, authority.Uid, leaf.Export(X509ContentType.Cert), serial, issuedAt,
                    authority.NotAfter, null, string.Empty),
                clock, confidence, deviceOrdinal);
        });
}
