using System.Diagnostics.CodeAnalysis;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// How one Google sign-in ended: the verified account link and its raw ID token on success,
/// otherwise the status, the token checker's verdict when the token itself was refused, and a
/// stable reason code.
/// </summary>
public sealed class GoogleSignInOutcome
{
    /// <summary>Held privately so the token leaves only through <see cref="TryReadRawIdToken"/>.</summary>
    private readonly string? rawIdToken;

    private GoogleSignInOutcome(
        GoogleSignInStatus status,
        GoogleAccountLink? link,
        string? rawIdToken,
        GoogleIdTokenVerdict? tokenVerdict,
        string reason)
    {
        Status = status;
        Link = link;
        this.rawIdToken = rawIdToken;
        TokenVerdict = tokenVerdict;
        Reason = reason;
    }

    public GoogleSignInStatus Status { get; }

    /// <summary>The proven account, present exactly when <see cref="IsSuccess"/>.</summary>
    public GoogleAccountLink? Link { get; }

    /// <summary>Why the ID token was refused, when <see cref="Status"/> is TokenRefused.</summary>
    public GoogleIdTokenVerdict? TokenVerdict { get; }

    /// <summary>A stable diagnostic code for a failure; empty otherwise.</summary>
    public string Reason { get; }

    public bool IsSuccess => Status == GoogleSignInStatus.Succeeded;

    /// <summary>The cashier backed out: cancelled, or declined consent on Google's page.</summary>
    public bool WasDeclined => Status is GoogleSignInStatus.Cancelled or GoogleSignInStatus.ConsentDeclined;

    /// <summary>The raw ID token of a successful sign-in. Never logged, never stored.</summary>
    public bool TryReadRawIdToken([NotNullWhen(true)] out string? idToken)
    {
        idToken = rawIdToken;
        return idToken is not null;
    }

    public static GoogleSignInOutcome Succeeded(GoogleAccountLink link, string rawIdToken)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentException.ThrowIfNullOrWhiteSpace(rawIdToken);
        return new(GoogleSignInStatus.Succeeded, link, rawIdToken, null, string.Empty);
    }

    /// <summary>The ID token came back but failed its checks.</summary>
    public static GoogleSignInOutcome Refused(GoogleIdTokenVerdict verdict)
    {
        if (verdict == GoogleIdTokenVerdict.Verified)
            throw new ArgumentException("A refusal cannot carry the Verified verdict.", nameof(verdict));
        return new(GoogleSignInStatus.TokenRefused, null, null, verdict, string.Empty);
    }

    /// <summary>The sign-in ended without a token, for <paramref name="status"/>.</summary>
    public static GoogleSignInOutcome Ended(GoogleSignInStatus status, string? reason = null)
    {
        if (status == GoogleSignInStatus.Succeeded)
            throw new ArgumentException("A success carries its link and token.", nameof(status));
        return new(status, null, null, null, reason ?? string.Empty);
    }
}
