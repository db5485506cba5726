using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Core.Security;

namespace TalroVia.Application.Network;

/// <summary>
///   The short human-readable secret that admits a new device.
///
///   <para>
///     Symbols come from <see cref="CrockfordBase32" />. Grouping is for display only; the
///     code is stored, compared and normalised without the space.
///   </para>
///
///   <para>
///     The server keeps only <c>SHA-256(salt ‖ code)</c> with its own random salt. A
///     six-character code is guessable by enumeration, hence the lifetime and the attempt limit.
///   </para>
/// </summary>
[EditionFeature(Feature.LocalNetwork)]
public static class PairingCode
{
    /// <summary>Five minutes.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    /// <summary>Six symbols of 32, so 30 bits.</summary>
    public const int SymbolCount = 6;

    /// <summary>
    /// Display groups of three split the six symbols into two halves.
    /// </summary>
    public const int GroupSize = 3;

    /// <summary>Sixteen bytes of random salt per code.</summary>
    public const int SaltLength = 16;

    /// <summary>The full SHA-256 digest width the pairing row stores.</summary>
    public const int HashLength = 32;

    /// <summary>Failed pairings after which a code is withdrawn, against an enumeration of <c>32^6</c>.</summary>
    public const int AttemptLimit = 5;

    /// <summary>Draws <see cref="SymbolCount" /> bytes from the OS CSPRNG and masks each to its low five bits, which is uniform over the 32-symbol alphabet.</summary>
    public static string Generate()
    {
        var bytes = RandomNumberGenerator.GetBytes(SymbolCount);
        try
        {
            Span<char> chars = stackalloc char[SymbolCount];
            for (var i = 0; i < SymbolCount; i++)
            {
                // Masking to the low five bits keeps each value in 0–31; with 256 a multiple of 32
                // no symbol is favoured.
                chars[i] = CrockfordBase32.Encode(bytes[i] & 0b1_1111);
            }

            return new string(chars);
        }
        finally
        {
            // The raw random bytes determine the code, so they are cleared even if encoding
            // throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>Normalises <paramref name="text" /> to a code; false unless it normalises to exactly <see cref="SymbolCount" /> symbols.</summary>
    public static bool TryParse(ReadOnlySpan<char> text, out string? code)
    {
        Span<char> destination = stackalloc char[SymbolCount];
        // A wrong symbol count fails even when normalisation succeeds, so five or seven symbols
        // are rejected rather than truncated or padded.
        if (!CrockfordBase32.TryNormalise(text, destination, out var count) || count != SymbolCount)
        {
            code = null;
            return false;
        }

        code = new string(destination);
        return true;
    }

    /// <summary>three, a space, three — the form on the picker and the receipt.</summary>
    public static string ToDisplayString(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        if (code.Length != SymbolCount)
        {
            throw new ArgumentException("A pairing code is six symbols (SEC-DEV-006).", nameof(code));
        }

        // For "ABCDEF" this yields "ABC DEF"; only the display form carries the space.
        return string.Concat(code.AsSpan(0, GroupSize), " ", code.AsSpan(GroupSize));
    }

    /// <summary>SHA-256 of the code's UTF-8 bytes, the HMAC key for <see cref="PairingProtocol.Proof" />.</summary>
    public static byte[] Key(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        return SHA256.HashData(Encoding.UTF8.GetBytes(code));
    }

    /// <summary>SHA-256 over the salt followed by the code's UTF-8 bytes.</summary>
    public static byte[] Digest(string code, ReadOnlySpan<byte> salt)
    {
        ArgumentNullException.ThrowIfNull(code);
        if (salt.Length != SaltLength)
        {
            throw new ArgumentException("A pairing salt is sixteen bytes.", nameof(salt));
        }

        // Forty bytes fits the sixteen-byte salt plus up to twenty-four UTF-8 bytes of code; a
        // six-symbol code uses six, so the buffer holds 22 in the usual case.
        Span<byte> block = stackalloc byte[40];
        salt.CopyTo(block);
        var written = Encoding.UTF8.GetBytes(code.AsSpan(), block[SaltLength..]);
        var digest = new byte[HashLength];
        // Only the written prefix is hashed, so the unused tail of the stack buffer never enters
        // the digest.
        SHA256.HashData(block[..(SaltLength + written)], digest);
        // The block holds the plain code next to its salt, so it is wiped before returning.
        CryptographicOperations.ZeroMemory(block);

        return digest;
    }

    /// <summary>
    /// Each code gets a fresh salt, so equal codes issued at different times store different
    /// digests.
    /// </summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltLength);
}
