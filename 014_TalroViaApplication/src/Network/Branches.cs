using TalroVia.Core.Editions;

namespace TalroVia.Application.Network
{
    /// <summary>How joining a branch went.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum BranchJoinVerdict
    {
        /// <summary>
        /// Only Joined means the machine is now in the branch.
        /// </summary>
        Joined = 1,
        Unreachable = 2,
        /// <summary>
        /// The fault lies with this machine, not the code or the branch.
        /// </summary>
        ThisMachineCannotPair = 3,
        CodeMalformed = 4,
        Refused = 5,
        Failed = 6,
    }

    /// <summary>The part a machine plays in the branch.</summary>
    public enum BranchRole
    {
        /// <summary>
        /// One machine coordinates the branch; the others are clients.
        /// </summary>
        Coordinator = 1,
        Client = 2,
    }

    /// <summary>Whether a device may still take part.</summary>
    public enum DeviceAuthorisation
    {
        /// <summary>
        /// A revoked device no longer takes part.
        /// </summary>
        Authorised = 1,
        Revoked = 2,
    }

    /// <summary>Whether a device is heard on the network.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum DevicePresence
    {
        /// <summary>
        /// ThisDevice is the local machine, listed apart from devices heard.
        /// </summary>
        OnTheNetwork = 1,
        NotHeard = 2,
        ThisDevice = 3,
    }

    /// <summary>How revoking a device went.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum DeviceRevocationVerdict
    {
        Revoked = 1,
        AlreadyRevoked = 2,
        UnknownDevice = 3,
        /// <summary>
        /// A device may not revoke itself.
        /// </summary>
        RefusedSelf = 4,
    }

    /// <summary>How far a device is synced.</summary>
    public enum DeviceSyncState
    {
        /// <summary>
        /// ThisDevice is the local machine, which has no sync state of its own.
        /// </summary>
        UpToDate = 1,
        Behind = 2,
        NeverSynced = 3,
        ThisDevice = 4,
    }

    /// <summary>How starting discovery went.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum DiscoveryStartVerdict
    {
        Started = 1,
        /// <summary>
        /// The discovery port could not be used.
        /// </summary>
        PortUnavailable = 2,
        NoNetwork = 3,
    }

    /// <summary>How an elevated run went.</summary>
    [EditionFeature(Feature.BranchNetwork)]
    public enum ElevatedRunVerdict
    {
        Ran = 1,
        /// <summary>
        /// Declined means the user turned down the elevation, not that the run failed.
        /// </summary>
        Declined = 2,
        Failed = 3,
    }
}
