using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Device;

/// <summary>
/// The branch this machine belongs to, read from its own device row: the branch it adopted when
/// it founded or joined one. A founded shop keeps the branch the launch registered it under (its
/// records and its device row carry that uid), and a joined one the master's.
/// </summary>
internal static class BranchIdentityReader
{
    /// <summary>The branch uid, or <c>null</c> when the machine belongs to none yet.</summary>
    internal static Guid? Read(DatastoreConnection connection, Guid launchBranchUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return new DeviceRegistry(connection).ReadSelf()?.BranchUid is { } branch
            && branch != Guid.Empty
                ? branch
                : null;
    }
}
