/*
 * Removes chosen library matches together with their options inside one immediate SQLite
 * transaction, and answers repeated calls with the same client key from memory. DeleteItemsAsync
 * checks finished outcomes first, then joins or claims the in-flight task for the key, and hands
 * the transactional work to the writer. DeleteWithin runs on the writer's connection: it stages
 * uids in a temporary table, prunes them, deletes the rows, recounts the catalogue sources and
 * appends the audit entry. Deleted outcomes are stored so a later call with the same key gets a
 * copy flagged as replayed, while failures are not stored and the next attempt runs again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using TalroVia.Application.Interchange.Library;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Interchange.Library;

/// <summary>Deletes library items in one transaction: stages the requested matches with their options, keeps
/// items that are not removable or only partly chosen, recounts each touched catalogue source, drops emptied
/// catalogues and audits the result. A crash between the statements leaves the library complete.</summary>
[EditionFeature(Feature.LibraryManagement)]
public sealed class SqliteLibraryDeletion : ILibraryDeletion
{
    // The number of recent outcomes kept, keyed by the client's own ref, so a retry after a lost
    // acknowledgement reports the first outcome rather than finding the rows already gone. Purely in memory.
    private const int KeptOutcomes = 64;

    /// <summary>
    /// Finished outcomes by client key; only outcomes with a Deleted verdict are stored here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DeleteLibraryItemsOutcome> deletedByKey = new();
    /// <summary>
    /// Keys whose deletion is under way, each mapped to the task of the call that claimed it, so
    /// later callers with that key await it instead of opening a second transaction.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Task<DeleteLibraryItemsOutcome>> runningByKey = new();
    private readonly DatastoreWriter writer;
    private readonly SqliteLibraryStore library;
    private readonly InTransactionAudit audit;
    private readonly SecurityRowStamp stamp;
    private readonly Guid branchUid;

    public SqliteLibraryDeletion(DatastoreWriter writer, SqliteLibraryStore library, InTransactionAudit audit,
        IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(audit);
        this.writer = writer;
        this.library = library;
        this.audit = audit;
        this.branchUid = branchUid;
        // The stamp supplies the timestamps taken once per call and handed to the audit entry.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public async Task<DeleteLibraryItemsOutcome> DeleteItemsAsync(Guid actorUid,
        DeleteLibraryItemsRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (deletedByKey.TryGetValue(request.ClientKey, out var kept))
        {
            return kept with { Replayed = true };
        }
        // RunContinuationsAsynchronously keeps waiters' continuations off the thread that
        // completes this source, so setting the result never runs other callers' code inline.
        var mine = new TaskCompletionSource<DeleteLibraryItemsOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // GetOrAdd returns this call's own task only when no other call holds the key; otherwise
        // it returns the holder's task.
        var running = runningByKey.GetOrAdd(request.ClientKey, mine.Task);
        if (running != mine.Task)
        {
            // The same key is still being deleted; the first outcome is reported once it lands.
            var first = await running.WaitAsync(cancellationToken).ConfigureAwait(false);
            return first with { Replayed = true };
        }
        // Checked again after claiming the key, because an earlier holder may have stored its
        // outcome and released the key between the first lookup and GetOrAdd; without this the
        // same request would run a second time.
        if (deletedByKey.TryGetValue(request.ClientKey, out var landed))
        {
            mine.TrySetResult(landed);
            // The pair overload removes the entry only while it still maps to this call's task, so
            // an entry claimed by a newer call is left in place.
            runningByKey.TryRemove(new KeyValuePair<Guid, Task<DeleteLibraryItemsOutcome>>(request.ClientKey, mine.Task));
            return landed with { Replayed = true };
        }

        var timestamps = stamp.Take();
        // Duplicates are collapsed, so asked counts each uid once: for [A, A, B] its length is 2.
        var asked = request.ItemUids.Distinct().ToArray();
        var description = request.Description ?? string.Empty;

        var submitted = writer.Submit(connection =>
        {
            // BEGIN IMMEDIATE takes the write lock up front, so staging, counting and deleting all
            // see one state.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var result = DeleteWithin(connection, actorUid, asked, description, timestamps);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return result;
            }
            catch
            {
                // Any failure, including a failed COMMIT, rolls back and rethrows, which also
                // undoes the temporary table and any partial deletes.
                TryRollback(connection);
                throw;
            }
        }, cancellationToken);
        DeleteLibraryItemsOutcome outcome;
        try
        {
            outcome = await submitted.ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // On failure the key is released and waiters receive the same exception; nothing is
            // stored, so a retry runs the deletion again.
            runningByKey.TryRemove(new KeyValuePair<Guid, Task<DeleteLibraryItemsOutcome>>(request.ClientKey, mine.Task));
            mine.TrySetException(failure);
            throw;
        }

        if (outcome.Verdict == DeleteLibraryVerdict.Deleted)
        {
            // Reached only after the commit has succeeded.
            library.Touch();
            if (deletedByKey.Count >= KeptOutcomes)
            {
                // Cleared rather than aged once full.
                deletedByKey.Clear();
            }
            deletedByKey[request.ClientKey] = outcome;
        }
        // Waiters are completed before the key is released; a caller arriving after the release
        // finds a Deleted outcome in deletedByKey instead.
        mine.TrySetResult(outcome);
        runningByKey.TryRemove(new KeyValuePair<Guid, Task<DeleteLibraryItemsOutcome>>(request.ClientKey, mine.Task));
        return outcome;
    }

    private DeleteLibraryItemsOutcome DeleteWithin(DatastoreConnection connection, Guid actorUid,
        Guid[] asked, string description, DocumentTimestamps timestamps)
    {
        var handle = connection.Handle;

        // Only requested top-level matches are staged: an unknown uid or an option's uid stages nothing.
        SqliteCall.Execute(handle,
            "CREATE TEMP TABLE library_delete (uid BLOB NOT NULL PRIMARY KEY) WITHOUT ROWID;");
        // The primary key with INSERT OR IGNORE keeps a uid from being staged twice; the statement
        // is reset and rebound for each asked uid.
        var stage = SqliteCall.PrepareForRead(handle,
            "INSERT OR IGNORE INTO library_delete SELECT uid FROM library_item "
            + "WHERE uid = ?1 AND parent_uid IS NULL;");
        try
        {
            foreach (var uid in asked)
            {
                SQLitePCL.raw.sqlite3_reset(stage);
                SecurityRowStamp.BindUid(stage, 1, uid);
                SqliteCall.Step(stage, handle);
            }
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(stage);
        }

        // Counted before options are added, so this is the number of asked uids that are existing
        // top-level matches.
        var matchesRequested = SqliteCall.ScalarInteger(handle,
            "SELECT COUNT(*) FROM library_delete;") ?? 0L;

        // Only whole matches: the options of a staged match are staged with it.
        SqliteCall.Execute(handle,
            "INSERT OR IGNORE INTO library_delete SELECT c.uid FROM library_item c "
            + "WHERE c.parent_uid IN (SELECT uid FROM library_delete);");
        // Only items in state 0 are removable.
        SqliteCall.Execute(handle,
            "DELETE FROM library_delete WHERE uid IN (SELECT uid FROM library_item WHERE state <> 0);");
        // A match with any option left unstaged stays.
        SqliteCall.Execute(handle,
            "DELETE FROM library_delete WHERE uid IN (\n"
            + "  SELECT p.uid FROM library_item p\n"
            + "  WHERE p.parent_uid IS NULL AND p.uid IN (SELECT uid FROM library_delete)\n"
            + "    AND EXISTS (SELECT 1 FROM library_item c\n"
            + "                WHERE c.parent_uid = p.uid AND c.uid NOT IN (SELECT uid FROM library_delete)));");
        // Options whose match is no longer staged stay with it.
        SqliteCall.Execute(handle,
            "DELETE FROM library_delete WHERE uid IN (SELECT c.uid FROM library_item c "
            + "WHERE c.parent_uid IS NOT NULL AND c.parent_uid NOT IN (SELECT uid FROM library_delete));");

        // Example: match M with options O1 and O2, where O2 has a nonzero state. All three are
        // staged, the state filter drops O2, M is dropped because O2 is unstaged, and O1 is
        // dropped because M is gone, leaving 0.
        var deleting = SqliteCall.ScalarInteger(handle, "SELECT COUNT(*) FROM library_delete;") ?? 0L;
        if (deleting == 0)
        {
            // Everything asked was kept or already gone: a definite answer, nothing changed, so no audit.
            SqliteCall.Execute(handle, "DROP TABLE library_delete;");
            // The arguments follow the same order as the final return; here every requested match
            // counts as kept.
            return new DeleteLibraryItemsOutcome(DeleteLibraryVerdict.Deleted, 0, 0, (int)matchesRequested, 0,
                false);
        }
        // Counted before the delete, while the staged uids still join to library_item rows.
        var optionsRemoved = SqliteCall.ScalarInteger(handle,
            "SELECT COUNT(*) FROM library_item i JOIN library_delete d ON d.uid = i.uid "
            + "WHERE i.parent_uid IS NOT NULL;")
            ?? 0L;
        // Staged items are either matches or options, so the difference is the matches removed: 7
        // staged with 5 options gives 2, and with 3 requested, kept is 1.
        var matchesRemoved = deleting - optionsRemoved;
        var kept = (int)Math.Max(0, matchesRequested - matchesRemoved);

        // The catalogue sources the deleted items came from, each as catalogue@version.
        var touched = new List<(Guid SourceUid, string Reference)>();
        // Read before the delete, since afterwards the removed rows no longer lead to their
        // sources; ordering by catalogue_id fixes the order of the references in the audit text.
        var select = SqliteCall.PrepareForRead(handle,
            "SELECT DISTINCT s.uid, s.catalogue_id, s.version "
            + "FROM library_item i JOIN library_delete d ON d.uid = i.uid "
            + "JOIN catalogue_source s ON s.uid = i.source_uid "
            + "ORDER BY s.catalogue_id;");
        try
        {
            while (SqliteCall.Step(select, handle))
            {
                touched.Add((SqliteLibraryStore.Uid(select, 0), $"{SqliteLibraryStore.Text(select, 1)}@{SqliteLibraryStore.Text(select, 2)}"));
            }
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(select);
        }

        var firstNames = new List<string>();
        // At most five top-level names, ordered without regard to case, feed the audit subject and
        // the first= field.
        var names = SqliteCall.PrepareForRead(handle,
            "SELECT i.name FROM library_item i JOIN library_delete d ON d.uid = i.uid "
            + "WHERE i.parent_uid IS NULL ORDER BY i.name COLLATE NOCASE LIMIT 5;");
        try
        {
            while (SqliteCall.Step(names, handle))
            {
                firstNames.Add(SqliteLibraryStore.Text(names, 0));
            }
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(names);
        }

        // Options are staged with their matches, so this one statement removes both.
        SqliteCall.Execute(handle, "DELETE FROM library_item WHERE uid IN (SELECT uid FROM library_delete);");

        var catalogueSourcesRemoved = 0;
        foreach (var touch in touched)
        {
            var sourceUid = touch.SourceUid;
            // The count is recomputed from the remaining rows rather than decremented, so it holds
            // however many items from this source were removed.
            SecurityRowStamp.Execute(connection,
                "UPDATE catalogue_source SET item_count = "
                + "(SELECT COUNT(*) FROM library_item WHERE source_uid = ?1) WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, sourceUid));
            // Only a source of kind 0 is dropped once it is emptied.
            var empty = SqliteCall.PrepareForRead(handle,
                "DELETE FROM catalogue_source WHERE uid = ?1 AND kind = 0"
                + " AND NOT EXISTS (SELECT 1 FROM library_item WHERE source_uid = ?1);");
            try
            {
                SecurityRowStamp.BindUid(empty, 1, sourceUid);
                SqliteCall.Step(empty, handle);
                // sqlite3_changes reports the rows removed by the DELETE just stepped, so sources
                // that stay add nothing.
                catalogueSourcesRemoved += SQLitePCL.raw.sqlite3_changes(handle);
            }
            finally
            {
                SQLitePCL.raw.sqlite3_finalize(empty);
            }
        }
        // Dropped before commit so a later call on this connection can create the table again;
        // CREATE TEMP TABLE has no IF NOT EXISTS.
        SqliteCall.Execute(handle, "DROP TABLE library_delete;");

        // A given description is preferred; an empty one falls back to the joined first names,
        // which are cut to 400 characters in the before value.
        var subject = description.Length > 0 ? description : string.Join("; ", firstNames);
        // Appended on the same connection inside the open transaction, so the audit entry commits
        // or rolls back with the deletion.
        audit.Append(connection, new AuditEvent
        {
            Action = AuditAction.CatalogueLibraryItemsDeleted,
            // The one touched source when there is exactly one, else an empty uid for a set across several.
            EntityType = AuditEntityType.CatalogueLibrary,
            EntityUid = touched.Count == 1 ? touched[0].SourceUid : Guid.Empty,
            ActorUid = actorUid,
            BranchUid = branchUid,
            BeforeValue = AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"asked={asked.Length} catalogues={string.Join(",", touched.Select(source => source.Reference))} items={Trim(subject, 400)}")),
            AfterValue = AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"deleted={deleting} options={optionsRemoved} kept={kept} catalogues_removed={catalogueSourcesRemoved} first={Trim(string.Join("; ", firstNames), 300)}")),
        }, timestamps);

        return new DeleteLibraryItemsOutcome(DeleteLibraryVerdict.Deleted, (int)deleting, (int)optionsRemoved,
            kept, catalogueSourcesRemoved, false);
    }

    /// <summary>
    /// Keeps the first length characters; text at or under the limit is returned unchanged.
    /// </summary>
    private static string Trim(string text, int length) => text.Length <= length ? text : text[..length];

    /// <summary>
    /// Called from the catch path inside the writer callback, before the rethrow.
    /// </summary>
    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // The transaction never opened or already ended; the original failure is the one reported.
        }
    }
}
