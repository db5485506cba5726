using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Network;

/// <summary>
/// A received master licence token, judged. The check is a function of its inputs alone — no
/// clock read, no file read, no peer lookup — so it can be exercised without a socket in the way.
///
/// It is the networked counterpart of <see cref="TalroVia.Application.Licensing.EditionLicence"/>:
/// that one asks "does this machine's own token say I may run"; this one asks the same of a
/// *peer's* token.
/// </summary>
[EditionFeature(Feature.PosTerminalServer)]
public static class MasterLicenceCheck
{
    /// <summary>The SPKI-derived binding of a DER certificate. Identity, not exact bytes: a
    /// certificate loads to the same SubjectPublicKeyInfo however it was encoded. Returns null when
    /// the certificate carries no ECDSA key or cannot be loaded.
    /// </summary>
    public static byte[]? BindingOfCertificate(ReadOnlySpan<byte> certificateDer)
    {
        if (certificateDer.IsEmpty) return null;
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(certificateDer);
            using var key = certificate.GetECDsaPublicKey();
            return key is null ? null : DeviceIdentity.BindingFromSpki(key.ExportSubjectPublicKeyInfo());
        }
        catch (CryptographicException) { return null; }
    }

    /// <summary>Judges a relayed master licence.
    ///
    /// <paramref name="masterDeviceUid"/> and <paramref name="masterBinding"/> describe the device
    /// the certificate the relay arrived under actually belongs to; the token is validated against
    /// them rather than against what the relay itself declares.
    ///
    /// <paramref name="sealedBusiness"/> is what this device was admitted under. Names a different
    /// shop and the answer is <see cref="MasterLicenceVerdict.OtherShop"/> no matter how valid the
    /// token otherwise is.</summary>
    public static MasterLicenceJudgement Judge(
        MasterLicenceRelay? relay,
        Guid masterDeviceUid,
        byte[]? masterBinding,
        Guid? sealedBusiness,
        long knownRevocationEpoch,
        ILicenceVerificationKeyResolver keys,
        DateTimeOffset effectiveNow)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // An absent or empty token is Missing, not NotGenuine, so a master with no licence is told
        // apart from one sending a bad one.
        if (relay is null || relay.Token is not { Length: > 0 })
            return new MasterLicenceJudgement(MasterLicenceVerdict.Missing, null);
        // The binding is 32 bytes; a missing or wrong-length one means no key to hold the token
        // against, so validation is not attempted.
        if (masterBinding is null || masterBinding.Length != 32)
            return new MasterLicenceJudgement(MasterLicenceVerdict.NotTheMastersKey, null);

        DecodedLicenceToken token;
        try
        {
            // Validation uses the device uid and binding of the certificate the relay arrived
            // under, never the relay's own claims, so a token cannot be borrowed by another
            // device.
            token = LicenceTokenValidator.Validate(
                relay.Token,
                new LicenceValidationContext(masterDeviceUid, masterBinding, effectiveNow),
                keys);
        }
        catch (LicenceTokenValidationException failure)
        {
            var verdict = failure.Failure switch
            {
                // The token is committed to some other key entirely.
                LicenceValidationFailure.DeviceBindingMismatch
                    => MasterLicenceVerdict.NotTheMastersKey,

                // Genuine and correctly bound, but no longer in good standing.
                LicenceValidationFailure.ExhaustedConfirmationExpired
                    or LicenceValidationFailure.RevokedLineageChain
                    => MasterLicenceVerdict.Lapsed,

                // Everything else is "this token is not what it needs to be".
                _ => MasterLicenceVerdict.NotGenuine,
            };
            return new MasterLicenceJudgement(verdict, null);
        }

        var claims = token.Claims;
        // The edition is judged as Terminal: the peer's token must license what this terminal
        // runs.
        if (EditionLicence.Judge(claims, ProductEdition.Terminal) != EditionFit.Fits)
            return new MasterLicenceJudgement(MasterLicenceVerdict.OtherEdition, token);

        // The certificates address the device; the business names the scope.
        if (claims.BusinessId != relay.BusinessUid)
            return new MasterLicenceJudgement(MasterLicenceVerdict.OtherShop, token);
        // The relay's declared business is checked first, then the one this device was sealed
        // under; without a seal only the relay's claim has to agree.
        if (sealedBusiness is { } sealed_ && sealed_ != claims.BusinessId)
            return new MasterLicenceJudgement(MasterLicenceVerdict.OtherShop, token);

        // A subscription with no expiry counts as lapsed, and expiry is exclusive: at exactly the
        // expiry instant it has lapsed.
        if (claims.Kind == LicenceKind.Subscription
            && (claims.SubscriptionExpiry is not { } expiry || effectiveNow >= expiry))
            return new MasterLicenceJudgement(MasterLicenceVerdict.Lapsed, token);

        // The higher of the locally known and the relayed epoch wins, so a relay cannot lower the
        // bar below what this device has already seen.
        if (claims.RevocationEpoch < Math.Max(knownRevocationEpoch, relay.RevocationEpoch))
            return new MasterLicenceJudgement(MasterLicenceVerdict.Revoked, token);

        // Checked last: the token itself is sound, but the master reports it is not the one
        // currently in force.
        if (!relay.InForce)
            return new MasterLicenceJudgement(MasterLicenceVerdict.NotInForce, token);

        return new MasterLicenceJudgement(MasterLicenceVerdict.Valid, token);
    }
}

/// <summary>How a received relayed master licence was judged: a verdict, and the decoded token
/// whenever it got far enough to be decoded.</summary>
[EditionFeature(Feature.PosTerminalServer)]
public sealed record MasterLicenceJudgement(MasterLicenceVerdict Verdict, DecodedLicenceToken? Token)
{
    public bool IsValid => Verdict == MasterLicenceVerdict.Valid;
}
