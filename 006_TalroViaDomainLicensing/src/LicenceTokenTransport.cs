/*
 * Wraps token bytes in unpadded Base64URL text and back, with every decode failure reported as
 * LicenceTokenTransportException.
 */
namespace TalroVia.Domain.Licensing;

/// <summary>Opaque, unpadded Base64URL wrapper. It deliberately exposes no readable claim/status vocabulary.</summary>
public static class LicenceTokenTransport
{
    public static string Encode(ReadOnlySpan<byte> tokenBytes) =>
        Convert.ToBase64String(tokenBytes).Replace("+", "-", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal).TrimEnd('=');

    public static byte[] Decode(string? transport)
    {
        // An unpadded Base64 length can never leave remainder 1 mod 4, so such input is rejected
        // before parsing.
        if (string.IsNullOrEmpty(transport) || transport.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')) || transport.Length % 4 == 1)
            throw new LicenceTokenTransportException();
        // The padding restores a multiple of 4: a length of 10 gets two '=', and a length of 8
        // gets none.
        string padded = transport.Replace('-', '+').Replace('_', '/') + new string('=', (4 - transport.Length % 4) % 4);
        try { return Convert.FromBase64String(padded); }
        catch (FormatException exception) { throw new LicenceTokenTransportException(exception); }
    }
}

/// <summary>
/// Deriving from FormatException lets callers that already catch FormatException handle transport
/// errors too.
/// </summary>
public sealed class LicenceTokenTransportException(Exception? innerException = null)
    : FormatException("The licence token transport is not valid unpadded Base64URL.", innerException);
