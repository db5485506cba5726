namespace TalroVia.Persistence.Backup;

using TalroVia.Persistence.Location;

/// <summary>
/// The restore-origin file (<c>restore.origin</c>) beside the staged replacement: <c>key=value</c>
/// lines in the shared note format, machine-local. A note that is unreadable or carries no usable
/// origin reads as none.
/// </summary>
public static class RestoreOriginNote
{
    /// <summary>The machine-local origin-note file name; it is not a backup artifact.</summary>
    public const string FileName = "restore.origin";

    private const string SourceKey = "source";
    private const string BackupKey = "backup_file";
    private const string RunningKey = "running_version";
    private const string NewerKey = "newer_version";
    private const string StagedKey = "staged_utc";
    private const string SignedInKey = "signed_in_uid";
    private const string SafetyUidKey = "safety_uid";
    private const string SafetyStartedKey = "safety_started";
    private const string SafetyFinishedKey = "safety_finished";
    private const string SafetyPathKey = "safety_path";
    private const string SafetyBytesKey = "safety_bytes";
    private const string SafetyDetailKey = "safety_detail";
    private const string SafetyTotalsKey = "safety_totals";
    private const string SafetySchemaKey = "safety_schema";

    private const int DetailLimit = 500;
    private const int TotalsLimit = 1000;

