using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// Takes, and verifies, a copy of the datastore before anything changes it.
///
/// <para>
/// A copy that could not be taken, or did not verify, is reported as a failure rather than passed off as
/// a backup.
/// </para>
/// </summary>
public static class PreChangeBackup
{
    /// <summary>Where launch copies are kept and what they are named.</summary>
    public const string LaunchFolderName = "backups";

    public const string LaunchNamePrefix = "before-migration-";

    /// <summary>
    /// Copies the datastore ahead of a migration, to the folder backups are kept in, named for the moment.
    /// The timestamp goes to the second, because two upgrades in one day would otherwise overwrite one
    /// another and leave only the last of them.
    /// </summary>
    public static PreChangeBackupResult TakeBeforeMigration(
        DataLocation location, IMonotonicTime monotonic, DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(monotonic);

        // A stamp of 2024-03-05 14:07:09 UTC gives before-migration-20240305140709.sellybak.
        var artifactPath = Path.Combine(
            location.Folder, LaunchFolderName, LaunchNamePrefix + Stamp(utcNow) + ".sellybak");

        // The newest version this build knows is the schema being entered, and therefore the one a copy
        // taken a moment before that datastore is opened is expected to be at.
        long expected = P0Migrations.All().Max(migration => migration.Version);

        return Take(location.DatastorePath, artifactPath, expected, monotonic);
    }

    /// <summary>
    /// Copies the datastore to <paramref name="artifactPath"/> and verifies the copy.
    ///
    /// <para>
    /// When <paramref name="room"/> is given and the free space where the copy would be written is known to
    /// be short, the copy is refused up front, which is the difference between telling someone the disk is
    /// full and filling it.
    /// </para>
    /// </summary>
    public static PreChangeBackupResult Take(
        string datastorePath, string artifactPath, long expectedSchemaVersion,
        IMonotonicTime monotonic, BackupRoomCheck? room = null)
    {
        ArgumentNullException.ThrowIfNull(datastorePath);
        ArgumentNullException.ThrowIfNull(artifactPath);
        ArgumentNullException.ThrowIfNull(monotonic);

        var copied = false;
        try
        {
            // Without a room check the copy is always attempted, whatever the free space.
            if (room is { } headroom)
            {
                var refusal = NoRoom(datastorePath, artifactPath, headroom);
                if (refusal is not null) return refusal.Value;
            }

            // Set before the snapshot starts, so a throw from this point on removes whatever may
            // have been written at the artifact path.
            copied = true;
            var snapshot = DatastoreSnapshot.Take(datastorePath, artifactPath, monotonic);
            // The snapshot has already removed its partial file, so nothing is left to discard
            // here.
            if (!snapshot.Taken)
                return Failed(PreChangeBackupFailure.NotTaken, snapshot.Failure);

            var verification = SnapshotVerification.Verify(artifactPath, expectedSchemaVersion);
            if (!verification.Verified)
            {
                // A copy that did not verify is not a backup at all. Leaving it in the folder would let a
                // later restore offer a file that was already known to be bad, so it is removed.
                return Failed(PreChangeBackupFailure.NotVerified,
                    verification.Detail + Discard(artifactPath));
            }

            return new PreChangeBackupResult(artifactPath, snapshot.Bytes,
                Failure: null, Detail: string.Empty);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A throw from the room check leaves the artifact path alone, since nothing was
            // written there.
            var discard = copied ? Discard(artifactPath) : string.Empty;
            return Failed(PreChangeBackupFailure.NotTaken, e.GetType().Name + ": " + e.Message + discard);
        }
    }

    internal static string Stamp(DateTimeOffset utcNow) =>
        utcNow.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);

    private static PreChangeBackupResult Failed(PreChangeBackupFailure failure, string? detail) =>
        new(string.Empty, 0, failure, detail);

    /// <summary>A refusal when there is known not to be room for the copy, or <c>null</c> when there is.</summary>
    private static PreChangeBackupResult? NoRoom(string datastorePath, string artifactPath, BackupRoomCheck check)
    {
        // Measured before <see cref="DatastoreSnapshot.Take"/> rather than during it, because the copy
        // being taken is consuming the space it would otherwise report.
        long needed = LengthOf(datastorePath) + LengthOf(datastorePath + "-wal") + check.HeadroomBytes;

        // The full path is taken first so a relative artifact path still yields a folder to
        // measure.
        string folder = Path.GetDirectoryName(Path.GetFullPath(artifactPath)) ?? artifactPath;
        long free = (check.FreeBytesOf ?? DiskSpaceMonitor.FreeBytesFromPlatform)(folder);

        // A volume that cannot say how much it has is not one known to be short, so the copy is attempted
        // rather than refused on the strength of an unknown.
        if (free < 0 || free >= needed) return null;

        return Failed(PreChangeBackupFailure.NoRoom,
            FormattableString.Invariant($"{free} bytes are free where the backup would be written and {needed} are needed."));
    }

    private static long LengthOf(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    private static string Discard(string artifactPath)
    {
        try
        {
            File.Delete(artifactPath);
            return string.Empty;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed removal is added to the failure detail rather than thrown, so the original
            // reason is kept.
            return FormattableString.Invariant($" The unverified copy could not be removed from '{artifactPath}': {e.Message}");
        }
    }
}
