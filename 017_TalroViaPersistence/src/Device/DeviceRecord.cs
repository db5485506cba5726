namespace TalroVia.Persistence.Device;
/// <summary>A registered POS/register device.</summary>
/// <remarks>
/// Key material is kept as opaque bytes. <paramref name="RegisterUid"/> retains
/// which Register enrolled the device.
/// </remarks>
public sealed record DeviceRecord(
    Guid Uid,
    int Ordinal,
    string Name,
    byte[]? PublicKey,
    byte[]? SoftFingerprint,
    Guid BranchUid,
    Guid? RegisterUid,
    DeviceAuthState AuthState,
    long InstallEpoch,
    bool IsSelf);
