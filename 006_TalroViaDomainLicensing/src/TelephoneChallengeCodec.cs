using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Security;

namespace TalroVia.Domain.Licensing;

/// <summary>The operation a telephone challenge belongs to.</summary>
public enum TelephoneChallengePurpose
{
    Recovery = 1,
    Onboarding = 2,
    Activation = 3,
    AccountLogin = 4,
    Trial = 5,

    /// <summary>The other names callers use for the purposes above; each shares its purpose's value.</summary>
    Setup = Onboarding,
    Activate = Activation,
}

public enum TelephoneChallengeDecodeError
{
    Malformed,
    UnsupportedVersion,
    WrongPurpose,
}

/// <summary>The outcome of checking a typed activation response.</summary>
public enum TelephoneResponseVerdict
{
    Matches,
    /// <summary>Not twenty-eight well-formed symbols.</summary>
    Incomplete,
    /// <summary>Right shape, wrong content in exactly one group.</summary>
    WrongGroup,
    /// <summary>Twenty-eight symbols that differ in more than one group.</summary>
    Wrong,

    /// <summary><see cref="Matches"/>, by its other name.</summary>
    Accepted = Matches,
}

/// <summary>The verdict on a typed response and, for one wrong group, its one-based number.</summary>
public readonly record struct TelephoneResponseCheck(TelephoneResponseVerdict Verdict, int Group);

/// <summary>A decoded telephone challenge.</summary>
public sealed record DecodedTelephoneChallenge(
    TelephoneChallengePurpose Purpose,
    byte[] DeviceReference,
    byte[] Nonce);

/// <summary>
/// Operation-agnostic telephone challenge and response codec.
///
/// A challenge carries a purpose, a truncated device reference, and a 48-bit
/// nonce, so a recovery challenge can never be answered as onboarding or
/// activation.
/// </summary>
public static class TelephoneChallengeCodec
{
    public const int ChallengeSymbols = 20;
    public const int ResponseSymbols = 28;
    public const int GroupSize = 4;
    private const int ReferenceBytes = 6;
    private const int NonceBytes = 6;
    private const int ResponseBytes = 17;

    /// <summary>Encode an immutable challenge under the given purpose.</summary>
    public static string Encode(TelephoneChallengePurpose purpose, ReadOnlySpan<byte> deviceReference, ReadOnlySpan<byte> nonce)
    {
        // An undefined purpose is reported as UnsupportedVersion, the same error Decode gives for
        // an unknown purpose code.
        if (!Enum.IsDefined(purpose))
        {
            throw new TelephoneChallengeCodecException(TelephoneChallengeDecodeError.UnsupportedVersion);
        }
        if (deviceReference.Length != ReferenceBytes || nonce.Length != NonceBytes)
        {
            throw new TelephoneChallengeCodecException(TelephoneChallengeDecodeError.Malformed);
        }

        // Packs purpose, six reference bytes and six nonce bytes as 4 + 48 + 48 = 100 bits,
        // exactly twenty five-bit symbols; the purpose sits in the top four bits.
        BigInteger value = (int)purpose;
        foreach (var b in deviceReference) value = (value << 8) | b;
        foreach (var b in nonce) value = (value << 8) | b;

        var builder = new StringBuilder(ChallengeSymbols);
        // Most significant symbol first, starting at shift 95 and stepping down by five to zero.
        for (var shift = (ChallengeSymbols - 1) * 5; shift >= 0; shift -= 5)
        {
            builder.Append("0123456789ABCDEFGHJKMNPQRSTVWXYZ"[(int)((value >> shift) & 31)]);
        }
        return builder.ToString();
    }

    /// <summary>Create a fresh random challenge bound to a device.</summary>
    public static string Create(TelephoneChallengePurpose purpose, string canonicalDeviceId, RandomNumberGenerator? random = null)
    {
        var reference = DeviceReferenceFor(canonicalDeviceId);
        // The nonce lives on the stack and holds 48 random bits; a supplied generator replaces the
        // system one.
        Span<byte> nonce = stackalloc byte[NonceBytes];
        if (random is null)
        {
            RandomNumberGenerator.Fill(nonce);
        }
        else
        {
            random.GetBytes(nonce);
        }

        return Encode(purpose, reference, nonce);
    }

    /// <summary>
    /// Decode a challenge. Undefined purposes are refused, and so is any
    /// purpose other than the expected one when it is given.
    /// </summary>
    public static DecodedTelephoneChallenge Decode(
        string input,
        TelephoneChallengePurpose? expected = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var text = NormaliseSymbols(input, ChallengeSymbols);
        if (text is null)
        {
            throw new TelephoneChallengeCodecException(TelephoneChallengeDecodeError.Malformed);
        }

        var value = BigInteger.Zero;
        foreach (var character in text)
        {
            // Normalisation has already left only alphabet symbols, so IndexOf is never -1 here.
            value = (value << 5) | "0123456789ABCDEFGHJKMNPQRSTVWXYZ".IndexOf(character, StringComparison.Ordinal);
        }

        // Bits 96 to 99 carry the purpose; a code outside the defined values, including zero, is
        // refused.
        var code = (int)((value >> 96) & 15);
        if (!Enum.IsDefined(typeof(TelephoneChallengePurpose), code))
        {
            throw new TelephoneChallengeCodecException(TelephoneChallengeDecodeError.UnsupportedVersion);
        }

        var purpose = (TelephoneChallengePurpose)code;
        if (expected is { } required && required != purpose)
        {
            throw new TelephoneChallengeCodecException(TelephoneChallengeDecodeError.WrongPurpose);
        }

        // The lower 96 bits split into reference (bits 48 to 95) and nonce (bits 0 to 47), each
        // restored to six bytes with leading zeros.
        var reference = ToFixedBytes((value >> 48) & ((BigInteger.One << 48) - 1), ReferenceBytes);
        var nonce = ToFixedBytes(value & ((BigInteger.One << 48) - 1), NonceBytes);
        return new DecodedTelephoneChallenge(purpose, reference, nonce);
    }

