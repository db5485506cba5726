namespace TalroVia.Application.Updates;

/// <summary>
/// Where a release's installer is trusted to have come from.
/// </summary>
/// <remarks>
/// Named rather than inferred, so a URL pointing elsewhere cannot silently widen what a till will
/// download and install.  The port is pinned as well as the host, so a URL cannot point a
/// register's traffic at any other port the host answers on.
/// </remarks>
public static class UpdateOrigin
{
    /// <summary>The host the installer downloads live on.</summary>
    public const string Host = "dl.vendor.example";

    /// <summary>
    /// Whether <paramref name="url"/> is to <see cref="Host"/> over HTTPS on the real HTTPS port,
    /// with no user information.
    /// </summary>
    /// <remarks>
    /// <see cref="Uri.IsDefaultPort"/> is <see langword="true"/> exactly when the URL carries no
    /// explicit port <i>or</i> names the scheme's own default explicitly — both spellings land on
    /// 443.
    /// </remarks>
    public static bool IsTrusted(string url)
    {
        // Null, empty and blank input is refused before parsing rather than treated as relative.
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // Only absolute URLs can be checked for scheme and host; a relative one is refused.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            return false;

        return string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            && string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)
            && uri.IsDefaultPort
            && string.IsNullOrEmpty(uri.UserInfo);
    }
}
