namespace TalroVia.Persistence.Recovery;

/// <summary>
/// The possible answers to a corrupt datastore.
/// </summary>
public enum CorruptionResponse
{
    Repair = 1,
    RestoreFromVerifiedBackup = 2,
    ExportReadableRecords = 3,
}

public enum IntegrityFindingKind
{
    AuditChainBroken = 1,
    StockPositionDrifted = 2,
    DatastoreCorrupt = 3,
    PhaseFailed = 4,
}

public enum IntegrityIncidentKind
{
    /// <summary>
    /// Incidents are recorded breaches of the finalisation and oplog rules, not phase failures.
    /// </summary>
    FinalisationNotAtomic = 1,
    DuplicateOplogCoordinate = 2,
}

public enum OperationVerdict
{
    Completed = 1,
    NotCompleted = 2,
}

public enum RecoveryPhase
{
    /// <summary>
    /// Numbers do not follow run order: ReconcileReceipts is 10 but sits after
    /// RestoreRegisterSession. Order by declaration, never by value.
    /// </summary>
    OpenDatastore = 1,
    AssertPragmas = 2,
    ClassifyOperations = 3,
    RestoreCartAndHeldOrders = 4,
    RestoreRegisterSession = 5,
    ReconcileReceipts = 10,
    PresentSummary = 6,
    VerifyAuditChain = 7,
    ReconcilePositions = 8,
    CheckIntegrity = 9,
}

public enum RecoveryPhaseBand
{
    /// <summary>
    /// Startup phases block the launch; background phases run after it.
    /// </summary>
    Startup = 1,
    Background = 2,
}

public enum ShutdownKind
{
    /// <summary>
    /// FirstRun is kept apart so a launch with no earlier session is never read as Unclean.
    /// </summary>
    FirstRun = 1,
    Clean = 2,
    Unclean = 3,
}
