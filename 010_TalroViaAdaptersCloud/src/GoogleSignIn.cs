using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalroVia.Application.Licensing;
using TalroVia.Application.Printing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// The live <see cref="IGoogleSignIn"/>: the owner's own Google account is the consent screen, a verified Google
/// identity is the result.
/// </summary>
/// <remarks>
/// <para>
/// <b>The flow this file implements: the system browser → a one-shot loopback redirect → the token endpoint → the
/// claims.</b> Google's <see href="https://developers.google.com/identity/protocols/oauth2/native-app">
/// guidance for native apps</see>: open the operating system's browser, arrange a <c>127.0.0.1</c> address with an
/// ephemeral port as the redirect URI, verify the random state value on the response, send the authorisation code
/// and its PKCE verifier to the token endpoint, and validate the ID token the exchange returns before trusting a
/// single claim in it. An application never sees the owner's Google password; this software offers no credential
/// fields because there is nothing here that could receive one.
/// </para>
/// <para>
/// <b>Desktop, not web.</b> A <b>Web</b> client is the one that cannot work on the owner's machine: an HTTPS
/// redirect cannot reach <c>127.0.0.1</c>. So the client is desktop-typed and its client ID — not a secret — is
/// compiled in. Its <em>client secret</em> comes from an <see cref="IGoogleClientSecretProvider" />; if that
/// provider reports itself unconfigured the sign-in ends with a reason. An OAuth client secret in a desktop
/// application is, by Google's own account, not actually secret, and PKCE is what defends the exchange: the
/// verifier never leaves this process.
/// </para>
/// <para>
/// <b>The identity describes the account, never the person, and verification happens in one place.</b> A token
/// response is parsed, Google's published signing keys are fetched from a fixed Google HTTPS address and cached,
/// and <see cref="GoogleIdTokenVerifier" /> checks the ID token against those keys, this program's client ID and
/// the nonce sent with the consent request; only the verified link reaches the caller. Claims are never read out
/// of unverified bytes.
/// </para>
/// <para>
/// <b>Refusal is neutral, and time is distrusted.</b> Every ending is a
/// <see cref="TalroVia.Application.Licensing.GoogleSignInStatus" />, with Google error codes carried only in their
/// plain lowercase shape. A token endpoint whose date, or a TLS certificate whose validity window, contradicts the
/// system clock reports <see cref="TalroVia.Application.Licensing.GoogleSignInStatus.ClockWrong" /> and
/// changes nothing.
/// </para>
/// <b>Thread-safety:</b> instances are safe for concurrent use; the key-set cache is replaced whole by a single
/// reference write and never mutated.
/// </remarks>
public sealed class GoogleSignIn : IGoogleSignIn
{
    /// <summary>The request deadline for every call this adapter makes: the token exchange and the key-set fetch.</summary>
    public static TimeSpan NetworkTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary><c>access_denied</c> is the one error code Google sends when the owner declines consent.</summary>
    private const string ConsentDeclinedError = "access_denied";

    /// <summary>
    /// Shared with every other caller of the client, so this adapter never changes the client's own
    /// settings; each request carries its own deadline through a linked token instead.
    /// </summary>
    private readonly HttpClient httpClient;
    private readonly IGoogleClientSecretProvider clientSecret;
    private readonly IKeyMaterialSource keyMaterial;
    private readonly IClock clock;
    private readonly ISystemBrowser browser;
    private readonly TimeSpan callbackTimeout;
    private readonly bool keepWaitingWhenBrowserWillNotOpen;
    private readonly string clientId;

    /// <summary>
    /// The Google signing keys, cached after the first fetch and replaced whole when a token names a key the cached
    /// set does not carry.
    /// </summary>
    private GoogleJsonWebKeySet? signingKeys;

