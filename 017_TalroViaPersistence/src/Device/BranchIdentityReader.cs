using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Device;

/// <summary>
/// The branch this machine belongs to, read from its own device row: the branch it adopted when
/// it founded or joined one. The placeholder branch the launch registers an unjoined machine
/// under is no branch at all.
/// </summary>
internal static class BranchIdentityReader
{
    /// <summary>The branch uid, or <c>null</c> when the machine belongs to none yet.</summary>
    internal static Guid? Read(DatastoreConnection connection, Guid launchBranchUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return new DeviceRegistry(connection).ReadSelf()?.BranchUid is { } branch
            && branch != Guid.Empty
            && branch != launchBranchUid
                ? branch
                : null;
    }
}
