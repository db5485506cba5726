using System.Globalization;
using TalroVia.Core.Diagnostics;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// Corruption or a failed integrity check must produce a
/// plain-language warning, <em>restore from a verified backup</em>, repair, and — where
/// possible — export readable records. <b>A corrupted file is preserved for inspection and
/// <em>never</em> silently overwritten.</b>
/// </summary>
/// <remarks>
/// <para>
/// This is why every method here <em>refuses</em> to touch an existing destination rather
/// than offering an overwrite flag:
/// </para>
/// <list type="bullet">
/// <item><description>
/// <b>Preservation.</b> The sick file is never the file that gets written.
/// </description></item>
/// <item><description>
/// <b>Restore never silently overwrites.</b> A repair writes a <em>new</em> file and keeps
/// the old one; another failed try leaves that first repair in place rather than destroying it.
/// </description></item>
/// <item><description>
/// <b>No substitute file.</b> Export produces a <em>flagged readable copy</em> — a
/// <see cref="ExportedRecords"/> the caller can read — never a file opened in place of the
/// real datastore.
/// </description></item>
/// </list>
/// </remarks>
public static class CorruptionHandler
{
    /// <summary>The number of most-recent backups <see cref="Offers"/> examines.</summary>
    public const int ArtifactsExamined = 5;

    /// <summary>
    /// Whether <paramref name="exception"/> says the database image is corrupt rather than
    /// went away or ran out of something.
    /// </summary>
    /// <remarks>
    /// Only these two warrant the recovery screen. Disk full, locked, out of memory or an
    /// interruption are circumstantial: the image may be fine, so re-seating as corrupted
    /// would throw away a healthy database.
    /// </remarks>
    public static bool IsCorruption(SqliteOperationException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Extended result codes carry the primary code in the low byte, so masking with 0xFF folds
        // variants such as a corrupt-vtab or corrupt-index code back into SQLITE_CORRUPT. Without
        // the mask those variants would not be recognised as corruption.
        var primary = exception.ResultCode & 0xFF;

        return primary == SQLitePCL.raw.SQLITE_CORRUPT || primary == SQLitePCL.raw.SQLITE_NOTADB;
    }

    /// <summary>The three recovery options, each stating whether it is actually available here.</summary>
    public static IReadOnlyList<CorruptionOffer> Offers(string? backupFolder = null, long expectedSchemaVersion = 0)
        =>
        [
            new CorruptionOffer(CorruptionResponse.Repair, true, string.Empty),
            RestoreOffer(backupFolder, expectedSchemaVersion),
            new CorruptionOffer(CorruptionResponse.ExportReadableRecords, true, string.Empty),
        ];

    /// <summary>
    /// Lists the backups in <paramref name="backupFolder"/> newest-first and offers a restore
    /// only when one of the most recent <see cref="ArtifactsExamined"/> verifies.
    /// </summary>
    private static CorruptionOffer RestoreOffer(string? backupFolder, long expectedSchemaVersion)
    {
        // A null, blank or missing folder makes restore unavailable, with a reason rather than an
        // error. Repair and export stay offered.
        if (string.IsNullOrWhiteSpace(backupFolder) || !Directory.Exists(backupFolder))
        {
            return new CorruptionOffer(
                CorruptionResponse.RestoreFromVerifiedBackup,
                false,
                FormattableString.Invariant($"There is no backup folder at '{backupFolder ?? "(unknown)"}', so this shop has never taken a backup on this machine."));
        }

        FileInfo[] artifacts;
        try
        {
            // Ordering uses the last-write time rather than the name, so a copied or touched file
            // can move ahead of newer backups.
            artifacts = new DirectoryInfo(backupFolder)
                .GetFiles("*.sellybak")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Faults.Report(error, nameof(CorruptionHandler) + '.' + nameof(RestoreOffer));

            return new CorruptionOffer(
                CorruptionResponse.RestoreFromVerifiedBackup,
                false,
                FormattableString.Invariant($"The backup folder '{backupFolder}' could not be read: {error.Message}"));
        }

        // Only files ending in .sellybak count, so a folder that exists but holds other files
        // still lands here.
        if (artifacts.Length == 0)
        {
            return new CorruptionOffer(
                CorruptionResponse.RestoreFromVerifiedBackup,
                false,
                FormattableString.Invariant($"'{backupFolder}' holds no {".sellybak"} artifact, so there is nothing to restore from."));
        }

        var examined = 0;
        var newestFailure = string.Empty;
        // Only the newest ArtifactsExamined files are tried, newest first, and the first one that
        // verifies ends the search. With eight artifacts and none verifying, the message reports 5
        // examined out of 8 present.
        foreach (var artifact in artifacts.Take(ArtifactsExamined))
        {
            examined++;
            var verification = SnapshotVerification.Verify(artifact.FullName, expectedSchemaVersion);
            if (verification.Verified)
            {
                return new CorruptionOffer(CorruptionResponse.RestoreFromVerifiedBackup, true, string.Empty);
            }

            // Each later failure overwrites this value, so after the loop it holds the detail from
            // the oldest artifact tried.
            newestFailure = verification.Detail;
        }

        return new CorruptionOffer(
            CorruptionResponse.RestoreFromVerifiedBackup,
            false,
            FormattableString.Invariant($"None of the {examined} most recent artifacts in '{backupFolder}' verified against schema {expectedSchemaVersion} ({artifacts.Length} present). The newest failure was: {newestFailure}"));
    }

