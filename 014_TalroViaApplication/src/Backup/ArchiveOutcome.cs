namespace TalroVia.Application.Backup;

/// <summary>What the archiving step decided: its outcome, the bytes written, a detail, the
///   control totals and the schema version.</summary>
public readonly record struct ArchiveOutcome(
    BackupOutcome Outcome,
    long Bytes,
    string Detail,
    string? ControlTotals,
    long SchemaVersion);