    /// <summary>Creates the provider over its collaborators.</summary>
    /// <param name="httpClient">
    /// The client every exchange runs on. Certificate validation is the platform's, always: callers must never
    /// install a validator that answers yes to <see cref="SslPolicyErrors.RemoteCertificateChainErrors" /> — every
    /// TLS problem this adapter reports is the platform's own verdict.
    /// </param>
    /// <param name="clientSecret">The client secret source; an unconfigured answer is the declared unconfigured state.</param>
    /// <param name="keyMaterial">Entropy for the state value, the nonce and the PKCE verifier.</param>
    /// <param name="clock">The clock read for expiry checks, and for spotting a server clock that disagrees with it.</param>
    /// <param name="browser">The shell this program opens the consent page with.</param>
    /// <param name="callbackTimeout">How long the program waits for the owner before it gives up; defaults to <see cref="GoogleOAuth.CallbackTimeout" />.</param>
    /// <param name="keepWaitingWhenBrowserWillNotOpen">
    /// <see langword="true" /> from a composition that delivers the consent address some other way: when the browser
    /// will not open, the flow keeps waiting for the callback up to <paramref name="callbackTimeout" /> instead of
    /// ending. Defaults to <see langword="false" />, which ends the sign-in as soon as the browser will not open.
    /// </param>
    /// <param name="clientId">
    /// The OAuth client ID this program presents; a composition may override it, every test does. It must name the
    /// same client the <paramref name="clientSecret" /> belongs to: the token exchange sends this pair together, and
    /// Google refuses any other combination — which this software surfaces as
    /// <see cref="GoogleSignInStatus.ExchangeFailed" />. An empty string, or a value that is nothing but white
    /// space, keeps the built-in client ID.
    /// </param>
    /// <exception cref="ArgumentNullException" />
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="callbackTimeout" /> is not positive.</exception>
    public GoogleSignIn( HttpClient httpClient, IGoogleClientSecretProvider clientSecret, IKeyMaterialSource keyMaterial, IClock clock, ISystemBrowser browser, TimeSpan? callbackTimeout = null, bool keepWaitingWhenBrowserWillNotOpen = false, string? clientId = null )
    {
        ArgumentNullException.ThrowIfNull( httpClient );
        ArgumentNullException.ThrowIfNull( clientSecret );
        ArgumentNullException.ThrowIfNull( keyMaterial );
        ArgumentNullException.ThrowIfNull( clock );
        ArgumentNullException.ThrowIfNull( browser );
        // A null override falls back to the default first, so the positive-duration rule also
        // applies to the default.
        TimeSpan wait = callbackTimeout ?? GoogleOAuth.CallbackTimeout;
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual( wait, TimeSpan.Zero );

        this.httpClient = httpClient;
        this.clientSecret = clientSecret;
        this.keyMaterial = keyMaterial;
        this.clock = clock;
        this.browser = browser;
        this.callbackTimeout = wait;
        this.keepWaitingWhenBrowserWillNotOpen = keepWaitingWhenBrowserWillNotOpen;
        // An empty or white-space override keeps the default rather than becoming the audience Google checks the
        // ID token against.
        this.clientId = string.IsNullOrWhiteSpace( clientId ) ? "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com" : clientId.Trim();
    }

