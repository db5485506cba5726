namespace TalroVia.Application.Backup;

/// <summary>
/// What stands in the way of a factory reset, or <see cref="None"/>. The store finds the first
/// block; the screen's own names for the same blocks are kept beside them.
/// </summary>
public enum FactoryResetBlock
{
    /// <summary>Nothing blocks the reset.</summary>
    None = 0,

    /// <summary>This computer is a client of a server elsewhere; the data is not its own to wipe.</summary>
    ServerElsewhere = 1,

    /// <summary>A paired peer still holds authority over this data.</summary>
    PairedPeers = 2,

    /// <summary>The device key record cannot be read.</summary>
    KeyUnreadable = 3,

    /// <summary>Something the reset must erase cannot be deleted.</summary>
    UndeletableEntries = 4,

    /// <summary>Another copy of the program is running on the data.</summary>
    AnotherInstanceAppeared = 5,

    /// <summary>No data engine is composed, so there is nothing to survey or stage.</summary>
    EngineUnavailable = 6,

    /// <summary>The data belongs to another Windows account on this computer.</summary>
    OtherWindowsAccount = 7,

    /// <summary>The screen's name for <see cref="ServerElsewhere"/>.</summary>
    PairedClient = ServerElsewhere,

    /// <summary>The screen's name for <see cref="PairedPeers"/>.</summary>
    ActivePeers = PairedPeers,

    /// <summary>The screen's name for <see cref="UndeletableEntries"/>.</summary>
    FilesNotDeletable = UndeletableEntries,

    /// <summary>The screen's name for <see cref="AnotherInstanceAppeared"/>.</summary>
    DatastoreInUse = AnotherInstanceAppeared,
}
