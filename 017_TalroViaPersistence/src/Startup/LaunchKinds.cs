namespace TalroVia.Persistence.Startup;

/// <summary>
/// Concerns found at launch. WriteCacheNotHonoured comes from a NotHonoured flush verdict.
/// </summary>
public enum InstallationConcern
{
    LanUnavailablePerUser = 1,
    FirewallBlockedByPolicy = 2,
    FirewallFailed = 3,
    WriteCacheNotHonoured = 4,
}

public enum InstallerFirewallOutcome
{
    /// <summary>
    /// Unknown is not NotAttempted: the outcome itself was not recorded.
    /// </summary>
    Unknown = 1,
    NotAttempted = 2,
    Created = 3,
    BlockedByPolicy = 4,
    Failed = 5,
    NotApplicable = 6,
}

public enum InstallerInstallMode
{
    Unknown = 1,
    PerMachine = 2,
    PerUser = 3,
}

public enum InstallerMarkerState
{
    Absent = 1,
    Unreadable = 2,
    Present = 3,
}

public enum InstallerWriteCache
{
    /// <summary>
    /// Undetermined earns neither a notice nor an all-clear, as in the flush verdict.
    /// </summary>
    Undetermined = 1,
    Honoured = 2,
    NotHonoured = 3,
}

public enum LaunchOffer
{
    ChooseAnotherDataFolder = 1,
    RepairOrExport = 2,
    Retry = 3,
    FreeDiskSpace = 4,
    ContactSupport = 5,
    ReinstallOrRestoreBackup = 6,
}

/// <summary>
/// Launch phases in run order.
/// </summary>
public enum LaunchPhase
{
    ResolveDataLocation = 1,
    OpenDatastore = 2,
    ApplyMigrations = 3,
    EstablishEffectiveTime = 4,
    RunRecovery = 5,
    EvaluateDiskSpace = 6,
}

public enum LaunchRefusal
{
    DataLocationIsNetworkPath = 1,
    DataLocationIsMappedDrive = 2,
    DataLocationIsCloudSynced = 3,
    DataLocationUnusable = 4,
    DatastoreUnopenable = 5,
    DatastoreCorrupt = 6,
    DurabilityNotInForce = 7,
    MigrationFailed = 8,
    RecoveryFailed = 9,
    DatastoreInUse = 11,
    Unclassified = 10,
    DatastoreFromNewerVersion = 12,
    FactoryResetIncomplete = 13,
}
