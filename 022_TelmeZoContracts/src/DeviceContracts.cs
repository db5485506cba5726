/*
 * Immutable records carry the device check-in exchange: a check-in request, its response, and an
 * edition notice request that carries a schema version.
 */
using System.Text.Json;

namespace TelmeZo.Contracts;

/// <summary>
/// Edition and MachineSignals default to null, so callers may omit them; the edition notice request
/// makes both required.
/// </summary>
public sealed record DeviceCheckInRequest(
    string? HeldTokenId,
    SoftFingerprintV1 SoftFingerprint,
    string AppVersion,
    CheckInReason Reason,
    ProductEdition? Edition = null,
    MachineSignals? MachineSignals = null);

public sealed record DeviceEditionNoticeRequest(
    int SchemaVersion,
    ProductEdition Edition,
    string AppVersion,
    SoftFingerprintV1 SoftFingerprint,
    MachineSignals MachineSignals);

/// <summary>
/// Licence and ConfirmComputerBy are nullable, so readers must handle their absence.
/// </summary>
public sealed record DeviceCheckInResponse(
    int SchemaVersion,
    int Ordinal,
    LicenceStanding Standing,
    IssuedLicence? Licence,
    string BusinessName,
    long RevocationEpoch,
    string? ConfirmComputerBy,
    SupportContact Support,
    int NextCheckInAfterSeconds);
