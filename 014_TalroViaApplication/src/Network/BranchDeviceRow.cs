namespace TalroVia.Application.Network;

/// <summary>
/// One row of the branch paired-device list.
/// </summary>
/// <param name="RegisterUid">The register the device has set up, if any.</param>
/// <param name="LastSeenUtc">Millisecond UTC life signal, if any has arrived over the channel.</param>
/// <param name="InstallEpoch">Installation generation. It distinguishes successive installs that reuse a
/// UID.</param>
public sealed record BranchDeviceRow(
    Guid DeviceUid,
    int Ordinal,
    string Name,
    Guid BranchUid,
    Guid? RegisterUid,
    string AppVersion,
    long? LastSeenUtc,
    DeviceSyncState SyncState,
    DeviceAuthorisation Authorisation,
    bool IsThisDevice,
    long InstallEpoch);
