using System;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// What taking a backup before a change found — the verified copy and where it is, or the reason there is
/// not one.
/// </summary>
public readonly record struct PreChangeBackupResult(
    string ArtifactPath,
    long Bytes,
    PreChangeBackupFailure? Failure,
    string? Detail)
{
    /// <summary>
    /// Success rests only on Failure being null; the path and size are meaningful only then.
    /// </summary>
    public bool Succeeded => Failure is null;
}

/// <param name="HeadroomBytes">
/// Room required beyond the size of the copy itself, so a backup is never the last thing to succeed on a
/// full disk.
/// </param>
/// <param name="FreeBytesOf">
/// What is free where the backup would be written. <c>null</c> asks the platform, and a volume that cannot
/// say is not one known to be short — the copy is attempted rather than refused on an unknown.
/// </param>
public readonly record struct BackupRoomCheck(
    long HeadroomBytes,
    Func<string, long>? FreeBytesOf = null);
