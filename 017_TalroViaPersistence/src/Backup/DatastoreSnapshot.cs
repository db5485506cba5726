using System;
using System.IO;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// Takes a copy of the datastore that can be kept outside the application.
///
/// <para>
/// It is the SQLite online backup interface rather than a file copy: the datastore runs in WAL mode, so
/// the recent work lives in the write-ahead log until a checkpoint carries it over, and a copy of the main
/// file alone would leave out exactly the most recent sales. The online backup interface reads through to
/// the log, so the copy is consistent even while the datastore is open.
/// </para>
/// </summary>
public static class DatastoreSnapshot
{
    /// <summary>
    /// Pages are copied in batches so the source lock is released between steps and a writer can
    /// get in.
    /// </summary>
    private const int PagesPerStep = 512;

    /// <summary>
    /// How long a copy may take before it gives up, measured on the monotonic clock.
    ///
    /// <para>
    /// A copy competing with a writer can keep meeting the lock, so the copy needs a bound rather than a
    /// wish that it finish.
    /// </para>
    /// </summary>
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(10);

    public static SnapshotResult Take(string datastorePath, string artifactPath, IMonotonicTime monotonicTime)
    {
        ArgumentNullException.ThrowIfNull(datastorePath);
        ArgumentNullException.ThrowIfNull(artifactPath);
        ArgumentNullException.ThrowIfNull(monotonicTime);

        string partialPath = artifactPath + ".partial";
        try
        {
            string? folder = Path.GetDirectoryName(artifactPath);
            // A bare file name has no folder part, and the current directory is used as it stands.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            // Leftovers from an earlier attempt are cleared so the copy starts from an empty file;
            // an earlier backup stays in place until the move at the end replaces it.
            Delete(partialPath);

            // The source connection is closed before the move, so the copy is finished and
            // released when it gets its final name.
            using (var source = DatastoreConnection.Open(datastorePath, DatastoreRole.BackgroundReader))
                Copy(source, partialPath, monotonicTime);

            // Written under a temporary name until complete, so nothing that trusts the name meets a copy
            // that is still being written.
            File.Move(partialPath, artifactPath, overwrite: true);
            return new SnapshotResult(artifactPath, new FileInfo(artifactPath).Length, string.Empty);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteOperationException
            or DatastoreEngineException or DatastorePragmaException)
        {
            Delete(partialPath);
            return new SnapshotResult(string.Empty, 0, e.Message);
        }
    }

    private static void Copy(DatastoreConnection source, string destinationPath, IMonotonicTime monotonicTime)
    {
        var opened = raw.sqlite3_open_v2(destinationPath, out sqlite3 destination,
            raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_NOMUTEX, null);

        if (opened != raw.SQLITE_OK)
        {
            var failure = SqliteCall.Failure(opened, destination,
                FormattableString.Invariant($"open '{destinationPath}'"));
            // SQLite may hand back a handle even when opening fails, and it still has to be
            // closed.
            if (destination is not null) raw.sqlite3_close_v2(destination);
            throw failure;
        }

        try
        {
            var copy = raw.sqlite3_backup_init(destination, "main", source.Handle, "main");
            if (copy is null)
                throw SqliteCall.Failure(raw.sqlite3_errcode(destination), destination, "begin the backup");

            var started = monotonicTime.Read();
            try
            {
                while (true)
                {
                    int step = raw.sqlite3_backup_step(copy, PagesPerStep);
                    // DONE is the only way out of the loop besides a thrown failure.
                    if (step == raw.SQLITE_DONE) break;

                    // Busy or locked is the wait for the writer to finish its current transaction;
                    // the copy carries on with the next step.
                    if (step is raw.SQLITE_BUSY or raw.SQLITE_LOCKED) { }
                    else if (step != raw.SQLITE_OK) throw SqliteCall.Failure(step, destination, "copy a page");

                    var now = monotonicTime.Read();
                    // Elapsed time is checked after every step, busy or not, so a writer that
                    // never lets go still ends the copy at the bound.
                    if (now.Elapsed - started.Elapsed > MaximumDuration)
                        throw SqliteCall.Failure(raw.SQLITE_ABORT, destination,
                            "copy the datastore within its time bound");
                }
            }
            finally
            {
                // The backup is finished before the destination is closed, as SQLite requires.
                raw.sqlite3_backup_finish(copy);
            }
        }
        finally
        {
            raw.sqlite3_close_v2(destination);
        }
    }

    private static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// A failed snapshot has an empty path, size 0 and the message; a taken one has a path and an empty
/// failure.
/// </summary>
public readonly record struct SnapshotResult(string ArtifactPath, long Bytes, string Failure)
{
    /// <summary>True when a backup now exists at <see cref="ArtifactPath"/>.</summary>
    public bool Taken => Failure.Length == 0 && ArtifactPath.Length > 0;
}
