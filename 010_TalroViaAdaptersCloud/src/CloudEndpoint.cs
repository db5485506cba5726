namespace TalroVia.Adapters.Cloud;

/// <summary>
/// Where the cloud is, for the whole client. One rule both the signed and the
/// open transport hold: an override replaces the stamped address only when it
/// is a usable absolute <c>https</c> address; a blank or malformed override is
/// never fatal, because the stamped address is still used.
/// </summary>
public static class CloudEndpoint
{
    /// <summary>The production licence service.</summary>
    public const string Production = "https://api.licensing.example/v1";

    /// <summary>The environment variable that can override the address.</summary>
    public const string OverrideVariable = "BRARIVAN_CLOUD_API_BASE_URL";

    /// <summary>
    /// The effective base address. The stamped value wins over a built-in
    /// fallback; a usable override wins over both. At least one of the
    /// stamped value and the built-in fallback is always usable.
    /// </summary>
    public static Uri Resolve(string? stamped, string? overrideValue)
    {
        // Order is the priority: a usable override first, then the stamped value, then production.
        string?[] candidates = [overrideValue, stamped, Production];
        foreach (var candidate in candidates)
        {
            if (TryHttps(candidate) is { } uri)
            {
                return Normalise(uri);
            }
        }
        // Reached only if the production constant itself stops being an https address.
        throw new InvalidOperationException("The production endpoint is not an HTTPS address.");
    }

    /// <summary>The override alone, for diagnostics, or <see langword="null"/> when it is unusable.</summary>
    public static Uri? Override(string? overrideValue)
        => TryHttps(overrideValue) is { } uri ? Normalise(uri) : null;

    /// <summary>
    /// Ends the path at exactly one slash, so a contract fragment such as
    /// <c>relative("onboarding/identify")</c> appends after it. Rejects a
    /// relative or non-<c>https</c> base, which would otherwise send the
    /// signed post somewhere it must never reach.
    /// </summary>
    public static Uri Normalise(Uri baseUri)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (!baseUri.IsAbsoluteUri || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("The Brarivan Systems API must be an absolute HTTPS address.", nameof(baseUri));
        }
        // GetLeftPart drops any query and fragment; for ".../v1" the result is ".../v1/", so
        // "onboarding/identify" resolves to ".../v1/onboarding/identify" instead of replacing
        // "v1".
        var scheme = baseUri.GetLeftPart(UriPartial.Path);
        return new Uri(scheme.EndsWith('/') ? scheme : scheme + '/', UriKind.Absolute);
    }

    private static Uri? TryHttps(string? candidate)
        => !string.IsNullOrWhiteSpace(candidate)
            && Uri.TryCreate(candidate.Trim(), UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            ? uri
            : null;
}
