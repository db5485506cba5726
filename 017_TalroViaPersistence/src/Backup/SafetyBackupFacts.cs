namespace TalroVia.Persistence.Backup;

/// <summary>
/// The facts a completed safety backup carries so the origin note and the <c>backup_record</c>
/// row can hold the same values.
/// </summary>
/// <param name="Uid">The safety backup's identity.</param>
/// <param name="StartedAtUtc">When the backup started, UTC milliseconds.</param>
/// <param name="FinishedAtUtc">When the artifact was complete; <see langword="null"/> when it never landed.</param>
/// <param name="ArtifactPath">The artifact path as the record stores it.</param>
/// <param name="ArtifactBytes">The completed artifact size, or zero when no artifact landed.</param>
/// <param name="Detail">The sanitized verification detail, or the step's failure detail when no artifact landed.</param>
/// <param name="ControlTotals">The versioned control-total serialization embedded in the artifact; empty unless verified.</param>
/// <param name="SchemaVersion">The schema version the bundle decodes as.</param>
public sealed record SafetyBackupFacts(
    Guid Uid,
    long StartedAtUtc,
    long? FinishedAtUtc,
    string ArtifactPath,
    long ArtifactBytes,
    string Detail,
    string ControlTotals,
    long SchemaVersion);
