using System.Security.Cryptography.X509Certificates;
using TalroVia.Application.Network;

namespace TalroVia.Adapters.Lan;

/// <summary>
/// One peer conversation's answer to "may this one talk to me?": this branch's identity and certificate, the pinned
/// <see cref="Authority"/> (null until this branch has been paired) and a revocation check. The presentation collection
/// is built once, at construction, because this branch's own identity never changes.
/// </summary>
public sealed class PeerChannelOptions
{
    public PeerChannelOptions(Guid branchUid, X509Certificate2 ownCertificate, X509Certificate2 authority,
        Func<Guid, bool> isRevoked)
    {
        // Only isRevoked is null-checked; a null authority is a legal unpaired state, and a null
        // own certificate is handled below.
        ArgumentNullException.ThrowIfNull(isRevoked);
        BranchUid = branchUid;
        OwnCertificate = ownCertificate;
        Authority = authority;
        this.isRevoked = isRevoked;
        // Without an own certificate the presentation set is empty instead of holding a null
        // entry.
        OwnCertificateCollection = ownCertificate is null ? new X509CertificateCollection() : [ownCertificate];
    }

    private readonly Func<Guid, bool> isRevoked;

    /// <summary>
    /// THIS BRANCH'S own identity - never the peer's.
    /// </summary>
    public Guid BranchUid { get; }
    /// <summary>This branch's own certificate.</summary>
    public X509Certificate2 OwnCertificate { get; }

    /// <summary>
    /// The authority known BEFORE the peer has spoken. Null means "not yet paired" - a state the judgement answers for
    /// itself, never a reason to fall back to anything looser.
    /// </summary>
    public X509Certificate2 Authority { get; }

    /// <summary>The per-connection presentation set, cached at construction.</summary>
    public X509CertificateCollection OwnCertificateCollection { get; }

    /// <summary>Judge one presented peer certificate against the pinned authority.</summary>
    public PeerTrustVerdict Judge(X509Certificate2? presented, DateTimeOffset now, out PeerIdentity? identity)
    {
        identity = null;
        var pinned = Authority;
        // An unpaired branch has nothing to check against, so every peer is answered NoCertificate
        // rather than judged loosely; identity stays null.
        return pinned is null
            ? PeerTrustVerdict.RefusedNoCertificate
            : PeerTrustPolicy.Evaluate(presented, pinned, BranchUid, isRevoked, now, out identity);
    }
}
