namespace TelmeZo.Contracts;

/// <summary>
/// The request with which a device identifies itself for onboarding: an ID token, the device
/// key, the machine signals and, optionally, the product edition.
/// </summary>
public sealed record OnboardingIdentifyRequest(
    string IdToken,
    OnboardingDeviceKey Device,
    MachineSignals MachineSignals,
    ProductEdition? Edition = null);
