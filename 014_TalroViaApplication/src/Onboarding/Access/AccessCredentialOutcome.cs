using TalroVia.Application.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// The prepared administrator credentials as verifier text, or the verdict
/// that refused them. The verifier text is kept out of the printed form.
/// </summary>
public readonly record struct AccessCredentialOutcome(
    UserAdministrationVerdict Verdict,
    CredentialVerdict? CredentialVerdict,
    string? PasswordHash,
    string? PinHash)
{
    /// <summary>
    /// Only the verdict is printed; the two verifier texts never reach a log line or debugger
    /// display through this method.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"{nameof(AccessCredentialOutcome)} {{ {nameof(Verdict)} = {Verdict} }}");
}
