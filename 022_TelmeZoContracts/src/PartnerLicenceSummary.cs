/*
 * Immutable licence record tied to a device through DeviceId, with every field a string.
 */
namespace TelmeZo.Contracts;

public sealed record PartnerLicenceSummary(
    string LicenceId,
    string DeviceId,
    string Tier,
    string Status,
    string Validity,
    string ValidFrom,
    string ValidUntil);
