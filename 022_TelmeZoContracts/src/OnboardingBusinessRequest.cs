/*
 * Immutable positional records that make up the request side of onboarding, nesting a business
 * profile and a device registration, each with optional trailing members that default to null.
 */
namespace TelmeZo.Contracts;

/// <summary>
/// Onboarding request of a SaaS business: its profile, administrator, device registration
/// and machine signals.
/// </summary>
public sealed record OnboardingBusinessRequest(
    OnboardingBusinessType BusinessType,
    string Country,
    OnboardingBusinessProfile Profile,
    OnboardingAdministrator Administrator,
    OnboardingDeviceRegistration Device,
    MachineSignals MachineSignals,
    ProductEdition? Edition = null);

/// <summary>
/// Unlike OnboardingBusinessRecordProfile, OwnerName is declared non-nullable here.
/// </summary>
public sealed record OnboardingBusinessProfile(
    string Name,
    string OwnerName,
    string City,
    string? Address,
    string PhoneE164,
    TaxRegistration? TaxRegistration,
    string? Province = null);

/// <summary>
/// ComputerName is the only member that may be omitted.
/// </summary>
public sealed record OnboardingDeviceRegistration(
    string DeviceId,
    string PublicKey,
    string RecoverySecret,
    SoftFingerprintV1 SoftFingerprint,
    string AppVersion,
    DevicePlatform Platform,
    string OsVersion,
    string? ComputerName = null);
