using TalroVia.Application.Licensing;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The sign-up's sign-in: Google sign-in in the system browser, then the cloud's answer to who the
/// account is, each reported as the flow event it becomes.
/// </summary>
public sealed class AccessSignIn
{
    private readonly IGoogleSignIn? google;
    private readonly IPendingSignInLink? pendingLink;
    private readonly IIdentifyRequestFactory requests;

    /// <param name="google">Google sign-in; null where this build has none configured.</param>
    /// <param name="pendingLink">The sign-in link waiting in the browser, for copying.</param>
    public AccessSignIn(IGoogleSignIn? google, IPendingSignInLink? pendingLink, IIdentifyRequestFactory requests, AccessIdentifier identifier)
    {
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(identifier);
        this.google = google;
        this.pendingLink = pendingLink;
        this.requests = requests;
        Identifier = identifier;
    }

    /// <summary>Who the signed-in account is, remembered between tries.</summary>
    public AccessIdentifier Identifier { get; }

    /// <summary>The sign-in link now waiting in the browser, or null when none is.</summary>
    public Uri? PendingLink => pendingLink?.Current;

    /// <summary>Signs in with Google, then asks the cloud who the account is.</summary>
    /// <param name="listening">Called once the browser has been handed the sign-in and the answer is awaited.</param>
    public async Task<AccessSignInAttempt> RunAsync(GoogleSignInBrowserPage page, Action listening, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(listening);
        if (google is null)
        {
            return new AccessSignInAttempt(new AccessFlowEvent.SignInAbandoned(), SignInVerdict.NotConfigured);
        }

        Task<GoogleSignInOutcome> signingIn = google.SignInAsync(page, cancellationToken);
        listening();
        GoogleSignInOutcome outcome = await signingIn.ConfigureAwait(false);
        pendingLink?.Forget();
        if (!outcome.IsSuccess || !outcome.TryReadRawIdToken(out string? idToken) || outcome.Link is not { } link)
        {
            return new AccessSignInAttempt(new AccessFlowEvent.SignInAbandoned(), VerdictOf(outcome), outcome.Reason);
        }

        Identifier.Remember(idToken, link.Subject);
        return await Identifier.IdentifyAsync(requests, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Asks the cloud again who the remembered account is.</summary>
    public Task<AccessSignInAttempt> IdentifyAsync(CancellationToken cancellationToken = default) =>
        Identifier.IdentifyAsync(requests, cancellationToken);

    private static SignInVerdict VerdictOf(GoogleSignInOutcome outcome) => outcome.Status switch
    {
        GoogleSignInStatus.Cancelled or GoogleSignInStatus.ConsentDeclined => SignInVerdict.None,
        GoogleSignInStatus.TimedOut or GoogleSignInStatus.BrowserUnavailable or GoogleSignInStatus.LoopbackUnavailable
            => SignInVerdict.BlockedOrTimedOut,
        GoogleSignInStatus.ClientSecretUnavailable => SignInVerdict.NotConfigured,
        GoogleSignInStatus.ClockWrong => SignInVerdict.ClockWrong,
        GoogleSignInStatus.TokenRefused when outcome.TokenVerdict is GoogleIdTokenVerdict.EmailNotVerified => SignInVerdict.EmailUnverified,
        _ => SignInVerdict.TokenFailed,
    };
}
