namespace TalroVia.Application.Licensing;

/// <summary>One request to the cloud at the wire: method, address, body and headers.</summary>
public sealed record DeviceCloudRequest(
    string Method,
    Uri Uri,
    byte[]? Body,
    IReadOnlyDictionary<string, string>? Headers = null);

/// <summary>What one cloud answer showed: its status, body, and retry-after as announced.</summary>
public sealed record DeviceCloudResponse(
    int StatusCode,
    byte[]? Body,
    TimeSpan? RetryAfter = null);

/// <summary>
/// The outcome of one cloud operation: whether it succeeded, the failure if not, and the status
/// and body of the answer.
/// </summary>
public sealed record DeviceCloudOperationResult(
    bool Succeeded,
    DeviceCloudFailure Failure,
    int? StatusCode,
    byte[]? Body)
{
    /// <summary>
    /// Success always carries DeviceCloudFailure.None, so Failure tells the two cases apart along
    /// with Succeeded.
    /// </summary>
    public static DeviceCloudOperationResult Success(int statusCode, byte[] body) =>
        new(Succeeded: true, DeviceCloudFailure.None, statusCode, body);

    /// <summary>
    /// A refusal never carries a body. The status code is optional for failures that had no answer.
    /// </summary>
    public static DeviceCloudOperationResult Refused(
        DeviceCloudFailure failure,
        int? statusCode = null) =>
        new(Succeeded: false, failure, statusCode, null);
}

/// <summary>
/// The attributes a Google ID token must have before its subject is accepted.
/// </summary>
public sealed class GoogleIdTokenExpectations
{
    public GoogleIdTokenExpectations(
        string audience,
        string nonce,
        DateTimeOffset effectiveNow,
        TimeSpan clockSkew,
        TimeSpan maximumAge)
    {
        // Blank audience or nonce values are rejected, so a token is never matched against an
        // empty expectation.
        ArgumentException.ThrowIfNullOrWhiteSpace(audience);
        ArgumentException.ThrowIfNullOrWhiteSpace(nonce);
        // A zero skew is allowed, meaning exact time checks. A negative skew would make every
        // timestamp check stricter than now.
        ArgumentOutOfRangeException.ThrowIfLessThan(clockSkew, TimeSpan.Zero);
        // The maximum age must be positive. A zero age would reject every token.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maximumAge, TimeSpan.Zero);
        Audience = audience;
        Nonce = nonce;
        EffectiveNow = effectiveNow;
        ClockSkew = clockSkew;
        MaximumAge = maximumAge;
    }

    public string Audience { get; }

    public string Nonce { get; }

    /// <summary>
    /// The current time is supplied by the caller instead of read from the clock, so one
    /// verification checks every time rule against the same instant.
    /// </summary>
    public DateTimeOffset EffectiveNow { get; }

    public TimeSpan ClockSkew { get; }

    public TimeSpan MaximumAge { get; }

    /// <summary>
    /// This product's audience and nonce rules. The audience is the product's OAuth 2.0 client ID.
    /// </summary>
    public static GoogleIdTokenExpectations ForThisProduct(string nonce, DateTimeOffset effectiveNow) =>
        new("YOUR_GOOGLE_OAUTH_CLIENT_ID.apps.googleusercontent.com", nonce, effectiveNow, GoogleOAuth.ClockSkewTolerance, GoogleOAuth.MaximumIdTokenAge);
}

/// <summary>
/// What one Google ID token produced after verification: a verdict, and the proven account link
/// when the verdict is <see cref="GoogleIdTokenVerdict.Verified"/>.
/// </summary>
public sealed class GoogleIdTokenVerification
{
    /// <summary>
    /// The constructor is private, so instances come only from Accepted or Refused. That keeps the
    /// rule that a link is present exactly when the verdict is Verified.
    /// </summary>
    private GoogleIdTokenVerification(GoogleIdTokenVerdict verdict, TalroVia.Domain.Licensing.GoogleAccountLink? link)
    {
        Verdict = verdict;
        Link = link;
    }

    public GoogleIdTokenVerdict Verdict { get; }

    /// <summary>The proven link, present exactly when the verdict is <see cref="GoogleIdTokenVerdict.Verified"/>.</summary>
    public TalroVia.Domain.Licensing.GoogleAccountLink? Link { get; }

    public bool IsVerified => Verdict == GoogleIdTokenVerdict.Verified;

    public static GoogleIdTokenVerification Accepted(TalroVia.Domain.Licensing.GoogleAccountLink link)
    {
        // Accepted requires a link, so a Verified verdict never comes without one.
        ArgumentNullException.ThrowIfNull(link);
        return new GoogleIdTokenVerification(GoogleIdTokenVerdict.Verified, link);
    }

    public static GoogleIdTokenVerification Refused(GoogleIdTokenVerdict verdict)
    {
        if (verdict == GoogleIdTokenVerdict.Verified)
        {
            // A verified verdict without its link would read as an acceptance the
            // caller has nothing to rely on.
            throw new ArgumentOutOfRangeException(
                nameof(verdict),
                "A refusal cannot carry the Verified verdict: a caller reading IsVerified would then find a link-less acceptance, which BR2 says does not exist.");
        }

        // Every refusal has a null link, so callers may test IsVerified alone before reading Link.
        return new GoogleIdTokenVerification(verdict, null);
    }
}
