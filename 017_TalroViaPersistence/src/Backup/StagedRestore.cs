using System;
using System.IO;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// Puts a staged artifact in place of the datastore before it has been opened.
///
/// <para>
/// This is the only place a backup ever replaces the live datastore, and it runs before anything else has
/// opened a single connection to it — which is the whole reason the dialogue stages rather than replaces.
/// </para>
/// </summary>
public static class StagedRestore
{
    /// <summary>
    /// Where the datastore that is being replaced is parked, so a restore can itself be undone.
    /// </summary>
    public const string DisplacedFileName = "restore.displaced";

    /// <summary>
    /// Takes the staged artifact if a restore is waiting and it is fit to open.
    ///
    /// <para>
    /// <c>null</c> means there was nothing to take. A non-null value is what happened, and each way of it
    /// going wrong refuses without touching the datastore.
    /// </para>
    /// </summary>
    public static RestoreVerdict? TakeIfPending(string folder, string datastorePath, long expectedSchemaVersion)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(datastorePath);

        string intentPath = Path.Combine(folder, DatastoreRestore.IntentFileName);
        string staged = Path.Combine(folder, DatastoreRestore.StagedFileName);

        // No intent file is the usual case on every start and means there is nothing to restore.
        if (!File.Exists(intentPath))
        {
            // Without the path that marks a restore as waiting, a note left behind belongs to a staging
            // that never completed, and would otherwise be announced on a start nobody asked for.
            RestoreOriginNote.Delete(folder);
            return null;
        }

        if (!File.Exists(staged))
        {
            // A path with nothing behind it cannot open anything. Removing the path is what stops it being
            // found on every start after this one.
            File.Delete(intentPath);
            RestoreOriginNote.Delete(folder);
            return RestoreVerdict.RefusedUnreadable;
        }

        // The staged copy is verified again at start, because it may have been changed or damaged
        // since it was staged.
        var verification = SnapshotVerification.Verify(staged, expectedSchemaVersion);
        if (!verification.Verified)
        {
            // Removing the intent path stops it being found on every start from now on.
            File.Delete(intentPath);
            RestoreOriginNote.Delete(folder);
            return verification.SchemaVersion > expectedSchemaVersion
                ? RestoreVerdict.RefusedNewerVersion
                : RestoreVerdict.RefusedNotVerified;
        }

        // The datastore being replaced is kept beside it rather than deleted.
        string displaced = Path.Combine(folder, DisplacedFileName);
        // Overwriting the parked copy means only the datastore from the latest restore can be put
        // back.
        if (File.Exists(datastorePath))
            File.Move(datastorePath, displaced, overwrite: true);

        // The displaced store's log and index describe a database that is about to be gone, and a log
        // left behind would be applied to the restored one on its first open.
        Remove(datastorePath + "-wal");
        Remove(datastorePath + "-shm");

        File.Move(staged, datastorePath, overwrite: true);
        // The intent file goes last, so a crash before this point repeats the take on the next
        // start instead of losing the restore.
        File.Delete(intentPath);

        return RestoreVerdict.Staged;
    }

    private static void Remove(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
