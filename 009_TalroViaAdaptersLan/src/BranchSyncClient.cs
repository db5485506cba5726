namespace TalroVia.Adapters.Lan;

/// <summary>
/// Kind of a branch↔Master exchange.
/// </summary>
public enum BranchExchangeKind
{
    /// <summary>
    /// The numbers are explicit and not in declaration order: Unknown is 3, between Replication and
    /// CoordinatorClaim. Reordering members must keep each value.
    /// </summary>
    Pairing = 1,
    Replication = 2,
    CoordinatorClaim = 4,
    Document = 5,
    StreamSet = 6,
    SharedDataset = 7,
    HeldOrderClaim = 8,
    Revocation = 9,
    MasterIdentity = 10,
    Credentials = 11,
    PeerVersion = 12,
    Unknown = 3
}

/// <summary>Verdict of classifying the channel to a Master.</summary>
public enum ChannelVerdict
{
    Open = 1,
    Unreachable = 2,
    HandshakeFailed = 3,
    Untrusted = 4
}

/// <summary>
/// Verdict of serving a replication request to a branch till. Only Served is a success; every other
/// value names the reason for refusal.
/// </summary>
public enum ReplicationServeVerdict
{
    Served = 1,
    RefusedNotPaired = 2,
    RefusedUnreadable = 3,
    RefusedUnavailable = 4,
    RefusedNotThisTillsStream = 5, // the route's stream does not belong to the asking till
    RefusedNotCoordinator = 6 // only the designated coordinator serves a claim
}