    /// <inheritdoc />
    public async Task<GoogleSignInOutcome> SignInAsync( GoogleSignInBrowserPage callbackPage, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( callbackPage );
        // Checked before the listener starts, so an unconfigured program never opens a port or a
        // browser.
        if( !clientSecret.IsConfigured )
        {
            return GoogleSignInOutcome.Ended( GoogleSignInStatus.ClientSecretUnavailable );
        }

        using LoopbackRedirectListener? listener = LoopbackRedirectListener.TryStart( callbackPage.Title, callbackPage.Message );
        // Null means no loopback port could be bound; without one there is no redirect address, so
        // the flow cannot begin.
        if( listener is null )
        {
            return GoogleSignInOutcome.Ended( GoogleSignInStatus.LoopbackUnavailable );
        }

        (PkceChallenge pkce, string state, string nonce) = BeginFlow();
        // The consent address is built even when the browser fails, so a composition that keeps
        // waiting still has a listener for whatever delivers the address another way.
        if( !browser.TryOpen( BuildAuthorisationUri( listener.RedirectUri, pkce.CodeChallenge, state, nonce ) ) && !keepWaitingWhenBrowserWillNotOpen )
        {
            return GoogleSignInOutcome.Ended( GoogleSignInStatus.BrowserUnavailable );
        }

        using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
        // The linked source carries both the caller's cancellation and the owner's time limit, so
        // a null callback has two possible causes.
        wait.CancelAfter( callbackTimeout );
        LoopbackCallback? callback = await listener.WaitForCallbackAsync( state, wait.Token ).ConfigureAwait( false );
        if( callback is null )
        {
            // The caller's token tells the two causes apart: if it was signalled the caller
            // cancelled, otherwise only the time limit can have fired.
            return GoogleSignInOutcome.Ended( cancellationToken.IsCancellationRequested ? GoogleSignInStatus.Cancelled : GoogleSignInStatus.TimedOut );
        }

        // An error takes precedence over any code sent alongside it.
        if( callback.Error is not null )
        {
            // Only an error shaped like a short lowercase code makes it into the reason. Any other
            // value leaves just "google_error".
            return string.Equals( callback.Error, ConsentDeclinedError, StringComparison.Ordinal ) ? GoogleSignInOutcome.Ended( GoogleSignInStatus.ConsentDeclined ) : GoogleSignInOutcome.Ended( GoogleSignInStatus.ExchangeFailed, "google_error" + ReasonSuffix( callback.Error ) );
        }

        if( !callback.HasCode )
        {
            return GoogleSignInOutcome.Ended( GoogleSignInStatus.ExchangeFailed, "callback_without_code" );
        }

        return await CompleteAsync( callback.Code, pkce.CodeVerifier, listener.RedirectUri, nonce, cancellationToken ).ConfigureAwait( false );
    }

    /// <summary>Fills the flow's three single-use values from the host's cryptographically secure entropy.</summary>
    private (PkceChallenge Pkce, string State, string Nonce) BeginFlow()
    {
        // 32 bytes of entropy seed the PKCE verifier; the buffer is zeroed once the challenge
        // exists so the raw bytes do not stay on the stack.
        Span<byte> verifierEntropy = stackalloc byte[ 32 ];
        keyMaterial.Fill( verifierEntropy );
        PkceChallenge pkce = PkceChallenge.Create( verifierEntropy );
        CryptographicOperations.ZeroMemory( verifierEntropy );

        // One 16-byte buffer is refilled between state and nonce, so the two values come from
        // separate draws and are never equal by construction.
        Span<byte> valueEntropy = stackalloc byte[ 16 ];
        keyMaterial.Fill( valueEntropy );
        string state = OAuthSingleUseValue.FromEntropy( valueEntropy );
        keyMaterial.Fill( valueEntropy );
        string nonce = OAuthSingleUseValue.FromEntropy( valueEntropy );
        CryptographicOperations.ZeroMemory( valueEntropy );

        return (pkce, state, nonce);
    }

    /// <summary>
    /// The consent address: <c>select_account</c> so the owner chooses which Google account to link, and the three
    /// generated values that bind it all together.
    /// </summary>
    private Uri BuildAuthorisationUri( Uri redirectUri, string codeChallenge, string state, string nonce )
    {
        StringBuilder url = new( "https://accounts.google.com/o/oauth2/v2/auth" );
        url.Append( "?response_type=code" );
        AppendParameter( url, "client_id", clientId );
        AppendParameter( url, "redirect_uri", redirectUri.AbsoluteUri );
        AppendParameter( url, "scope", string.Join( ' ', GoogleOAuth.Scopes ) );
        AppendParameter( url, "code_challenge", codeChallenge );
        AppendParameter( url, "code_challenge_method", "S256" );
        AppendParameter( url, "state", state );
        AppendParameter( url, "nonce", nonce );
        AppendParameter( url, "prompt", "select_account" );

        // Only the address this program itself just built is parsed — no owner input reaches it.
        return new Uri( url.ToString() );
    }

    private static void AppendParameter( StringBuilder url, string name, string value ) =>
        url.Append( '&' ).Append( name ).Append( '=' ).Append( Uri.EscapeDataString( value ) );

