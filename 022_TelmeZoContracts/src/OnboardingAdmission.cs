/*
 * Immutable records that make up the onboarding identify response: a schema version, route, bound
 * ticket, account and support contact, plus an optional known business carrying its administrator,
 * licence standing and optional business record.
 */
namespace TelmeZo.Contracts;

public sealed record OnboardingAccount(string Email, string DisplayName);

public sealed record SupportContact(string PhoneE164, string WhatsappE164);

/// <summary>
/// Both dates are nullable strings, and Edition may be omitted, defaulting to null.
/// </summary>
public sealed record LicenceStanding(
    LicenceStandingKind Standing,
    string? TrialEndsAt,
    string? ValidUntil,
    ProductEdition? Edition = null
);

public sealed record OnboardingAdministrator(string Username, string DisplayName);

public sealed record OnboardingKnownBusiness(
    string BusinessId,
    string Name,
    OnboardingAdministrator Administrator,
    LicenceStanding Licence,
    OnboardingBusinessRecord? BusinessRecord = null
);

public sealed record OnboardingIdentifyResponse(
    int SchemaVersion,
    OnboardingRoute Route,
    BoundOnboardingTicket Ticket,
    OnboardingAccount Account,
    OnboardingKnownBusiness? KnownBusiness,
    SupportContact Support
);
