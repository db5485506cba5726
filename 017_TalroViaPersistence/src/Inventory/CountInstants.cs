namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Converts count instants to and from their stored microsecond form.
/// </summary>
internal static class CountInstants
{
    /// <summary>
    /// The lower bound of a stored microsecond instant.
    /// </summary>
    internal const long MicrosecondFloor = 1_000_000_000_000_000L;

    /// <summary>
    /// The instant as Unix microseconds, at millisecond precision.
    /// </summary>
    /// <param name="value">The instant.</param>
    /// <returns>The stored form.</returns>
    internal static long ToMicroseconds(DateTimeOffset value)
        => value.ToUnixTimeMilliseconds() * 1000L;

    /// <summary>
    /// The instant that Unix microseconds stand for, at millisecond precision.
    /// </summary>
    /// <param name="microseconds">The stored form.</param>
    /// <returns>The instant.</returns>
    internal static DateTimeOffset FromMicroseconds(long microseconds)
        => DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000L);
}
