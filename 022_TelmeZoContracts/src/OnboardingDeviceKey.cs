namespace TelmeZo.Contracts;

/// <summary>
/// The device identity sent during onboarding: its public key, the device id, the recovery
/// secret, and the app version, platform and OS version of the device.
/// </summary>
public sealed record OnboardingDeviceKey(
    string PublicKey,
    string DeviceId,
    string RecoverySecret,
    string AppVersion,
    DevicePlatform Platform,
    string OsVersion);
