// Stand-in for Google's sign-in: the consent page, the token endpoint and the published keys TalroVia's sign-in calls.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GoogleSignInStandIn;

/// <summary>
/// The routes, matched on the path whatever the host name: <c>GET /o/oauth2/v2/auth</c> (the consent page: the
/// account is the one named at start, and the answer is a redirect straight back to the caller's loopback address
/// with a code and its state), <c>POST /token</c> (the code exchange: the code, its client, its redirect address and
/// the PKCE verifier are checked, and the answer is an ID token signed with <see cref="SigningKey"/>) and
/// <c>GET /oauth2/v3/certs</c> (the published key set).
/// </summary>
public sealed class SignInApi(SignInApi.Account account, SigningKey key, string? clientSecret)
{
    /// <summary>The issuer the ID tokens name.</summary>
    public const string Issuer = "https://accounts.google.com";

    /// <summary>How long a code may wait for its exchange, and how long an ID token lives.</summary>
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<string, Grant> grants = new(StringComparer.Ordinal);

    /// <summary>The account this stand-in signs in: its e-mail (verified) and name, and a subject taken from the e-mail.</summary>
    public sealed record Account(string Email, string Name)
    {
        public string Subject { get; } = "1" + (BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(Email.Trim().ToLowerInvariant())))
            % 10_000_000_000_000_000_000UL).ToString("D19", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>One code handed out by the consent page, waiting for its exchange.</summary>
    private sealed record Grant(string ClientId, string RedirectUri, string CodeChallenge, string? Nonce, string Scope, DateTimeOffset Expires);

    /// <summary>Answers one request.</summary>
    public async Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        if (HttpMethods.IsGet(context.Request.Method) && path == "/o/oauth2/v2/auth")
        {
            await Consent(context);
        }
        else if (HttpMethods.IsPost(context.Request.Method) && path == "/token" && context.Request.HasFormContentType)
        {
            var form = await context.Request.ReadFormAsync(context.RequestAborted);
            var (status, answer) = Exchange(form.ToDictionary(pair => pair.Key, pair => pair.Value.ToString(), StringComparer.Ordinal));
            await Json(context, status, answer);
        }
        else if (HttpMethods.IsGet(context.Request.Method) && path == "/oauth2/v3/certs")
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(key.KeySetJson(), context.RequestAborted);
        }
        else
        {
            context.Response.StatusCode = 404;
        }
    }

    /// <summary>
    /// The consent page: a loopback redirect address is required (anything else is shown as an error page, as
    /// Google does); a request it cannot grant goes back with <c>error=invalid_request</c>; otherwise the account
    /// consents at once and the code goes back with the caller's state.
    /// </summary>
    private async Task Consent(HttpContext context)
    {
        var query = context.Request.Query;
        string Value(string name) => query[name].ToString();
        if (!Uri.TryCreate(Value("redirect_uri"), UriKind.Absolute, out var redirect)
            || redirect.Scheme != Uri.UriSchemeHttp || !redirect.IsLoopback || string.IsNullOrEmpty(Value("client_id")))
        {
            context.Response.StatusCode = 400;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("Error 400: invalid_request. The client or its loopback redirect_uri is missing.");
            return;
        }

        var answer = new StringBuilder(redirect.AbsoluteUri).Append(redirect.Query.Length == 0 ? '?' : '&');
        var scopes = Value("scope").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (Value("response_type") != "code" || Value("code_challenge_method") != "S256"
            || Value("code_challenge").Length is < 43 or > 128 || !scopes.Contains("openid"))
        {
            answer.Append("error=invalid_request");
        }
        else
        {
            var code = "4/" + SigningKey.Base64Url(RandomNumberGenerator.GetBytes(32));
            grants[code] = new Grant(Value("client_id"), redirect.AbsoluteUri, Value("code_challenge"),
                query.ContainsKey("nonce") ? Value("nonce") : null, string.Join(' ', scopes), DateTimeOffset.UtcNow + CodeLifetime);
            answer.Append("code=").Append(Uri.EscapeDataString(code)).Append("&scope=").Append(Uri.EscapeDataString(string.Join(' ', scopes)));
        }
        if (query.ContainsKey("state"))
        {
            answer.Append("&state=").Append(Uri.EscapeDataString(Value("state")));
        }
        context.Response.Redirect(answer.ToString());
    }

    /// <summary>
    /// The code exchange. A code is spent by its first exchange, right or wrong; it must be unexpired and come
    /// back with the client and redirect address it was granted to, and with the verifier whose S256 challenge
    /// the consent page was given.
    /// </summary>
    private (int Status, object Answer) Exchange(Dictionary<string, string> form)
    {
        string Field(string name) => form.GetValueOrDefault(name) ?? string.Empty;
        if (Field("grant_type") != "authorization_code")
        {
            return (400, new { error = "unsupported_grant_type" });
        }
        if (Field("client_id").Length == 0 || Field("client_secret").Length == 0
            || (clientSecret is not null && Field("client_secret") != clientSecret))
        {
            return (401, new { error = "invalid_client" });
        }
        if (!grants.TryRemove(Field("code"), out var grant) || grant.Expires <= DateTimeOffset.UtcNow
            || grant.ClientId != Field("client_id"))
        {
            return (400, new { error = "invalid_grant" });
        }
        if (grant.RedirectUri != Field("redirect_uri"))
        {
            return (400, new { error = "redirect_uri_mismatch" });
        }
        var challenge = SigningKey.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(Field("code_verifier"))));
        if (Field("code_verifier").Length is < 43 or > 128 || challenge != grant.CodeChallenge)
        {
            return (400, new { error = "invalid_grant" });
        }

        var now = DateTimeOffset.UtcNow;
        var claims = new Dictionary<string, object>
        {
            ["iss"] = Issuer,
            ["azp"] = grant.ClientId,
            ["aud"] = grant.ClientId,
            ["sub"] = account.Subject,
            ["email"] = account.Email,
            ["email_verified"] = true,
            ["name"] = account.Name,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = (now + TokenLifetime).ToUnixTimeSeconds(),
        };
        if (grant.Nonce is not null)
        {
            claims["nonce"] = grant.Nonce;
        }
        return (200, new Dictionary<string, object>
        {
            ["access_token"] = "ya29." + SigningKey.Base64Url(RandomNumberGenerator.GetBytes(32)),
            ["expires_in"] = (int)TokenLifetime.TotalSeconds - 1,
            ["scope"] = grant.Scope,
            ["token_type"] = "Bearer",
            ["id_token"] = key.Sign(claims),
        });
    }

    private static async Task Json(HttpContext context, int status, object answer)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer), context.RequestAborted);
    }
}
