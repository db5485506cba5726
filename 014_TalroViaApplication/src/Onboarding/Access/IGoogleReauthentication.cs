/*
 * Declares Google reauthentication: whether it is available, reauthenticating for a purpose and
 * actor with a browser callback page, and reading the stored email.
 */
using TalroVia.Application.Licensing;

namespace TalroVia.Application.Onboarding.Access;

public interface IGoogleReauthentication
{
    bool IsAvailable { get; }

    Task<GoogleReauthenticationResult> ReauthenticateAsync(GoogleReauthenticationPurpose purpose, Guid actorUid, GoogleSignInBrowserPage callbackPage, CancellationToken cancellationToken);

    Task<string> ReadStoredEmailAsync(CancellationToken cancellationToken = default);
}
