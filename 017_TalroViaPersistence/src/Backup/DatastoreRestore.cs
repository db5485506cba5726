using System;
using System.IO;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// Lets a user see what a backup contains before restoring it, and stages a verified one to be put in place
/// of the datastore.
///
/// <para>
/// The preview opens the artifact read-only and says what it holds, next to what the datastore on this
/// computer holds, so restoring it is left a step further on.
/// </para>
/// </summary>
public static class DatastoreRestore
{
    /// <summary>What is beside the datastore while a restore waits for the next start.</summary>
    public const string StagedFileName = "restore.staged";

    /// <summary>What marks a restore as waiting for the next start.</summary>
    public const string IntentFileName = "restore.pending";

    /// <summary>
    /// What an artifact holds, read without changing it, compared with what the datastore holds.
    /// </summary>
    public static RestorePreview Preview(string datastorePath, string artifactPath)
    {
        ArgumentNullException.ThrowIfNull(datastorePath);
        ArgumentNullException.ThrowIfNull(artifactPath);

        // A missing file is reported as an unreadable preview rather than thrown, so the dialogue
        // can show the reason next to an empty comparison.
        if (!File.Exists(artifactPath))
            return new RestorePreview(false, "The backup file is not there.", 0, 0, 0, 0, null, null);

        try
        {
            // Both are opened only to read, so previewing never changes the backup or the
            // datastore on this computer.
            using var backup = DatastoreConnection.Open(artifactPath, DatastoreRole.BackgroundReader);
            using var current = DatastoreConnection.Open(datastorePath, DatastoreRole.BackgroundReader);

            var sales = Count(backup, "sale");
            var salesHere = Count(current, "sale");
            // The argument order is current then backup for sales but current then backup for
            // products as well; keep it matching the record's parameter order when either changes.
            return new RestorePreview(
                true,
                string.Empty,
                salesHere,
                sales,
                Count(current, "product"),
                Count(backup, "product"),
                NewestSaleDay(backup),
                salesHere > sales ? NewestSaleDay(current) : null);
        }
        catch (SqliteOperationException e)
        {
            // Any SQLite failure in either file turns the whole preview into a refusal with all
            // counts at zero and no days.
            return new RestorePreview(false, e.Message, 0, 0, 0, 0, null, null);
        }
    }

    /// <summary>How many sales an artifact holds, or nothing if it cannot be read.</summary>
    public static long? CountSales(string datastorePath)
    {
        ArgumentNullException.ThrowIfNull(datastorePath);
        try
        {
            using var connection = DatastoreConnection.Open(datastorePath, DatastoreRole.BackgroundReader);
            // Null, not zero, marks an unreadable artifact, so an empty datastore and a broken one
            // stay distinguishable.
            return Count(connection, "sale");
        }
        catch (SqliteOperationException) { return null; }
    }

    /// <summary>
    /// Verifies an artifact and, only if it is good, leaves it to be put in place the next time the
    /// application opens.
    ///
    /// <para>
    /// The restore is staged rather than done here because while this runs the datastore is open and being
    /// written, and replacing the file underneath that would abandon it.
    /// </para>
    ///
    /// <para>
    /// What is staged is the artifact itself rather than a reference to it, because the artifact may be on
    /// a removable drive or a network share and may no longer be there at the next start.
    /// </para>
    /// </summary>
    public static RestoreVerdict Stage(string folder, string artifactPath, long expectedSchemaVersion,
        RestoreOrigin? origin = null)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(artifactPath);

        // Verification comes before anything is written, so a bad artifact never disturbs a
        // restore that is already staged.
        var verification = SnapshotVerification.Verify(artifactPath, expectedSchemaVersion);
        if (!verification.Verified)
            return verification.SchemaVersion > expectedSchemaVersion
                ? RestoreVerdict.RefusedNewerVersion
                : RestoreVerdict.RefusedNotVerified;

        try
        {
            // All three are written before the path that marks a restore as waiting, so that path is never
            // left pointing at a file that is not complete. The new artifact overwrites whatever was
            // staged for a previous one.
            var stagedPath = Path.Combine(folder, StagedFileName);
            // A copy that fails part way leaves no intent file written by this call, so nothing
            // points at the partial copy.
            File.Copy(artifactPath, stagedPath, overwrite: true);

            // Recorded after the copy has succeeded and before the path that marks a restore as waiting,
            // so an applied one is never announced with a note left over from a different run.
            if (origin is null) RestoreOriginNote.Delete(folder);
            else RestoreOriginNote.Write(folder, origin);

            // The intent file is written last; its presence is what StagedRestore takes as proof
            // the staged copy and origin note are complete.
            File.WriteAllText(Path.Combine(folder, IntentFileName),
                StagedFileName);

            return RestoreVerdict.Staged;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The data folder cannot be written — read-only media, a permission change, a full disk. It is
            // reported as a fault rather than travelling up into the dialogue as an exception.
            TalroVia.Core.Diagnostics.Faults.Report(e, "DatastoreRestore.Stage");
            return RestoreVerdict.RefusedStagingFailed;
        }
    }

    /// <summary>
    /// The table name is joined into the SQL text, so only the fixed names used in this class may
    /// be passed. An empty result counts as zero.
    /// </summary>
    private static long Count(DatastoreConnection connection, string table) =>
        SqliteCall.ScalarInteger(connection.Handle, "SELECT count(*) FROM " + table + ";") ?? 0;

    private static DateOnly? NewestSaleDay(DatastoreConnection connection)
    {
        // The statement is finalized in the finally block even when stepping throws.
        var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT max(business_day) FROM sale;");
        try
        {
            // No row, or a NULL maximum from a table with no sales, gives no day rather than day
            // zero.
            if (!SqliteCall.Step(statement, connection.Handle) ||
                SQLitePCL.raw.sqlite3_column_type(statement, 0) == SQLitePCL.raw.SQLITE_NULL)
                return null;
            // business_day is stored as a day number, so 0 would be 1 January of year 1.
            return DateOnly.FromDayNumber(SQLitePCL.raw.sqlite3_column_int(statement, 0));
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }
}
