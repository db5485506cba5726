/*
 * Groups a device platform with optional installation, hardware and system-disk ids.
 */
namespace TelmeZo.Contracts;

public sealed record MachineSignals(
    DevicePlatform Platform,
    string? InstallationId,
    string? HardwareId,
    string? SystemDiskId);