    /// <summary>
    /// Writes the origin note into <paramref name="folder"/> through the shared key=value note writer.
    /// </summary>
    public static void Write(string folder, RestoreOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(origin);
        var fields = new List<KeyValuePair<string, string>>
        {
            new(SourceKey, origin.Source),
            new(BackupKey, origin.BackupFileName),
            new(RunningKey, origin.RunningVersion),
            new(NewerKey, origin.NewerVersion),
            new(StagedKey, KeyValueNote.FormatInstant(origin.StagedUtc)),
        };
        // An absent operator writes no key at all, so Read sees none; Read also treats an all-zero
        // uid as none.
        if (origin.SignedInUid is { } uid)
        {
            fields.Add(new KeyValuePair<string, string>(
                SignedInKey, uid.ToString("D", System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Safety keys appear only with a safety backup; on read, a missing or unparseable uid,
        // start, path, size or schema drops the whole set.
        if (origin.SafetyBackup is { } safety)
        {
            fields.Add(new KeyValuePair<string, string>(
                SafetyUidKey, safety.Uid.ToString("D", System.Globalization.CultureInfo.InvariantCulture)));
            fields.Add(new KeyValuePair<string, string>(
                SafetyStartedKey,
                safety.StartedAtUtc.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The finish key is written only when the artifact landed, so a missing key reads back
            // as null rather than as zero.
            if (safety.FinishedAtUtc is { } finished)
            {
                fields.Add(new KeyValuePair<string, string>(
                    SafetyFinishedKey, finished.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            fields.Add(new KeyValuePair<string, string>(SafetyPathKey, safety.ArtifactPath));
            fields.Add(new KeyValuePair<string, string>(
                SafetyBytesKey,
                safety.ArtifactBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Detail and totals pass through OneLine so an embedded line break cannot split the
            // value into a second key=value line.
            fields.Add(new KeyValuePair<string, string>(SafetyDetailKey, OneLine(safety.Detail, DetailLimit)));
            fields.Add(new KeyValuePair<string, string>(SafetyTotalsKey, OneLine(safety.ControlTotals, TotalsLimit)));
            fields.Add(new KeyValuePair<string, string>(
                SafetySchemaKey,
                safety.SchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        KeyValueNote.Write(Path.Combine(folder, FileName), fields);
    }

    /// <summary>
    /// Flattens a fact to one bounded line safe inside a key=value note: carriage returns and
    /// line feeds become spaces, the text is trimmed, and it is capped at <paramref name="limit"/>
    /// characters.
    /// </summary>
    private static string OneLine(string? text, int limit)
    {
        // Break characters become spaces before trimming, so "a\r\nb" becomes "a  b" and a
        // trailing break disappears.
        var line = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        // The cap cuts at a character count: a 620-character detail keeps its first 500, and
        // shorter text is unchanged.
        return line.Length > limit ? line[..limit] : line;
    }

    /// <summary>
    /// Reads the note in <paramref name="folder"/>; <see langword="null"/> when the file is
    /// absent, unreadable, or lacks the required origin keys.
    /// </summary>
    public static RestoreOrigin? Read(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var fields = KeyValueNote.Read(Path.Combine(folder, FileName));
        // Source, backup file, running version and a parseable staged instant are required;
        // without any of them the note reads as no origin.
        if (fields is null
            || !fields.TryGetValue(SourceKey, out var source) || string.IsNullOrWhiteSpace(source)
            || !fields.TryGetValue(BackupKey, out var backupFile) || string.IsNullOrWhiteSpace(backupFile)
            || !fields.TryGetValue(RunningKey, out var running)
            || !fields.TryGetValue(StagedKey, out var staged)
            || !KeyValueNote.TryParseInstant(staged, out var stagedAt))
        {
            return null;
        }

        // The newer version is optional and reads back as an empty string when absent.
        _ = fields.TryGetValue(NewerKey, out var newer);
        Guid? signedIn = fields.TryGetValue(SignedInKey, out var raw)
            && Guid.TryParseExact(raw, "D", out var parsed) && parsed != Guid.Empty
            ? parsed
            : null;
        return new RestoreOrigin(source, backupFile, running, newer ?? string.Empty, stagedAt, signedIn,
            ReadSafetyBackup(fields));
    }

    /// <summary>
    /// Reads the carried safety-backup facts; <see langword="null"/> when the note declares
    /// none. The required fields are all-or-nothing: a partial set is treated as absent rather
    /// than reconstructed.
    /// </summary>
    private static SafetyBackupFacts? ReadSafetyBackup(IReadOnlyDictionary<string, string> fields)
    {
        // A negative byte count fails the check, so a corrupt size drops every safety fact rather
        // than only the size.
        if (!fields.TryGetValue(SafetyUidKey, out var rawUid)
            || !Guid.TryParseExact(rawUid, "D", out var uid) || uid == Guid.Empty
            || !TryLong(fields, SafetyStartedKey, out var started)
            || !fields.TryGetValue(SafetyPathKey, out var path) || string.IsNullOrWhiteSpace(path)
            || !TryLong(fields, SafetyBytesKey, out var bytes) || bytes < 0L
            || !TryLong(fields, SafetySchemaKey, out var schemaVersion))
        {
            return null;
        }

        // An unparseable finish value reads the same as an absent one, as never landed.
        long? finished = TryLong(fields, SafetyFinishedKey, out var finishedValue) ? finishedValue : null;
        _ = fields.TryGetValue(SafetyDetailKey, out var detail);
        _ = fields.TryGetValue(SafetyTotalsKey, out var totals);
        return new SafetyBackupFacts(uid, started, finished, path, bytes, detail ?? string.Empty,
            totals ?? string.Empty, schemaVersion);
    }

    /// <summary>
    /// Reads <paramref name="key"/> as the invariant signed integer it must be; <see langword="false"/>
    /// when absent or unparseable.
    /// </summary>
    private static bool TryLong(IReadOnlyDictionary<string, string> fields, string key, out long value)
    {
        value = 0L;
        // TryParse leaves value at zero on failure, so a false result never carries a partial
        // number.
        return fields.TryGetValue(key, out var raw)
            && long.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Removes the note and any leftover temporary file. Absence is not an error; a file that
    /// cannot be removed now is left in place.
    /// </summary>
    public static void Delete(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var path = Path.Combine(folder, FileName);
        try
        {
            // The temporary file goes first, so an interrupted write leaves nothing that a later
            // write could pick up.
            File.Delete(path + ".tmp");
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
