namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// What became of the device row a factory reset carries over to the fresh store.
/// </summary>
public enum DeviceCarryOutcome
{
    /// <summary>
    /// Values start at one, so a default of zero names no outcome.
    /// </summary>
    NoCarry = 1,
    Adopted = 2,
    Unreadable = 3,
    SelfRowWon = 4,
}

/// <summary>
/// The state of the marker a factory reset leaves behind for the next launch.
/// </summary>
public enum FactoryResetMarkerState
{
    /// <summary>
    /// Absent, Malformed and UnknownVersion are kept apart so a caller can tell no marker from one
    /// it cannot act on.
    /// </summary>
    Absent = 1,
    Malformed = 2,
    UnknownVersion = 3,
    Valid = 4,
}

/// <summary>
/// How a pending factory reset settled.
/// </summary>
public enum FactoryResetOutcomeKind
{
    /// <summary>
    /// Expired, UnknownVersion and MarkerUnreadable are kept apart from Incomplete. Only a reset
    /// that began and did not finish reads as Incomplete.
    /// </summary>
    NotPending = 1,
    Expired = 2,
    UnknownVersion = 3,
    MarkerUnreadable = 4,
    Done = 5,
    Incomplete = 6,
}
