using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// Checks a licence token's signature against the resolved verification keys.
/// </summary>
[EditionFeature(Feature.LaptopVerification)]
public sealed class LicenceTokenSignatureVerifier : ILicenceTokenSignatureVerifier
{
    private readonly ILicenceVerificationKeyResolver keys;

    public LicenceTokenSignatureVerifier(ILicenceVerificationKeyResolver keys)
    {
        this.keys = keys ?? throw new ArgumentNullException(nameof(keys));
    }

    /// <summary>
    /// Returns the decoded token, or null when its signature does not verify.
    /// </summary>
    public DecodedLicenceToken? Verify(ReadOnlySpan<byte> tokenBytes)
    {
        // A validation failure becomes null, so callers treat an unverifiable stored token as
        // absent rather than catching an exception.
        try
        {
            // All verification uses the keys the resolver supplies; this class holds no keys of
            // its own.
            return LicenceTokenValidator.VerifySignature(tokenBytes, keys);
        }
        catch (LicenceTokenValidationException)
        {
            return null;
        }
    }
}
