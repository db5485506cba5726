using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// What one admin's attempt to act on one account came to.
/// </summary>
/// <param name="Verdict"><see cref="UserAdministrationVerdict.Succeeded" /> on a change that stuck; otherwise why it did not, in one value.</param>
/// <param name="UserUid">The account the change was about, when there was one.</param>
/// <param name="CredentialVerdict">For a credential change, what the method said; for the rest of the surface, <see langword="null" />.</param>
public readonly record struct UserAdministrationOutcome(
    UserAdministrationVerdict Verdict,
    Guid? UserUid,
    CredentialVerdict? CredentialVerdict = null);
