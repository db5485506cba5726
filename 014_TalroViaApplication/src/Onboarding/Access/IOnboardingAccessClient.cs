using TalroVia.Core.Editions;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>A short-lived, single-purpose token proving "identified before sign-in".
/// Never the admin's password: re-identifying mints a fresh one (S-2).</summary>
public sealed record OnboardingTicket(string Value, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>Leaves the ticket value out so it never reaches logs.</summary>
    public override string ToString() =>
        FormattableString.Invariant($"{nameof(OnboardingTicket)} {{ {nameof(ExpiresAtUtc)} = {ExpiresAtUtc:O} }}");
}

/// <summary>Billing standing for one cloud business (S-1, S-8).</summary>
public sealed record CloudLicenceStanding(
    CloudStanding Standing,
    DateTimeOffset? TrialEndsAtUtc,
    DateTimeOffset? ValidUntilUtc,
    ProductEdition? Edition);

/// <summary>A business already known to access-service.</summary>
public sealed record KnownBusiness(
    Guid Id,
    string Name,
    string AdministratorUsername,
    string AdministratorDisplayName,
    CloudLicenceStanding LicenceStanding);

/// <summary>
/// Support numbers for the identify outcome, each meant to hold an E.164 phone number. Either one
/// may be null on its own, so callers check each before offering a call or a WhatsApp contact; a
/// contact with both null gives nothing to offer.
/// </summary>
public sealed record SupportContact(
    string? PhoneE164,
    string? WhatsAppE164);

/// <summary>The outcome of identifying a business before sign-in (C-6, E-6).</summary>
// ReSharper disable once InvalidXmlDocComment
/// <param name="Route">Which lookup/create outcome this identify produced.</param>
/// <param name="Ticket">The onboarding ticket, when a business was identified.</param>
/// <param name="AccountEmail">The account's own email, when one exists.</param>
/// <param name="AccountDisplayName">The account's own display name, when one exists.</param>
/// <param name="KnownBusiness">The business identified, when one was.</param>
/// <param name="SupportContact">Support contact when this route yields one.</param>
public sealed record IdentifyResult(
    IdentifyRoute Route,
    OnboardingTicket? Ticket,
    string? AccountEmail,
    string? AccountDisplayName,
    KnownBusiness? KnownBusiness,
    SupportContact? SupportContact);
