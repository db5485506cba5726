using TalroVia.Application.Licensing;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Sorts a failed Google sign-in into the broad class a screen explains, with a stable code
/// for support.
/// </summary>
public static class SignInVerdicts
{
    /// <summary>
    /// The failure class and code for a sign-in that did not succeed; the code is the outcome's
    /// own reason when it gave one, else the refused token's verdict or the status.
    /// </summary>
    public static (SignInVerdict Failure, string Code) For(GoogleSignInOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        var failure = outcome.Status switch
        {
            GoogleSignInStatus.TokenRefused => outcome.TokenVerdict switch
            {
                GoogleIdTokenVerdict.EmailMissing or GoogleIdTokenVerdict.EmailNotVerified => SignInVerdict.EmailUnverified,
                GoogleIdTokenVerdict.Expired or GoogleIdTokenVerdict.IssuedInTheFuture => SignInVerdict.ClockWrong,
                _ => SignInVerdict.TokenFailed,
            },
            GoogleSignInStatus.ClockWrong => SignInVerdict.ClockWrong,
            GoogleSignInStatus.TimedOut
                or GoogleSignInStatus.BrowserUnavailable
                or GoogleSignInStatus.LoopbackUnavailable => SignInVerdict.BlockedOrTimedOut,
            GoogleSignInStatus.ClientSecretUnavailable => SignInVerdict.NotConfigured,
            _ => SignInVerdict.TokenFailed,
        };

        var code = outcome.Reason.Length > 0
            ? outcome.Reason
            : outcome.TokenVerdict?.ToString() ?? outcome.Status.ToString();
        return (failure, code);
    }
}
