using System;
using TalroVia.Application.Onboarding.Access;
namespace TalroVia.Application.Security;

/// <summary>
/// One protected administrator's Google recovery. Reset permission is never sign-in
/// permission: <see cref="GoogleRecoveryAuthorisation"/> can change the selected
/// protected password, but cannot authenticate as that administrator (¬ß5.7). The
/// named failure is preserved, because every failed recovery is audited
/// and retried differently (¬ß5.5, ¬ß5.17).
/// </summary>
public sealed record GoogleRecoveryProof(
    GoogleRecoveryProofVerdict Verdict,
    GoogleRecoveryAuthorisation? Authorisation,
    string? MaskedGoogleEmail,
    SignInVerdict Failure = SignInVerdict.None,
    string Code = "");

public sealed class GoogleRecoveryAuthorisation
{
    /// <summary>
    /// Internal construction keeps recovery authorisations from being minted outside this assembly.
    /// </summary>
    internal GoogleRecoveryAuthorisation(Guid administratorUid, DateTimeOffset expiresAtEffectiveUtc)
    {
        AdministratorUid = administratorUid;
        // The expiry is in effective time, so checks against it must use the same clock as other
        // effective-time values.
        ExpiresAtEffectiveUtc = expiresAtEffectiveUtc;
    }

    public Guid AdministratorUid { get; }

    public DateTimeOffset ExpiresAtEffectiveUtc { get; }
}