    /// <summary>
    /// The code in hand, the rest of the work: with the client secret read, one token-endpoint exchange is attempted;
    /// the ID token the exchange returns is checked against Google's published keys and against the expectations
    /// this program holds for it, and the claims are read by <see cref="GoogleIdTokenVerifier" /> from those verified
    /// bytes and nothing else.
    /// </summary>
    private async Task<GoogleSignInOutcome> CompleteAsync( string code, string codeVerifier, Uri redirectUri, string nonce, CancellationToken cancellationToken )
    {
        // The secret is read only after a code has arrived, so a declined or timed-out sign-in
        // never touches it.
        string secret;
        try
        {
            secret = clientSecret.Read();
        }
        catch( GoogleClientSecretUnavailableException )
        {
            return GoogleSignInOutcome.Ended( GoogleSignInStatus.ClientSecretUnavailable );
        }

        try
        {
            ExchangeResult exchange = await ExchangeAuthorisationCodeAsync( code, codeVerifier, redirectUri, secret, cancellationToken ).ConfigureAwait( false );

            string? idToken = exchange.IdToken;
            if( idToken is null )
            {
                // With no ID token the reason is kept as it stands; only a clock-flagged failure
                // turns into ClockChecksDisagree.
                return GoogleSignInOutcome.Ended( exchange.ClockSuspected ? GoogleSignInStatus.ClockWrong : GoogleSignInStatus.ExchangeFailed, exchange.Reason );
            }

            // The expectations read the clock once, after the exchange, so expiry is judged
            // against the time the token actually arrived.
            GoogleIdTokenExpectations expectations = new( clientId, nonce, clock.Effective, GoogleOAuth.ClockSkewTolerance, GoogleOAuth.MaximumIdTokenAge );
            return await VerifyAsync( idToken, expectations, cancellationToken ).ConfigureAwait( false );
        }
        catch( OperationCanceledException ) when( cancellationToken.IsCancellationRequested )
        {
            return GoogleSignInOutcome.Ended( GoogleSignInStatus.Cancelled );
        }
    }

