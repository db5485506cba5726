// Stand-in for the TelmeZo cloud: the base64url text the wire uses for keys, secrets and digests.
namespace TelmeZoCloud;

/// <summary>Unpadded base64url, as TalroVia's client writes it.</summary>
public static class WireText
{
    public static string Base64Url(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <exception cref="FormatException">The text is not base64url.</exception>
    public static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
    }
}
