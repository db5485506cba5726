namespace TalroVia.Application.Network;

/// <summary>Reads and checks a stored network address: host, or host:port.</summary>
public static class NetworkAddress
{
    /// <summary>The longest string that can be an address.</summary>
    public const int MaximumLength = 259;

    /// <summary>The default channel port.</summary>
    public const int DefaultChannelPort = 47_708;

    /// <summary>Parses host, or host:port.</summary>
    /// <param name="text">The text to read. Trimmed before it is split.</param>
    /// <param name="endpoint">The endpoint, with the default port when none is written.</param>
    /// <returns>False when the text is not an address at all, so "1.2.3.4:abc" is rejected rather than read as a host that never has one.</returns>
    public static bool TryParse(string? text, out NetworkEndpoint? endpoint)
    {
        // Cleared first so every false return leaves the endpoint null rather than half-filled.
        endpoint = null;
        // The length check runs on the untrimmed text, so padding counts toward the 259-character
        // limit.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumLength)
        {
            return false;
        }

        // Splitting into at most two parts keeps everything after the first colon as the port, so
        // "host:1:2" fails the number check instead of dropping the tail.
        var parts = text.Trim().Split(':', 2);
        var host = parts[0].Trim();
        if (host.Length == 0 || host.Contains(' '))
        {
            return false;
        }

        var port = DefaultChannelPort;
        if (parts.Length == 2)
        {
            // NumberStyles.None refuses signs, spaces and separators, so "+80" or "8 0" are
            // rejected; a port of 0 or above 65535 is rejected as well.
            if (!int.TryParse(parts[1].Trim(),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out port) || port is < 1 or > 65_535)
            {
                return false;
            }
        }

        endpoint = new NetworkEndpoint(host, port);
        return true;
    }

    /// <summary>
    /// Whether a stored value is usable as a network address, with an empty store meaning a value that has
    /// not been chosen.
    /// </summary>
    public static bool IsStorable(string? text) =>
        string.IsNullOrWhiteSpace(text) || TryParse(text, out _);
}
