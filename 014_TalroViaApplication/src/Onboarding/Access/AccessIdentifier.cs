namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// Asks the cloud who the signed-in Google account is, and remembers the account's ID token and subject
/// so the question can be asked again — after the cloud could not be reached — without a new sign-in.
/// </summary>
public sealed class AccessIdentifier
{
    /// <summary>
    /// How long a remembered ID token is offered again. Google's ID tokens live an hour; past this the
    /// cloud would refuse it, so the identity counts as lost and a new sign-in is asked for.
    /// </summary>
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(55);

    private readonly IAccessCloudClient cloud;
    private readonly TimeProvider time;
    private readonly Lock gate = new();
    private (string Token, string Subject, DateTimeOffset At)? remembered;

    public AccessIdentifier(IAccessCloudClient cloud, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(cloud);
        ArgumentNullException.ThrowIfNull(time);
        this.cloud = cloud;
        this.time = time;
    }

    /// <summary>Remembers the ID token a sign-in returned, with the account's subject.</summary>
    public void Remember(string idToken, string subject)
    {
        ArgumentException.ThrowIfNullOrEmpty(idToken);
        ArgumentNullException.ThrowIfNull(subject);
        lock (gate) remembered = (idToken, subject, time.GetUtcNow());
    }

    /// <summary>Drops the remembered identity, so the next identify asks for a new sign-in.</summary>
    public void Forget()
    {
        lock (gate) remembered = null;
    }

    /// <summary>Asks the cloud who the remembered account is.</summary>
    public async Task<AccessSignInAttempt> IdentifyAsync(IIdentifyRequestFactory requests, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requests);
        (string Token, string Subject, DateTimeOffset At)? held;
        lock (gate) held = remembered;
        if (held is not { } identity || time.GetUtcNow() - identity.At > TokenLifetime)
        {
            Forget();
            return new AccessSignInAttempt(new AccessFlowEvent.IdentityLost(), SignInVerdict.IdentityLost);
        }

        IdentifyRequest request = await requests.CreateAsync(identity.Token, cancellationToken).ConfigureAwait(false);
        AccessCallResult<IdentifyResult> answer = await cloud.IdentifyAsync(request, cancellationToken).ConfigureAwait(false);
        if (answer.Value is { } result)
        {
            return new AccessSignInAttempt(new AccessFlowEvent.Identified(result, identity.Subject), SignInVerdict.None);
        }

        AccessCallFailure failure = answer.Failure!;
        return new AccessSignInAttempt(new AccessFlowEvent.IdentifyFailed(failure), VerdictOf(failure), failure.Code);
    }

    private static SignInVerdict VerdictOf(AccessCallFailure failure) => failure.Kind switch
    {
        AccessCallFailureKind.EmailUnverified => SignInVerdict.EmailUnverified,
        AccessCallFailureKind.IdTokenRefused => SignInVerdict.TokenFailed,
        AccessCallFailureKind.ClockSkew => SignInVerdict.ClockWrong,
        AccessCallFailureKind.UpdateRequired => SignInVerdict.UpdateRequired,
        _ => SignInVerdict.None,
    };
}