    /// <summary>Canonicalize a challenge read over the phone.</summary>
    public static string Canonicalise(string input)
    {
        // Round-tripping through Decode and Encode gives one spelling for any accepted variant,
        // which ComputeResponse needs because it MACs the text.
        var decoded = Decode(input);
        return Encode(decoded.Purpose, decoded.DeviceReference, decoded.Nonce);
    }

    /// <summary>The six-byte device reference a challenge carries for a device.</summary>
    public static byte[] DeviceReferenceFor(string canonicalDeviceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(canonicalDeviceId);
        // The reference is the first six bytes of SHA-256 over the UTF-8 device id, so distinct
        // devices can share a reference.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonicalDeviceId));
        return hash[..ReferenceBytes];
    }

    /// <summary>
    /// Compute the twenty-eight-symbol response for a challenge. The same
    /// secret answers every purpose; the purpose is bound through the
    /// challenge text.
    /// </summary>
    public static string ComputeResponse(ReadOnlySpan<byte> recoverySecret, string canonicalChallenge)
    {
        ArgumentException.ThrowIfNullOrEmpty(canonicalChallenge);

        // Only 17 of the 32 MAC bytes are used: 136 bits, of which the 28 symbols keep the low 140
        // bits, so the top symbol is always 0.
        Span<byte> mac = stackalloc byte[32];
        HMACSHA256.HashData(recoverySecret, Encoding.UTF8.GetBytes(canonicalChallenge), mac);

        BigInteger value = 0;
        foreach (var b in mac[..ResponseBytes])
        {
            value = (value << 8) | b;
        }
        // The MAC is cleared after its bytes are folded into the value.
        CryptographicOperations.ZeroMemory(mac);

        var builder = new StringBuilder(ResponseSymbols);
        for (var shift = (ResponseSymbols - 1) * 5; shift >= 0; shift -= 5)
        {
            builder.Append("0123456789ABCDEFGHJKMNPQRSTVWXYZ"[(int)((value >> shift) & 31)]);
        }
        return builder.ToString();
    }

    /// <summary>Check a typed response against its challenge, constant-time.</summary>
    public static TelephoneResponseCheck CheckResponse(string expected, string typed)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(typed);

        var normalised = NormaliseSymbols(typed, ResponseSymbols);
        // An expected value of the wrong length is reported as Incomplete, just like a badly typed
        // response.
        if (normalised is null || expected.Length != ResponseSymbols)
        {
            return new(TelephoneResponseVerdict.Incomplete, 0);
        }

        // The full comparison is fixed-time; the group search below runs only after a mismatch.
        if (CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(normalised),
            Encoding.ASCII.GetBytes(expected)))
        {
            return new(TelephoneResponseVerdict.Matches, 0);
        }

        // Locate the one differing group; more than one is simply wrong.
        var wrong = 0;
        // Seven groups of four symbols; group numbers reported back are one-based, so index 2
        // reports group 3.
        for (var index = 0; index < ResponseSymbols / GroupSize; index++)
        {
            if (!normalised.AsSpan(index * GroupSize, GroupSize).SequenceEqual(expected.AsSpan(index * GroupSize, GroupSize)))
            {
                if (wrong != 0) return new(TelephoneResponseVerdict.Wrong, 0);
                wrong = index + 1;
            }
        }
        return new(TelephoneResponseVerdict.WrongGroup, wrong);
    }

    /// <summary>
    /// Fold a symbol string to canonical form, or <see langword="null"/> when
    /// it is not well-formed.
    /// </summary>
    private static string? NormaliseSymbols(string input, int symbols)
    {
        Span<char> buffer = stackalloc char[symbols];
        // Normalisation must yield exactly the requested count; fewer or more symbols give null.
        if (!CrockfordBase32.TryNormalise(input.AsSpan(), buffer, out var count) || count != symbols)
        {
            return null;
        }
        return new string(buffer);
    }

    private static byte[] ToFixedBytes(BigInteger value, int length)
    {
        var bytes = new byte[length];
        var encoded = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        // A value wider than the field means the input carried more bits than the field allows and
        // is rejected as malformed.
        if (encoded.Length > length)
        {
            throw new TelephoneChallengeCodecException(TelephoneChallengeDecodeError.Malformed);
        }
        // Right-aligns the big-endian bytes, so a value of 0x01 in six bytes becomes 00 00 00 00
        // 00 01.
        encoded.CopyTo(bytes.AsSpan(length - encoded.Length));
        return bytes;
    }
}
