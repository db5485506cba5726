namespace TalroVia.Persistence.Device;

/// <summary>
/// This computer has no self row in the device registry, so there is no identity to take a
/// branch grant under; the launch registers the device before any pairing can run.
/// </summary>
public sealed class DeviceNotRegisteredException : InvalidOperationException
{
    public DeviceNotRegisteredException()
        : base("This computer is not registered as a device, so it cannot accept a branch grant.")
    {
    }
}
