/*
 * Immutable device record whose status and timestamps are plain strings, not validated here.
 */
namespace TelmeZo.Contracts;

public sealed record PartnerDeviceSummary(
    string DeviceId,
    string DeviceReference,
    string Status,
    string AppVersion,
    string OsBuild,
    string RegisteredAt,
    string LastContactAt);
