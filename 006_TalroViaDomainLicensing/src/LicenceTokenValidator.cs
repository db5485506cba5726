using System.Security.Cryptography;

namespace TalroVia.Domain.Licensing;

/// <summary>Immutable device context for one validation.</summary>
public sealed record LicenceValidationContext(Guid DeviceId, byte[] DeviceBinding, DateTimeOffset EffectiveNow);

/// <summary>Thrown when licence token validation fails.</summary>
public sealed class LicenceTokenValidationException(LicenceValidationFailure failure)
    : Exception($"Licence token validation failed: {failure}.")
{
    public LicenceValidationFailure Failure { get; } = failure;
}

/// <summary>The failure reason for a rejected token.</summary>
public enum LicenceValidationFailure
{
    MalformedToken,
    UnsupportedVersion,
    UnsupportedAlgorithm,
    UnknownSigningKey,
    InvalidSignature,
    WrongDevice,
    NotYetValid,
    Expired,

    /// <summary>Not raised by this validator; callers that judge a revoked lineage name it.</summary>
    RevokedLineageChain,

    /// <summary>The other names callers use for the failures above; each shares its failure's value.</summary>
    DeviceBindingMismatch = WrongDevice,
    ExhaustedConfirmationExpired = Expired,
}

/// <summary>
/// Resolves a signed token's key identifier to its public verification key.
/// A resolver that cannot find the key returns <see langword="false"/>.
/// </summary>
public interface ILicenceVerificationKeyResolver
{
    bool TryResolve(string keyId, out ECParameters parameters);
}

/// <summary>
/// Verifies a signed licence token and evaluates its claims against the device.
///
/// This validator never reads or writes the stored copy.
///
/// Signatures are SHA-256 ECDSA in IEEE P1363's fixed-field concatenation
/// (raw <c>r || s</c>).
/// A token is still valid at the exact moment of its hard expiry.
/// </summary>
public static class LicenceTokenValidator
{
    /// <summary>Permitted clock skew for a claim not yet valid.</summary>
    public static readonly TimeSpan NotBeforeTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Decodes and checks the signature only; device binding and the validity window are left to
    /// Validate, so a token returned here may still be for another machine or expired.
    /// </summary>
    public static DecodedLicenceToken VerifySignature(
        ReadOnlySpan<byte> tokenBytes,
        ILicenceVerificationKeyResolver keyResolver)
    {
        ArgumentNullException.ThrowIfNull(keyResolver);

        DecodedLicenceToken token;
        try
        {
            token = LicenceTokenCodec.Decode(tokenBytes);
        }
        catch (LicenceTokenCodecException ex)
        {
            // Only version and algorithm errors keep their own reason; every other decode error,
            // including an invalid claim, surfaces as MalformedToken.
            throw new LicenceTokenValidationException(ex.Error switch
            {
                LicenceTokenDecodeError.UnsupportedVersion => LicenceValidationFailure.UnsupportedVersion,
                LicenceTokenDecodeError.UnsupportedAlgorithm => LicenceValidationFailure.UnsupportedAlgorithm,
                _ => LicenceValidationFailure.MalformedToken,
            });
        }

        // The key is chosen by the token's own key identifier, so a token naming a key the
        // resolver lacks is refused before any signature work.
        if (!keyResolver.TryResolve(token.Claims.KeyId, out var parameters))
        {
            throw new LicenceTokenValidationException(LicenceValidationFailure.UnknownSigningKey);
        }

        using var ecdsa = ECDsa.Create(parameters);
        // The signature must be raw r || s of fixed width; a DER-encoded signature over the same
        // bytes fails here.
        var verified = ecdsa.VerifyData(
            token.SignedBytes,
            token.Signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        if (!verified)
        {
            throw new LicenceTokenValidationException(LicenceValidationFailure.InvalidSignature);
        }

        return token;
    }

    /// <summary>Verify the signature, then require the device and live window to match.</summary>
    public static DecodedLicenceToken Validate(
        ReadOnlySpan<byte> tokenBytes,
        LicenceValidationContext context,
        ILicenceVerificationKeyResolver keyResolver)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(keyResolver);

        // A missing or non-32-byte binding on the device side is treated as a device mismatch
        // before the token is even decoded.
        if (context.DeviceBinding is not { Length: 32 })
        {
            throw new LicenceTokenValidationException(LicenceValidationFailure.WrongDevice);
        }

        var token = VerifySignature(tokenBytes, keyResolver);
        var claims = token.Claims;

        // Device first: a token minted for another machine is the stronger
        // signal than a token that is merely stale.
        if (claims.DeviceId != context.DeviceId
            || !claims.DeviceBinding.AsSpan().SequenceEqual(context.DeviceBinding))
        {
            throw new LicenceTokenValidationException(LicenceValidationFailure.WrongDevice);
        }

        // Up to five minutes early is accepted: with NotBefore at 10:05, an effective time of
        // 10:00 passes and 09:59 fails.
        if (context.EffectiveNow + NotBeforeTolerance < claims.NotBefore)
        {
            throw new LicenceTokenValidationException(LicenceValidationFailure.NotYetValid);
        }

        // Strictly greater, so a token is still accepted at the exact instant of HardExpiry.
        if (context.EffectiveNow > claims.HardExpiry)
        {
            throw new LicenceTokenValidationException(LicenceValidationFailure.Expired);
        }

        return token;
    }
}