    /// <summary>
    /// Rebuilds the datastore from <paramref name="sourcePath"/> by copying it into a brand-new
    /// file at <paramref name="destinationPath"/>.
    /// </summary>
    /// <remarks>
    /// Uses <c>VACUUM INTO</c>, which copies <em>every row SQLite can still read</em> into a
    /// fresh, well-formed file at the destination. That makes it the one repair that can
    /// genuinely help with a corrupted image, rather than rewriting a ledger over it.
    /// </remarks>
    /// <exception cref="IOException">
    /// <paramref name="destinationPath"/> already exists. Writing over it could destroy an
    /// earlier salvage attempt, which is the one thing the preservation rule
    /// forbids.
    /// </exception>
    /// <exception cref="SqliteOperationException">The source could not be read far enough to rebuild it.</exception>
    public static void Repair(string sourcePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // This check comes before any SQLite call, so an existing file stops the repair before
        // anything is opened or written. A file created between this check and the VACUUM is not
        // covered here.
        RefuseExistingDestination(destinationPath);

        SqliteEngine.Ensure();

        var openCode = SQLitePCL.raw.sqlite3_open_v2(
            sourcePath,
            out var database,
            SQLitePCL.raw.SQLITE_OPEN_READWRITE | SQLitePCL.raw.SQLITE_OPEN_NOMUTEX,
            vfs: null);

        try
        {
            SqliteCall.Ok(openCode, database, FormattableString.Invariant($"open '{sourcePath}' to repair"));

            // The destination is bound as a parameter rather than spliced into the SQL, so quotes
            // in the path need no escaping.
            var statement = SqliteCall.PrepareForRead(database, "VACUUM INTO ?1;");
            try
            {
                SQLitePCL.raw.sqlite3_bind_text(statement, 1, destinationPath);
                // VACUUM INTO yields no rows, so the step result is discarded. Failure surfaces as
                // an exception from Step.
                _ = SqliteCall.Step(statement, database);
            }
            finally
            {
                _ = SQLitePCL.raw.sqlite3_finalize(statement);
            }
        }
        finally
        {
            if (database is not null)
            {
                _ = SQLitePCL.raw.sqlite3_close_v2(database);
            }
        }

        // This only runs after the VACUUM INTO step has succeeded. The new file is written in
        // rollback-journal mode, so WAL has to be switched back on in a separate connection.
        RestoreWalMode(destinationPath);
    }

