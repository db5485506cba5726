using System.Security.Cryptography;

namespace TalroVia.Domain.Licensing;

/// <summary>A decoded recovery challenge.</summary>
public sealed record DecodedTelephoneRecoveryChallenge(byte[] DeviceReference, byte[] Nonce);

/// <summary>A telephone challenge failure.</summary>
public sealed class TelephoneChallengeCodecException(TelephoneChallengeDecodeError error)
    : Exception($"Telephone challenge {error.ToString().ToLowerInvariant()}.")
{
    /// <summary>
    /// Decode and Encode failures share this one error kind, so callers switch on Error rather than
    /// on the message.
    /// </summary>
    public TelephoneChallengeDecodeError Error { get; } = error;
}

/// <summary>
/// Recovery challenge codec: the generic purpose-bound codec fixed to its
/// purpose, so a recovery challenge can never be answered as onboarding or
/// activation.
/// </summary>
public static class TelephoneRecoveryChallengeCodec
{
    public static string Encode(ReadOnlySpan<byte> deviceReference, ReadOnlySpan<byte> nonce) =>
        TelephoneChallengeCodec.Encode(TelephoneChallengePurpose.Recovery, deviceReference, nonce);

    /// <summary>Create a fresh random recovery challenge bound to a device.</summary>
    public static string Create(string canonicalDeviceId, RandomNumberGenerator? random = null) =>
        TelephoneChallengeCodec.Create(TelephoneChallengePurpose.Recovery, canonicalDeviceId, random);

    /// <summary>Decode a recovery challenge, refusing other purposes as unsupported.</summary>
    public static DecodedTelephoneRecoveryChallenge Decode(string input)
    {
        // A challenge for another purpose is rethrown as UnsupportedVersion, so recovery callers
        // never see WrongPurpose; every other error passes through unchanged.
        DecodedTelephoneChallenge decoded;
        try
        {
            decoded = TelephoneChallengeCodec.Decode(input, TelephoneChallengePurpose.Recovery);
        }
        catch (TelephoneChallengeCodecException ex) when (ex.Error == TelephoneChallengeDecodeError.WrongPurpose)
        {
            throw new TelephoneChallengeCodecException(TelephoneChallengeDecodeError.UnsupportedVersion);
        }

        return new DecodedTelephoneRecoveryChallenge(decoded.DeviceReference, decoded.Nonce);
    }

    /// <summary>Canonicalize a recovery challenge read over the phone.</summary>
    public static string Canonicalise(string input)
    {
        // Decode first so any non-recovery challenge is refused before it is re-encoded.
        var decoded = Decode(input);
        return Encode(decoded.DeviceReference, decoded.Nonce);
    }

    /// <summary>The six-byte device reference a challenge carries for a device.</summary>
    public static byte[] DeviceReferenceFor(string canonicalDeviceId) =>
        TelephoneChallengeCodec.DeviceReferenceFor(canonicalDeviceId);

    /// <summary>Compute the twenty-eight-symbol response for this device.</summary>
    public static string ComputeResponse(ReadOnlySpan<byte> recoverySecret, string canonicalChallenge) =>
        TelephoneChallengeCodec.ComputeResponse(recoverySecret, canonicalChallenge);
}
