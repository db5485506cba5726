/*
 * Describes a device by version, platform, installation id, OS, processor, GiB memory and optional
 * make and model.
 */
namespace TelmeZo.Contracts;

public sealed record SoftFingerprintV1(
    int FingerprintVersion,
    DevicePlatform Platform,
    string InstallationId,
    string OsVersion,
    string ProcessorModel,
    int ProcessorCores,
    int MemoryGib,
    string? SystemManufacturer = null,
    string? SystemModel = null);
