using System.Buffers;
using TalroVia.Application.Updates;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The version word on the magic port's frames.
/// </summary>
/// <remarks>
/// A version that once had to be broadcast to be heard is now spoken over the connection the
/// handshake already authenticated, so <i>what a peer believes about another's version</i> can
/// no longer be anyone's word on the open network.
/// </remarks>
[EditionFeature(Feature.PeerDiscovery)]
public static class PeerVersionWire
{
    /// <summary>The most a version word is ever given, and so the most its length byte can say.</summary>
    public const int MaximumLength = 32;

    /// <summary>The length of an acknowledgement.</summary>
    public const int AckLength = 1;

    /// <summary>Every character the release text is allowed to be — digits, ASCII letters, the dot and the hyphen.</summary>
    private static readonly SearchValues<char> Allowed =
        SearchValues.Create("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz.-");

    /// <summary>
    /// Encodes <paramref name="version"/>'s release part as a length-prefixed ASCII word, and
    /// reports whether it could be.
    /// </summary>
    /// <remarks>
    /// The build is <i>stripped</i> here, not refused: it names a machine rather than a release.
    /// </remarks>
    public static bool TryEncode(string version, out byte[] payload)
    {
        payload = [];
        string stripped = Strip(version);
        // An empty result, whether from blank input or a string beginning with "+", is refused, as
        // is anything over 32 characters or containing a character outside the allowed set.
        if (stripped.Length > MaximumLength || stripped.Length is 0
            || stripped.AsSpan().ContainsAnyExcept(Allowed))
        {
            return false;
        }

        byte[] ascii = System.Text.Encoding.ASCII.GetBytes(stripped);
        payload = new byte[1 + ascii.Length];
        // The length fits in one byte because it is at most 32.
        payload[0] = (byte)ascii.Length;
        ascii.CopyTo(payload, 1);
        return true;
    }

    /// <summary>
    /// Reads the word back, or reports it malformed.
    /// </summary>
    /// <param name="source">The payload, without its frame header.</param>
    /// <param name="version">The release text.</param>
    public static bool TryDecode(ReadOnlySpan<byte> source, out string version)
    {
        version = string.Empty;
        // At least one character, at most 32, and the length byte must match the remaining bytes
        // exactly; for example, a payload of 6 bytes must start with 5.
        if (source.Length < 2 || source[0] is < 1 or > MaximumLength
            || source.Length != 1 + source[0])
        {
            return false;
        }

        ReadOnlySpan<byte> word = source[1..];
        foreach (byte b in word)
        {
            // Bytes above 127 are refused before the cast, so no non-ASCII byte can pass as an
            // allowed character.
            if (b > 127 || !Allowed.Contains((char)b)) return false;
        }

        version = System.Text.Encoding.ASCII.GetString(word);
        return true;
    }

    /// <summary>The acknowledgement that closes an answered exchange: one nonzero byte.</summary>
    public static byte[] EncodeAck() => [1];

    /// <summary>Whether a reply is an acknowledgement and nothing else.</summary>
    public static bool IsAck(ReadOnlySpan<byte> source) => source.Length == 1 && source[0] == 1;

    /// <summary>Whatever is before the first <c>+</c>, trimmed.</summary>
    public static string Strip(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return string.Empty;

        string trimmed = version.Trim();
        // For example, "2.4.1+build7" becomes "2.4.1".
        int plus = trimmed.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? trimmed : trimmed[..plus];
    }
}
