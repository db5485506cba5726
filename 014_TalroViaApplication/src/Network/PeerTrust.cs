using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Who a client certificate names, read out of it.
/// </summary>
/// <remarks>
/// The common name carries the device and the organisational unit carries the branch.
/// </remarks>
[EditionFeature(Feature.PeerDiscovery)]
public sealed record PeerIdentity(Guid DeviceUid, Guid BranchUid);

/// <summary>
/// Whether to admit a device that presents a client certificate.
/// </summary>
/// <remarks>
/// These are deliberately separate decisions. The certificate chain only establishes that a
/// client belongs to <i>a</i> branch; knowing which device, and whether that device is still
/// wanted, is a second question.
///
/// The clock in particular is a parameter, so the same certificate judges identically forever.
/// </remarks>
[EditionFeature(Feature.PeerDiscovery)]
public static class PeerTrustPolicy
{
    /// <summary>
    /// Whether <paramref name="certificate"/> names a device and a branch at all.
    /// </summary>
    /// <remarks>
    /// Deliberately simpler than <see cref="Evaluate"/>, and deliberately separate from it:
    /// chain, branch and revocation are not checked here.
    /// </remarks>
    public static bool TryReadIdentity(X509Certificate2 certificate, out PeerIdentity? identity)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        identity = null;

        // The device must appear as 32 hex digits with no hyphens ("N" format); any other form is
        // refused.
        if (!Guid.TryParseExact(
                certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                "N",
                out Guid deviceUid))
        {
            return false;
        }

        string? ou = OrganisationalUnitOf(certificate.Subject);
        // The branch must be in the same 32-hex-digit "N" format as the device.
        if (ou is null || !Guid.TryParseExact(ou, "N", out Guid branchUid))
        {
            return false;
        }

        identity = new PeerIdentity(deviceUid, branchUid);
        return true;
    }

    /// <summary>
    /// Judges a presented client certificate against the branch authority and the branch's
    /// revocation list.
    /// </summary>
    /// <param name="presented">The certificate the client offered; <see langword="null"/> when it offered none.</param>
    /// <param name="authority">This installation's own PKI — the certificate that <i>signed</i> branch certificates.</param>
    /// <param name="branchUid">The branch this node serves.</param>
    /// <param name="isRevoked">Whether a device has been revoked. Injected so the revocation list stays a sync concern.</param>
    /// <param name="now">The validity instant. Injected so the decision is reproducible.</param>
    /// <param name="identity">Who the certificate names, when the verdict is <see cref="PeerTrustVerdict.Trusted"/>.</param>
    public static PeerTrustVerdict Evaluate(
        X509Certificate2? presented,
        X509Certificate2 authority,
        Guid branchUid,
        Func<Guid, bool> isRevoked,
        DateTimeOffset now,
        out PeerIdentity? identity)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(isRevoked);
        identity = null;

        if (presented is null) return PeerTrustVerdict.RefusedNoCertificate;

        // A malformed subject is reported before the chain is built, so an unparseable certificate
        // never costs a chain build.
        if (!TryReadIdentity(presented, out PeerIdentity? parsed) || parsed is null)
        {
            return PeerTrustVerdict.RefusedMalformedSubject;
        }

        // The branch is compared before the chain, so a certificate from another branch is refused
        // without being validated.
        if (parsed.BranchUid != branchUid) return PeerTrustVerdict.RefusedWrongBranch;

        using var chain = new X509Chain();
        // Only the supplied authority is trusted as a root; the machine's own root store plays no
        // part.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(authority);

        // This is a private PKI. Revocation here is the branch's own list, consulted below —
        // a stock CRL/OCSP endpoint could never be reached from a branch with no internet,
        // which is the entire reason the PKI is local.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        // Validity is judged at the injected instant rather than the current clock.
        chain.ChainPolicy.VerificationTime = now.UtcDateTime;
        if (!chain.Build(presented)) return PeerTrustVerdict.RefusedChain;

        // Revocation is consulted only after the chain succeeds, and keyed by the device, not the
        // certificate.
        if (isRevoked(parsed.DeviceUid)) return PeerTrustVerdict.RefusedRevoked;

        identity = parsed;
        return PeerTrustVerdict.Trusted;
    }

    /// <summary>The verdict as it is written to a log.</summary>
    public static string ToLogValue(PeerTrustVerdict verdict) =>
        verdict.ToString().ToLower(CultureInfo.InvariantCulture);

    private static string? OrganisationalUnitOf(string subject)
    {
        // A branch certificate's subject is exactly CN=<device>, OU=<branch>. Matching the
        // attribute type at the start of each part keeps "OU=" from matching inside another
        // value.
        foreach (string part in subject.Split(','))
        {
            string trimmed = part.Trim();
            if (trimmed.StartsWith("OU=", StringComparison.OrdinalIgnoreCase))
            {
                // The first OU attribute wins; a value containing a comma would be cut at that
                // comma by the split.
                return trimmed[3..].Trim();
            }
        }
        return null;
    }
}
