using System.Globalization;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// Where the bytes of a quarantined datastore went, so an operator can be told which files
/// preserve it and restore means putting every one of them back together.
/// </summary>
/// <param name="OriginalPath">The path the datastore held before it was moved.</param>
/// <param name="PreservedPaths">Every file moved, the datastore first and its journal files after.</param>
public sealed record PreservedDatastore(string OriginalPath, IReadOnlyList<string> PreservedPaths);

/// <summary>
/// Moves a datastore and its uncheckpointed journal aside before a fresh one replaces them.
/// </summary>
/// <remarks>
/// <para>
/// The chosen recovery route leaves retrieval to the operator and names the campaign, which means the
/// database file has to survive the quarantine. <see cref="CorruptDatastoreQuarantine.Quarantine"/>
/// deletes it and its journals outright, which destroys exactly the evidence that campaign needs.
/// Moving rather than copying keeps the disc cost at zero, which matters on the small media a
/// damaged machine is most likely to have left.
/// </para>
/// <para>
/// The journal files are preserved with the database and not named in
/// <c>DatastoreArtifactPairs</c>: a database without them is a different file, and a backup
/// restored beside them would be attached to its journals.
/// </para>
/// </remarks>
public static class DatastorePreservation
{
    /// <summary>The uncheckpointed-state files the datastore's journaling writes beside it.</summary>
    private static readonly string[] Companions = ["-wal", "-shm"];

    /// <summary>
    /// Moves the datastore and whichever companions exist into a corruption directory.
    /// </summary>
    /// <param name="datastorePath">The normalized path of a datastore that could not be opened.</param>
    /// <param name="atEffectiveUtc">The effective instant, stamping the directory.</param>
    /// <returns>Every path the files came to rest at.</returns>
    /// <exception cref="FileNotFoundException">Nothing exists at <paramref name="datastorePath"/>.</exception>
    /// <exception cref="IOException">A preserved name is already taken, or a file could not be moved.</exception>
    public static PreservedDatastore MoveAside(string datastorePath, DateTimeOffset atEffectiveUtc)
    {
        // Null, empty or whitespace paths throw ArgumentException before the file system is
        // consulted.
        ArgumentException.ThrowIfNullOrWhiteSpace(datastorePath);

        if (!File.Exists(datastorePath))
        {
            // Moving a file that is not there would write an evidence record about a datastore
            // that was never in the quarantine, and a later move would then collide with it.
            throw new FileNotFoundException(
                "There is no datastore to preserve at this path.", datastorePath);
        }

        // The stamp has second precision; a second preservation within the same second is
        // refused by Move rather than overwriting the first.
        var stamp = atEffectiveUtc.UtcDateTime
            .ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        // Collects destinations in move order; the datastore's path is inserted at index 0
        // afterwards so PreservedPaths keeps the datastore first.
        var preserved = new List<string>();

        // The journal files move first and the database last. If the directory then refuses
        // the database, the database is still at its own path and the datastore is still
        // findable, rather than preserved but untracked.
        if (File.Exists(CorruptName(datastorePath, stamp)))
        {
            // A taken database name is refused before any journal file leaves the datastore.
            throw new IOException(FormattableString.Invariant(
                $"'{CorruptName(datastorePath, stamp)}' already exists. Overwriting a preserved corrupt datastore to preserve another would destroy the evidence this path exists to keep."));
        }

        foreach (var companion in Companions)
        {
            // Companions are the datastore path with the suffix appended, so "pos.db" pairs with
            // "pos.db-wal" and "pos.db-shm".
            var source = datastorePath + companion;

            // Absent companions are skipped, so a datastore with no journal preserves as a single
            // path.
            if (File.Exists(source))
            {
                // The companion's preserved name is the datastore's corrupt name plus the same
                // suffix, so the set stays paired once moved.
                preserved.Add(Move(source, CorruptName(datastorePath, stamp) + companion));
            }
        }

        // If this move throws after the companions moved, those companion moves are not undone.
        preserved.Insert(0, Move(datastorePath, CorruptName(datastorePath, stamp)));

        return new PreservedDatastore(datastorePath, preserved);
    }

    /// <summary>
    /// Names a preserved datastore after what it is, so a directory holding a second one does not
    /// need its path read to know.
    /// </summary>
    private static string CorruptName(string datastorePath, string stamp)
    {
        // For "/data/pos.db" stamped 20250101T120000Z the result is
        // "/data/pos.corrupt-20250101T120000Z.db", in the same directory.
        var directory = Path.GetDirectoryName(datastorePath) ?? string.Empty;
        var stem = Path.GetFileNameWithoutExtension(datastorePath);
        var extension = Path.GetExtension(datastorePath);

        return Path.Combine(directory, FormattableString.Invariant($"{stem}.corrupt-{stamp}{extension}"));
    }

    /// <summary>
    /// Moves one file, refusing to overwrite evidence already there.
    /// </summary>
    /// <remarks>
    /// A name collision cannot happen between two datastores in one directory, because each
    /// drags its own journal files along under its own name. Two datastores are preserved
    /// within the same second in one circumstance: a damaged datastore survives a fresh
    /// rebuild's verification, is quarantined, and the rebuilt one then fails to open at
    /// all before the recovery marker is updated to name it. The recovery runs again and
    /// quarantines the rebuilt datastore alone, which collides with the first preservation
    /// at second resolution. The refusal is then a visible failure at the moment of
    /// the preservation that was about to destroy evidence, rather than an unattended
    /// overwrite of the earlier one.
    /// </remarks>
    private static string Move(string source, string destination)
    {
        // The check and the move are separate steps, so this refusal guards the same-second rerun,
        // not a concurrent writer.
        if (File.Exists(destination))
        {
            throw new IOException(FormattableString.Invariant(
                $"'{destination}' already exists. Overwriting a preserved corrupt datastore to preserve another would destroy the evidence this path exists to keep."));
        }

        // File.Move without overwrite throws IOException itself if the destination appears between
        // the check and the move.
        File.Move(source, destination);
        return destination;
    }
}
