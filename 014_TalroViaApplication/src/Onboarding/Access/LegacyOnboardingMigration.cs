using System;
using System.Collections.Generic;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>
/// How a pre-existing installation — one with no <c>access.setup.state</c> row yet —
/// resolves to a starting stage. The decision is a pure function of what the database
/// already holds, never of a wall clock, a network, or the order the readers happen to
/// run in: the same database resolves the same way twice.
/// </summary>
public enum LegacyOnboardingRoute
{
    /// <summary>
    /// The installation already has users, or the legacy wizard already completed, so
    /// it is not sent through the access flow again.
    /// </summary>
    Grandfathered,

    /// <summary>
    /// No owner, but the wizard already ran on a previous build.
    /// </summary>
    WizardCompleted,

    /// <summary>
    /// None of the above — a genuinely fresh database. Starts at <c>start</c>, seeded
    /// from whatever business details the wizard already collected.
    /// </summary>
    AccessFlow
}

/// <summary>
/// The outcome of reading a pre-existing installation's resolved <c>OnboardingProgress</c>:
/// which route it takes, whether the legacy wizard must also be marked complete, and the
/// state a fresh-style first run should start from (prefilled) when there is no
/// existing user to recognise.
/// </summary>
public sealed record LegacyOnboardingDecision(
    LegacyOnboardingRoute Route,
    bool MarkWizardComplete,
    AccessSetupState? Start);

/// <summary>
/// Pure routing for the upgrade path: reads what the database holds, returns a
/// decision, and changes nothing itself. Any existing user login is recognised as a
/// reason to grandfather the installation.
/// </summary>
public static class LegacyOnboardingRouting
{
    /// <param name="progress">The resolved legacy wizard markers.</param>
    /// <param name="users">Every user row, active or not.</param>
    /// <param name="profile">The business details the wizard already collected;
    /// used to prefill a fresh-style start, never to fabricate an owner.</param>
    public static LegacyOnboardingDecision Decide(
        OnboardingProgress? progress,
        IReadOnlyCollection<Domain.Security.User> users,
        Settings.BusinessProfile? profile)
    {
        // Progress and profile may be null on an old database; users must at least be an empty
        // collection.
        ArgumentNullException.ThrowIfNull(users);

        if (progress is not null && progress.IsComplete)
        {
            // Checked before the user gate: a completed wizard is grandfathered and
            // needs no further marking.
            return new LegacyOnboardingDecision(LegacyOnboardingRoute.Grandfathered, false, Start: null);
        }

        // Any user row, even an inactive one, grandfathers the installation, and the legacy wizard
        // is then flagged to be marked complete.
        if (users.Count > 0)
        {
            return new LegacyOnboardingDecision(LegacyOnboardingRoute.Grandfathered, true, Start: null);
        }

        // Only reached with no completed wizard and no users. The profile stays null when nothing
        // usable can be prefilled.
        return new LegacyOnboardingDecision(
            LegacyOnboardingRoute.AccessFlow,
            false,
            AccessSetupState.Start with { Profile = PrefillFrom(profile) });
    }

    /// <summary>
    /// A partial <see cref="AccessBusinessProfile"/> for later steps to complete, or null
    /// when the business has no recorded name to preserve — never an empty or invented
    /// name.
    /// </summary>
    private static AccessBusinessProfile? PrefillFrom(Settings.BusinessProfile? profile)
    {
        if (profile is null)
        {
            return null;
        }

        // Trading name wins over legal name; either is trimmed, and whitespace-only counts as
        // absent.
        var businessName = !string.IsNullOrWhiteSpace(profile.TradingName)
            ? profile.TradingName.Trim()
            : !string.IsNullOrWhiteSpace(profile.LegalName)
                ? profile.LegalName.Trim()
                : string.Empty;

        // No name means no partial profile at all, so later steps start empty rather than with a
        // blank business.
        if (businessName.Length == 0)
        {
            return null;
        }

        // Owner name is always left for later steps. A phone not in E.164 is dropped to empty
        // rather than being reformatted.
        return new AccessBusinessProfile(
            Name: businessName,
            OwnerName: string.Empty,
            City: profile.City.Trim(),
            Address: string.IsNullOrWhiteSpace(profile.Address) ? null : profile.Address.Trim(),
            MobileE164: IsE164(profile.Phone) ? profile.Phone : string.Empty,
            TaxRegistration: null);
    }

    /// <summary>
    /// For example, "+4412345678" passes, while "+0123456", "4412345678" and "+44 1234" fail.
    /// </summary>
    private static bool IsE164(string? phone)
    {
        // A leading '+', a first digit 1-9, and 7 to 15 digits in all.
        if (phone is null || phone.Length < 8 || phone.Length > 16 || phone[0] != '+')
        {
            return false;
        }

        // Safe to index: the length check above guarantees at least eight characters.
        if (phone[1] < '1' || phone[1] > '9')
        {
            return false;
        }

        // Every character after the '+' must be an ASCII digit; the length bounds give 7 to 15 of
        // them.
        return phone.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0;
    }
}
