namespace TelmeZo.Contracts;

/// <summary>
/// Stable database-shaped SaaS onboarding message. This is deliberately independent from
/// the public HTTP request DTOs.
/// </summary>
public sealed record OnboardingBusinessRecord(
    string? Country,
    OnboardingBusinessType BusinessType,
    OnboardingBusinessRecordProfile Profile);

/// <summary>
/// The nested business profile shape of the SaaS onboarding database-shaped contract.
/// </summary>
public sealed record OnboardingBusinessRecordProfile(
    string Name,
    string? OwnerName,
    string City,
    string? Address,
    string PhoneE164,
    TaxRegistration? TaxRegistration,
    string? Province = null);
