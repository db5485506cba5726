using System;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Application.Licensing
{
    /// <summary>What checking a Google ID token found.</summary>
    public enum GoogleIdTokenVerdict
    {
        /// <summary>
        /// Only Verified means the token may be used.
        /// </summary>
        Verified = 1,
        Malformed = 2,
        SigningKeyNotNamed = 3,
        SigningKeyUnknown = 4,
        SigningKeyUnsupported = 5,
        AlgorithmNotPermitted = 6,
        SignatureInvalid = 7,
        IssuerNotGoogle = 8,
        AudienceMismatch = 9,
        Expired = 10,
        IssuedInTheFuture = 11,
        /// <summary>
        /// The token is too old even though it has not expired.
        /// </summary>
        IssuedTooLongAgo = 12,
        NonceMismatch = 13,
        SubjectMissing = 14,
        EmailMissing = 15,
        EmailNotVerified = 16,
    }

    /// <summary>How a Google sign-in ended.</summary>
    public enum GoogleSignInStatus
    {
        Succeeded = 1,
        Cancelled = 2,
        TimedOut = 3,
        ConsentDeclined = 4,
        BrowserUnavailable = 5,
        LoopbackUnavailable = 6,
        ClientSecretUnavailable = 7,
        ExchangeFailed = 8,
        SigningKeysUnavailable = 9,
        TokenRefused = 10,
        /// <summary>
        /// The sign-in failed because the machine's clock is off.
        /// </summary>
        ClockWrong = 11,
    }

    /// <summary>Supplies the Google client secret where one is configured.</summary>
    public interface IGoogleClientSecretProvider
    {
        bool IsConfigured { get; }
        /// <summary>
        /// Call only where IsConfigured is true.
        /// </summary>
        string Read();
    }

    /// <summary>Runs a Google sign-in through the browser.</summary>
    public interface IGoogleSignIn
    {
        Task<GoogleSignInOutcome> SignInAsync(GoogleSignInBrowserPage callbackPage,
            CancellationToken cancellationToken);
    }

    /// <summary>A sign-in link waiting to be used.</summary>
    public interface IPendingSignInLink
    {
        Uri Current { get; }
        /// <summary>
        /// Drops the link so it is not used again.
        /// </summary>
        void Forget();
    }
}
