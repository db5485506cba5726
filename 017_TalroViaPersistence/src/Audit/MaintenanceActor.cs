namespace TalroVia.Persistence.Audit;

/// <summary>
/// The actor as the maintenance commands receive it from the command dispatcher, carrying
/// only the fields a backup, a verifying restore or a pruning needs. The device ordinal is
/// the local device's own ordinal, not the acting user's.
/// </summary>
public sealed record MaintenanceActor(
    byte[] ActorUid,
    byte[] BranchUid,
    int DeviceOrdinal,
    string AppVersion);
