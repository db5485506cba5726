namespace TalroVia.Application.Onboarding.Access;

using TalroVia.Domain.Security;

/// <summary>
/// Everything the first-start wizard has entered so far, in one value.
/// <see cref="AccessSetupFlow" />'s steps are the only way it changes, and it is
/// saved after each accepted step so the wizard can be reopened where it stopped.
/// </summary>
public sealed record AccessSetupState
{
    /// <summary>Page one, with nothing entered.</summary>
    public static AccessSetupState Start { get; } = new();

    /// <summary>Which page is showing.</summary>
    public AccessPage Page { get; init; } = AccessPage.SignInWithGoogle;

    /// <summary>The provisioning route; null until one has been given.</summary>
    public IdentifyRoute? Route { get; init; }

    /// <summary>Which account signed in.</summary>
    public string? GoogleEmail { get; init; }

    /// <summary>
    /// Kept beside the email so the sign-in is tied to one account even if the email text alone
    /// would not be enough.
    /// </summary>
    public string? GoogleSubject { get; init; }

    /// <summary>The provisioning ticket that belongs to the sign-in.</summary>
    public OnboardingTicket? Ticket { get; init; }

    /// <summary>
    /// Shown by ToString alongside page and route, as it changes which page follows without
    /// carrying entered data.
    /// </summary>
    public bool Reconfirming { get; init; }

    /// <summary>The business type picked on the business details page.</summary>
    public AccessBusinessType? BusinessType { get; init; }

    /// <summary>
    /// Entered with the business details; null until that page has been submitted.
    /// </summary>
    public string? CountryCode { get; init; }

    /// <summary>The IANA time zone the administrator picked for the business.</summary>
    public string? TimeZoneId { get; init; }

    /// <summary>
    /// Null until the business details have been given.
    /// </summary>
    public AccessBusinessProfile? Profile { get; init; }

    /// <summary>
    /// Optional; FinishAdministrator passes null when none was entered.
    /// </summary>
    public string? ComputerName { get; init; }

    /// <summary>
    /// The administrator's credentials are never held as plain text: the
    /// password and PIN are represented only by their hashes.
    /// </summary>
    public string? AdministratorUsername { get; init; }

    /// <summary>
    /// Only a hash from AccessCredentials.Prepare reaches here; both this and PinHash are set
    /// together, since the event is built only when both exist.
    /// </summary>
    public string? PasswordHash { get; init; }

    /// <summary>
    /// Set in the same step as PasswordHash, never one without the other.
    /// </summary>
    public string? PinHash { get; init; }

    /// <summary>
    /// Carried through from the administrator page unchanged; it has no meaning before a PIN hash
    /// exists.
    /// </summary>
    public bool PinAsDefault { get; init; }

    /// <summary>The idempotency key the setup call carries.</summary>
    public System.Guid? IdempotencyKey { get; init; }

    /// <summary>Which call the step resumes; null when there is none.</summary>
    public AccessCallKind? CallKind { get; init; }

    /// <summary>What a join lookup told us about the business this computer is asking to join.</summary>
    public KnownBusiness? KnownBusiness { get; init; }

    /// <summary>True while registration is still waiting.</summary>
    public bool RegistrationPending { get; init; }

    /// <summary>Shows only the page, route and reconfirming flag, never the entered values.</summary>
    public override string ToString() =>
        System.FormattableString.Invariant(
            $"{nameof(AccessSetupState)} {{ {nameof(Page)} = {Page}, {nameof(Route)} = {Route}, {nameof(Reconfirming)} = {Reconfirming} }}");
}
