using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The outcome of an override-approval attempt, as the caller learns it: whether a
/// protected person has been identified (the identity assertion carried forward — not a
/// security boundary), the method it was checked with (the audit fact
/// "overridden by PIN/password approval"), and the lockout facts a surface needs to explain
/// a refusal.
/// </summary>
/// <remarks>
/// The verdict is the domain's exact code (<see cref="AuthenticationVerdict"/>): a surface tells the
/// cases apart by switching on it, never by parsing <see cref="TechnicalDetail"/> — which
/// exists for logs. <see cref="Succeeded"/> is true for Authenticated and for
/// AuthenticatedMustChange (the sign-in completes either way; a must-change authentication
/// only defers the change).
/// </remarks>
public readonly record struct AuthenticationOutcome(
    AuthenticationVerdict Verdict,
    Guid? UserUid,
    CredentialMethod? Method,
    DateTimeOffset? LockedUntilEffectiveUtc,
    int? AttemptsRemaining = null,
    TimeSpan? LockoutWindow = null)
{
    /// <summary>Whether the approval succeeded and the overrider's identity holds (an assertion for the record).</summary>
    public bool Succeeded => Verdict is AuthenticationVerdict.Authenticated or AuthenticationVerdict.AuthenticatedMustChange;
}