    /// <summary>
    /// The code exchange: one form-encoded post to Google's token endpoint within <see cref="NetworkTimeout" />.
    /// <c>redirect_uri</c> is still sent: Google checks it against the loopback address the consent was granted for.
    /// </summary>
    /// <param name="code">The authorisation code the loopback redirect delivered.</param>
    /// <param name="codeVerifier">The verifier whose challenge was sent with the consent request.</param>
    /// <param name="redirectUri">The loopback address the consent was granted for; it has to match token-time byte for byte (RFC 6749 §4.1.3).</param>
    /// <param name="secret">The OAuth client secret this program authenticates as.</param>
    /// <param name="cancellationToken">A request that has lost its caller.</param>
    private async Task<ExchangeResult> ExchangeAuthorisationCodeAsync( string code, string codeVerifier, Uri redirectUri, string secret, CancellationToken cancellationToken )
    {
        Dictionary<string, string> form = new( StringComparer.Ordinal )
        {
            ["code"] = code,
            ["code_verifier"] = codeVerifier,
            ["client_id"] = clientId,
            ["client_secret"] = secret,
            ["redirect_uri"] = redirectUri.AbsoluteUri,
            ["grant_type"] = "authorization_code"
        };

        using FormUrlEncodedContent content = new( form );
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
            deadline.CancelAfter( NetworkTimeout );

            using HttpResponseMessage response = await httpClient.PostAsync( new Uri( "https://oauth2.googleapis.com/token" ), content, deadline.Token ).ConfigureAwait( false );
            if( !response.IsSuccessStatusCode )
            {
                // A response body never becomes a reason as it stands: only the OAuth error code Google sends on
                // failure, and only when it is the plain lowercase shape it always is — a hostile peer that can
                // answer can send anything.
                string? googleError = await ReadErrorCodeAsync( response, deadline.Token ).ConfigureAwait( false );
                // For example, a 400 carrying "invalid_grant" becomes
                // "token_http_400.invalid_grant"; an unusable error code leaves just
                // "token_http_400".
                string reason = FormattableString.Invariant( $"token_http_{( int ) response.StatusCode}" ) + ReasonSuffix( googleError );

                // A refused exchange is blamed on the clock only when Google's own date disagrees with the system's.
                return ClockDisagrees( response ) ? ExchangeResult.Clock( "clock_skew." + reason ) : ExchangeResult.Failed( reason );
            }

            string body = await response.Content.ReadAsStringAsync( deadline.Token ).ConfigureAwait( false );
            using JsonDocument document = JsonDocument.Parse( body );
            if( document.RootElement.TryGetProperty( "id_token", out JsonElement token ) && token.ValueKind is JsonValueKind.String )
            {
                string? idToken = token.GetString();
                // A present but empty id_token is treated as no token at all.
                if( idToken is not null and not { Length: 0 } )
                {
                    return ExchangeResult.Succeeded( idToken );
                }
            }

            return ExchangeResult.Failed( "token_response_without_id_token" );
        }
        catch( OperationCanceledException ) when( !cancellationToken.IsCancellationRequested )
        {
            return ExchangeResult.Failed( "token_timeout" );
        }
        catch( HttpRequestException exception )
        {
            // A certificate whose validity window the clock contradicts is a bad clock, and the handshake says so
            // itself; any other TLS or transport problem keeps its own reason.
            return CertificateValidityWindow( exception ) ? ExchangeResult.Clock( "tls_certificate_time" ) : ExchangeResult.Failed( exception.InnerException is AuthenticationException ? "tls_failure" : "token_unreachable" );
        }
        catch( JsonException )
        {
            return ExchangeResult.Failed( "token_response_unreadable" );
        }
        catch( IOException )
        {
            return ExchangeResult.Failed( "token_unreachable" );
        }
    }

    /// <summary>
    /// <see langword="true" /> when Google's answer carries a date that disagrees with the operating system's clock
    /// by more than <see cref="GoogleOAuth.ClockDisagreement" />.
    /// </summary>
    private  bool ClockDisagrees( HttpResponseMessage response ) =>
        response.Headers.Date is { } googleSays && ( clock.SystemUtc - googleSays ).Duration() > GoogleOAuth.ClockDisagreement;

    /// <summary>
    /// The same clock concern read the way the platform's own certificate validation reports one: an expired
    /// certificate's error code, or a <c>NotTimeValid</c> authentication failure, anywhere in the exception chain.
    /// </summary>
    private static bool CertificateValidityWindow( Exception exception )
    {
        // The platform may wrap the handshake failure several layers deep, so the whole
        // inner-exception chain is walked.
        for( Exception? current = exception; current is not null; current = current.InnerException )
        {
            if( current.HResult is unchecked( ( int ) 0x80090328 ) or unchecked( ( int ) 0x800B0101 ) )
            {
                return true;
            }

            if( current is AuthenticationException && current.Message.Contains( "NotTimeValid", StringComparison.Ordinal ) )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The error code Google answers a failed exchange with — and only that: the description Google attaches to some
    /// errors is never read.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync( HttpResponseMessage response, CancellationToken cancellationToken )
    {
        try
        {
            string body = await response.Content.ReadAsStringAsync( cancellationToken ).ConfigureAwait( false );
            using JsonDocument document = JsonDocument.Parse( body );
            // A JSON root that is an array or a scalar, or an error field that is not a string,
            // both give no code instead of an exception.
            return document.RootElement.ValueKind is JsonValueKind.Object && document.RootElement.TryGetProperty( "error", out JsonElement error ) && error.ValueKind is JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch( JsonException )
        {
            return null;
        }
    }

    /// <summary>
    /// Google OAuth error codes are short lowercase words; anything else — including any character that could matter
    /// in a log line — is refused rather than shown.
    /// </summary>
    private static string ReasonSuffix( string? googleError )
    {
        // Length is limited to 1–40 characters and only a–z and '_' are allowed; "invalid_grant"
        // passes, while "Invalid Grant" or any newline gives an empty suffix.
        if( googleError is not { Length: > 0 and <= 40 } || !googleError.All( character => character is >= 'a' and <= 'z' or '_' ) )
        {
            return string.Empty;
        }

        return "." + googleError;
    }

    /// <summary>
    /// The ID-token checks — <see cref="GoogleIdTokenVerifier" /> is the one place they happen. A token signed by a
    /// key this program has in its cached set is checked without touching the network; only a key it has never seen
    /// forces one fetch of the published keys.
    /// </summary>
    private async Task<GoogleSignInOutcome> VerifyAsync( string idToken, GoogleIdTokenExpectations expectations, CancellationToken cancellationToken )
    {
        // The field is read once into a local, so a concurrent replacement cannot change the key
        // set in the middle of a check.
        GoogleJsonWebKeySet? keys = signingKeys;
        if( keys is null )
        {
            keys = await FetchSigningKeysAsync( cancellationToken ).ConfigureAwait( false );
            if( keys is null )
            {
                return GoogleSignInOutcome.Ended( GoogleSignInStatus.SigningKeysUnavailable );
            }

            // Concurrent first sign-ins may each fetch the keys; the last write wins, and any of
            // those sets is a whole, valid set.
            signingKeys = keys;
        }

        GoogleIdTokenVerification verification = GoogleIdTokenVerifier.Verify( idToken, keys, expectations );
        // The refetch happens only for an unknown key, never for a bad signature or expiry, so a
        // forged token cannot make the keys be fetched again and again.
        if( verification.Verdict is GoogleIdTokenVerdict.SigningKeyUnknown )
        {
            // Google may rotate its published keys; a set that does not carry this key is refetched once and the
            // check repeated — never in a loop.
            GoogleJsonWebKeySet? refreshed = await FetchSigningKeysAsync( cancellationToken ).ConfigureAwait( false );
            if( refreshed is null )
            {
                return GoogleSignInOutcome.Ended( GoogleSignInStatus.SigningKeysUnavailable );
            }

            signingKeys = refreshed;
            verification = GoogleIdTokenVerifier.Verify( idToken, refreshed, expectations );
        }

        // Link is non-null whenever the verification passed; on refusal the verifier's verdict is
        // returned unchanged.
        return verification.IsVerified ? GoogleSignInOutcome.Succeeded( verification.Link!, idToken ) : GoogleSignInOutcome.Refused( verification.Verdict );
    }

    /// <summary>
    /// The published signing keys, fetched from the one fixed Google HTTPS address and nowhere configurable. A
    /// failed, unreadable or empty answer yields nothing.
    /// </summary>
    private async Task<GoogleJsonWebKeySet?> FetchSigningKeysAsync( CancellationToken cancellationToken )
    {
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
            deadline.CancelAfter( NetworkTimeout );

            using HttpResponseMessage response = await httpClient.GetAsync( new Uri("https://www.googleapis.com/oauth2/v3/certs" ), deadline.Token ).ConfigureAwait( false );
            if( !response.IsSuccessStatusCode )
            {
                return null;
            }

            GoogleJsonWebKeySet keys = GoogleJsonWebKeySet.Parse( await response.Content.ReadAsStringAsync( deadline.Token ).ConfigureAwait( false ) );
            // An empty set is neither returned nor cached, so the next sign-in fetches again.
            return keys.Count is 0 ? null : keys; // an empty key set could only verify nothing
        }
        catch( OperationCanceledException ) when( !cancellationToken.IsCancellationRequested )
        {
            return null;
        }
        catch( HttpRequestException )
        {
            return null;
        }
        catch( JsonException )
        {
            return null;
        }
        catch( IOException )
        {
            return null;
        }
    }

    /// <summary>The token exchange's result: an ID token, or a reason and whether the clock is suspected.</summary>
    private readonly record struct ExchangeResult( string? IdToken, string? Reason, bool ClockSuspected )
    {
        internal static ExchangeResult Succeeded( string idToken ) => new( idToken, null, false );

        internal static ExchangeResult Failed( string reason ) => new( null, reason, false );

        internal static ExchangeResult Clock( string reason ) => new( null, reason, true );
    }
}
