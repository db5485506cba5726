namespace TelmeZo.Contracts;

/// <summary>
/// A device-bound onboarding ticket with its expiry and the device binding it targets.
/// </summary>
public sealed record BoundOnboardingTicket(
    string Value,
    string ExpiresAt,
    string DeviceBinding);
