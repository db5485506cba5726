using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Backup;

/// <summary>what the check found: Ran is false when the engine gave no answer, or the file is not there.</summary>
public readonly record struct DatastoreIntegrityResult(bool Ran, bool Sound, string Detail);

/// <summary>
/// What the file says about itself: PRAGMA integrity_check over the live file, in a place of its own,
/// because a restore has to come out of the engine's verdict and not a number a caller typed; any verdict other than "ok" is not sound.
/// </summary>
public static class DatastoreIntegrityCheck
{
    /// <summary>False on not-there, and when the engine gives no answer - on a file a moment's read cannot open.</summary>
    public static DatastoreIntegrityResult Check(string datastorePath)
    {
        ArgumentNullException.ThrowIfNull(datastorePath);
        try
        {
            // A missing file is reported as not having run, so a caller never reads it as unsound
            // data.
            if (!File.Exists(datastorePath))
            {
                return new DatastoreIntegrityResult(false, false, "The datastore is not there.");
            }

            // The file is opened in the background reader role, so this check works against the
            // live datastore in that role.
            using var connection = DatastoreConnection.Open(datastorePath, DatastoreRole.BackgroundReader);
            var answer = SqliteCall.ScalarText(connection.Handle, "PRAGMA integrity_check;");
            if (answer is null)
            {
                return new DatastoreIntegrityResult(false, false, "The engine gave no answer.");
            }

            // Only the exact lowercase "ok" counts as sound; any other text is the engine's list
            // of problems, passed through as Detail.
            return string.Equals(answer, "ok", StringComparison.Ordinal)
                ? new DatastoreIntegrityResult(true, true, string.Empty)
                : new DatastoreIntegrityResult(true, false, answer);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteOperationException or DatastoreEngineException or DatastorePragmaException)
        {
            // no answer is reported, not rethrown: a rethrow would kill a restore mid-way.
            return new DatastoreIntegrityResult(false, false, e.Message);
        }
    }
}
