/*
 * Keeps the licence memory for one scope in a platform store, sealing each record in the shared
 * envelope on write and opening it on read.
 */
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// The copy of the licence memory kept in the platform's own store for one scope,
/// in the same envelope as every other copy.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class PlatformLicenceMemoryCopy : ILicenceMemoryCopy
{
    private readonly ILicenceMemoryPlatformStore store;
    private readonly string scope;
    private readonly IDeviceKeyring keyring;

    public PlatformLicenceMemoryCopy(
        ILicenceMemoryPlatformStore store,
        string scope,
        IDeviceKeyring keyring)
    {
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        this.scope = scope;
        this.keyring = keyring ?? throw new ArgumentNullException(nameof(keyring));
    }

    public string Name => "platform";

    public bool Authenticated => keyring.Protection !=
        DeviceKeyProtection.None;

    public LicenceMemoryCopyAnswer Read()
    {
        var stored = store.Read(scope);
        // The stores shown here return null both when nothing is stored and when reading fails, so
        // either case reads as Absent rather than Unreadable; unlike the keyring copy, an
        // unreadable record here is not moved aside.
        if (stored is null)
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Absent, 
                null);
        }

        return LicenceMemoryEnvelope.Open(stored, keyring);
    }

    public bool Write(ReadOnlySpan<byte> body)
    {
        try
        {
            // Sealing can throw InvalidOperationException from the keyring, which is reported as a
            // failed write, the same as the store's own false.
            return store.Write(
                scope, 
                LicenceMemoryEnvelope.Seal(body, keyring));
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