    /// <summary>
    /// Switches <paramref name="destinationPath"/> to WAL mode and fails when the file does not
    /// report WAL afterwards.
    /// </summary>
    /// <remarks>
    /// A datastore that is not in WAL mode would be refused by the product, so the repair is
    /// reported as failed rather than leaving a file that cannot be used.
    /// </remarks>
    private static void RestoreWalMode(string destinationPath)
    {
        var openCode = SQLitePCL.raw.sqlite3_open_v2(
            destinationPath,
            out var database,
            SQLitePCL.raw.SQLITE_OPEN_READWRITE | SQLitePCL.raw.SQLITE_OPEN_NOMUTEX,
            vfs: null);

        try
        {
            SqliteCall.Ok(openCode, database, FormattableString.Invariant($"open '{destinationPath}' to restore WAL mode"));

            var reported = SqliteCall.ScalarText(database, "PRAGMA journal_mode = WAL;");
            if (!string.Equals(reported, "wal", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"The repaired datastore at '{destinationPath}' reports journal_mode '{reported}' rather than 'wal', so the product would refuse to open it (ADR-0002 section 2). The repair is reported as failed rather than leaving a file that cannot be used."));
            }
        }
        finally
        {
            if (database is not null)
            {
                _ = SQLitePCL.raw.sqlite3_close_v2(database);
            }
        }
    }

    /// <summary>
    /// Exports the rows <paramref name="sourcePath"/> still gives up, as plain SQL, to
    /// <paramref name="destinationPath"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each table is copied row by row as stored: the rule calls for export
    /// <em>where possible</em>, and trying to be smarter than "the table as stored" would only
    /// make the readable copy less trustworthy.
    /// </para>
    /// <para>
    /// Quoting is real SQL quoting — identifiers are double-quoted with <c>""</c> as the
    /// escape, string literals single-quoted with <c>''</c> — so the output can actually be
    /// replayed. The table names come from <c>sqlite_schema</c> and text values from the rows;
    /// none of it is caller text.
    /// </para>
    /// </remarks>
    /// <exception cref="IOException">
    /// <paramref name="destinationPath"/> already exists, for the same preservation reason as
    /// <see cref="Repair"/>.
    /// </exception>
    public static ExportedRecords ExportReadableRecords(string sourcePath, string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        RefuseExistingDestination(destinationPath);

        SqliteEngine.Ensure();

        var exported = new List<string>();
        var unreadable = new List<string>();
        var rows = 0L;

        var openCode = SQLitePCL.raw.sqlite3_open_v2(
            sourcePath,
            out var database,
            SQLitePCL.raw.SQLITE_OPEN_READONLY | SQLitePCL.raw.SQLITE_OPEN_NOMUTEX,
            vfs: null);

        try
        {
            SqliteCall.Ok(openCode, database, FormattableString.Invariant($"open '{sourcePath}' to export"));

            // The export file is only created after the source has opened, so a source that cannot
            // be opened leaves no export file behind.
            using var writer = new StreamWriter(destinationPath);
            writer.WriteLine("-- TalroVia readable-record export (SYN-REC-008).");
            writer.WriteLine("-- Rows this file does not contain could not be read. See the summary at the end.");

            // A failure to enumerate tables yields an empty list plus a "sqlite_schema" entry in
            // the unreadable list. The export then still completes, with just its header and
            // summary.
            foreach (var table in ReadableTables(database, unreadable))
            {
                try
                {
                    // A table that fails partway keeps the INSERT lines already written for it,
                    // yet it is listed as unreadable and its partial rows are not counted.
                    rows += DumpTable(database, writer, table);
                    exported.Add(table);
                }
                catch (Exception error)
                {
                    Faults.Report(error, nameof(CorruptionHandler) + '.' + nameof(ExportReadableRecords) + '.' + table);
                    unreadable.Add(table);
                }
            }

            writer.WriteLine(FormattableString.Invariant(
                $"-- Exported {exported.Count} tables, {rows} rows. Unreadable tables: {(unreadable.Count == 0 ? "none" : string.Join(", ", unreadable))}."));
        }
        finally
        {
            if (database is not null)
            {
                _ = SQLitePCL.raw.sqlite3_close_v2(database);
            }
        }

        return new ExportedRecords(destinationPath, exported, unreadable, rows);
    }

    /// <summary>The user tables the source still lets us enumerate.</summary>
    private static List<string> ReadableTables(SQLitePCL.sqlite3 database, List<string> failed)
    {
        var tables = new List<string>();
        try
        {
            var statement = SqliteCall.PrepareForRead(
                database,
                "SELECT name FROM sqlite_schema WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name;");
            try
            {
                while (SqliteCall.Step(statement, database))
                {
                    tables.Add(SQLitePCL.raw.sqlite3_column_text(statement, 0).utf8_to_string()!);
                }
            }
            finally
            {
                _ = SQLitePCL.raw.sqlite3_finalize(statement);
            }
        }
        catch (Exception error)
        {
            Faults.Report(error, nameof(CorruptionHandler) + '.' + nameof(ReadableTables));
            // The catalogue name stands in as the unreadable entry here, so Complete on the result
            // is false even though no user table was named.
            failed.Add("sqlite_schema");
        }

        return tables;
    }

    /// <summary>Writes one table as replayable <c>INSERT</c> statements and returns how many rows it gave.</summary>
    private static long DumpTable(SQLitePCL.sqlite3 database, TextWriter writer, string table)
    {
        // Doubling every embedded double quote keeps a table name such as a"b from closing the
        // identifier early, so the SELECT and the INSERT lines both name the table exactly as
        // sqlite_schema stores it.
        var quoted = '"' + table.Replace("\"", FormattableString.Invariant($"\"\""), StringComparison.Ordinal) + '"';
        var statement = SqliteCall.PrepareForRead(database, FormattableString.Invariant($"SELECT * FROM {quoted};"));
        var rows = 0L;

        try
        {
            var columns = SQLitePCL.raw.sqlite3_column_count(statement);
            while (SqliteCall.Step(statement, database))
            {
                var values = new string[columns];
                for (var column = 0; column < columns; column++)
                {
                    values[column] = Literal(statement, column);
                }

                writer.WriteLine(
                    FormattableString.Invariant($"INSERT INTO {quoted} VALUES ({string.Join(", ", values)});"));
                rows++;
            }
        }
        finally
        {
            _ = SQLitePCL.raw.sqlite3_finalize(statement);
        }

        return rows;
    }

    /// <summary>A SQL literal for one column of the current row, correctly quoted or escaped.</summary>
    private static string Literal(SQLitePCL.sqlite3_stmt statement, int column)
    {
        var type = SQLitePCL.raw.sqlite3_column_type(statement, column);

        if (type == SQLitePCL.raw.SQLITE_NULL)
        {
            return "NULL";
        }

        if (type == SQLitePCL.raw.SQLITE_INTEGER)
        {
            return SQLitePCL.raw
                .sqlite3_column_int64(statement, column)
                .ToString(CultureInfo.InvariantCulture);
        }

        if (type == SQLitePCL.raw.SQLITE_BLOB)
        {
            // Blobs go out as x'…' hex literals, so binary values come back byte for byte on
            // replay. Three bytes 0x01 0xAB 0xFF become x'01ABFF'.
            return "x'" + Convert.ToHexString(SQLitePCL.raw.sqlite3_column_blob(statement, column)) + '\'';
        }

        if (type == SQLitePCL.raw.SQLITE_FLOAT)
        {
            var real = SQLitePCL.raw.sqlite3_column_double(statement, column);
            if (double.IsInfinity(real))
            {
                return real > 0 ? "1e999" : "-1e999";
            }

            var digits = real.ToString("R", CultureInfo.InvariantCulture);
            return digits.Contains('.') || digits.Contains('E') ? digits : digits + ".0";
        }

        // TEXT comes back as text here, which keeps the export lossless for decimal values
        // stored as TEXT.
        var text = SQLitePCL.raw.sqlite3_column_text(statement, column).utf8_to_string()!;
        // Doubling single quotes is the only escape SQL string literals need, so O'Brien is
        // written as 'O''Brien'.
        return '\'' + text.Replace("'", "''", StringComparison.Ordinal) + '\'';
    }

    /// <summary>
    /// Refuses to write where something already is, so neither tool can overwrite a file
    /// this product is required to preserve.
    /// </summary>
    private static void RefuseExistingDestination(string destinationPath)
    {
        if (File.Exists(destinationPath))
        {
            throw new IOException(FormattableString.Invariant(
                $"'{destinationPath}' already exists. Writing over it could destroy an earlier salvage attempt, which is the one thing SYN-REC-008's preservation rule forbids."));
        }
    }
}
