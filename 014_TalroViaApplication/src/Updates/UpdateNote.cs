namespace TalroVia.Application.Updates;

/// <summary>
/// What the updater leaves for the app it starts next.
/// </summary>
public sealed record UpdateNote(
    ReleaseVersion FromVersion,
    ReleaseVersion ToVersion,
    string BackupPath,
    string InstallerPath,
    DateTimeOffset WrittenUtc,
    UpdateHandOverOutcome? HandOver = null,
    string? Summary = null);
