namespace TalroVia.Persistence.Device;
/// <summary>Key material for one device — opaque bytes.</summary>
public sealed record DeviceMaterial(byte[]? PublicKey, byte[]? SoftFingerprint)
{
    /// <summary>No key material yet.</summary>
    public static DeviceMaterial None { get; } = new(null, null);
}
