using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Application.Licensing;

/// <summary>
/// A <c>state</c> or <c>nonce</c> parameter: generated, carried through the round-trip, returned
/// untouched, then compared on the way back.
/// </summary>
public static class OAuthSingleUseValue
{
    /// <summary>Sixteen bytes — 128 bits — of CSPRNG output, the floor BR5 sets.</summary>
    public const int RequiredEntropyBytes = 16;

    /// <summary>Encodes the one-use value from exactly <see cref="RequiredEntropyBytes"/> bytes of CSPRNG output.</summary>
    /// <remarks>
    /// The entropy is a parameter so this stays pure: the caller owns the CSPRNG. A value of the wrong
    /// length is refused rather than padded or truncated.
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// <paramref name="entropy"/> is not exactly 16 bytes.
    /// </exception>
    public static string FromEntropy(ReadOnlySpan<byte> entropy)
    {
        // Any other length is refused, never padded or truncated, so every value carries the full
        // 128 bits.
        if (entropy.Length != RequiredEntropyBytes)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"BR5 requires {RequiredEntropyBytes} bytes — 128 bits — from the OS CSPRNG; {entropy.Length} were supplied."),
                nameof(entropy));
        }

        // Sixteen bytes encode to 22 base64url characters with no padding, so the value can go
        // straight into a query string.
        return Base64Url.EncodeToString(entropy);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is the same value as <paramref name="expected"/>, comparing in
    /// time that does not depend on where the two first differ.
    /// </summary>
    /// <remarks>
    /// Ordinary comparison returns at the first mismatched character. <paramref name="candidate"/> being
    /// absent — a callback that never carried the parameter — is an ordinary mismatch, not an error.
    /// </remarks>
    public static bool EqualsInConstantTime(string expected, string? candidate)
    {
        // Only the candidate may be absent; a missing expected value is a caller error, not a
        // mismatch.
        ArgumentNullException.ThrowIfNull(expected);

        // A callback that never carried the parameter fails the check like any other mismatch.
        if (candidate is null)
        {
            // Returning here leaks only that the value was absent, not how much of it matched.
            return false;
        }

        // The fixed-time comparison is over bytes, so both ends are encoded the same way first.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(candidate));
    }
}
