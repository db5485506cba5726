namespace TalroVia.Application.Onboarding.Access;

using TalroVia.Application.Security;
using TalroVia.Domain.Security;

/// <summary>
/// What the administrator page's submit returns: the verdict, the credential
/// warning when there is one, and the step when the flow moved on.
/// </summary>
public readonly record struct AccessAdministratorOutcome(
    UserAdministrationVerdict Verdict,
    CredentialVerdict? CredentialVerdict,
    AccessStep? Step);
