namespace TalroVia.Application.Licensing;

/// <summary>
/// The fixed rules of this program's Google sign-in: what it asks Google for, how long it waits
/// for the owner, and how far the clocks may disagree before a token is refused.
/// </summary>
public static class GoogleOAuth
{
    /// <summary>The scopes asked for: the identity and its verified email, nothing else.</summary>
    public static IReadOnlyList<string> Scopes { get; } = ["openid", "email", "profile"];

    /// <summary>How long the program waits for the owner to finish in the browser.</summary>
    public static TimeSpan CallbackTimeout { get; } = TimeSpan.FromMinutes(5);

    /// <summary>How far a token's issue and expiry times may sit from this clock and still be accepted.</summary>
    public static TimeSpan ClockSkewTolerance { get; } = TimeSpan.FromMinutes(5);

    /// <summary>How old an unexpired ID token may be: the proof is of a sign-in just made.</summary>
    public static TimeSpan MaximumIdTokenAge { get; } = TimeSpan.FromMinutes(10);

    /// <summary>How far Google's response date may sit from the system clock before a refused exchange is blamed on the clock.</summary>
    public static TimeSpan ClockDisagreement { get; } = TimeSpan.FromMinutes(5);
}
