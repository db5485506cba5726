using System.Globalization;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// Reads the record the installer leaves behind.
///
/// <para>
/// The installer and the shell run as different accounts, so the file is the only thing they
/// share.
/// </para>
///
/// <para>
/// A record that asks for a schema this build cannot read, or one left unfinished by a partial
/// write, resolves to <see cref="InstallerMarkerState.Unreadable"/>. It is never treated as a
/// finding.
/// </para>
/// </summary>
public static class InstallerMarker
{
    /// <summary>The one name shared with the installer; neither half chooses it alone.</summary>
    public const string FileName = "install-marker.txt";

    /// <summary>The record's version. A newer one is not guessed at.</summary>
    public const int Schema = 2;

    /// <summary>
    /// The oldest version this build still reads. An absent optional field resolves to the named
    /// absence rather than to anything read at run time.
    /// </summary>
    public const int OldestSchema = 1;

    /// <summary>
    /// Written last, once every other field is in place. A record without it, or with any value
    /// other than 1, is one the installer did not finish and is read as unreadable.
    /// </summary>
    public const string CompletionSentinel = "complete";

    /// <summary>
    /// Reads the marker from the machine's own store, which is the only place the data can be.
    /// </summary>
    public static InstallationRecord Read(string commonApplicationDataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commonApplicationDataRoot);

        // The path is fixed beneath the common data root so that installer and shell, running as
        // different accounts, resolve the same file.
        string path = Path.Combine(commonApplicationDataRoot, "TelmeZo", "TalroVia", FileName);
        try
        {
            // A missing file is Absent, not Unreadable, so a machine with no installer record
            // raises no concern.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : Nothing(
                InstallerMarkerState.Absent, "no installer marker");
        }
        // A marker that cannot be read says so and changes nothing else.
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Nothing(
                InstallerMarkerState.Unreadable,
                FormattableString.Invariant($"the marker could not be read: {exception.GetType().Name}"));
        }
    }

    /// <summary>Parses the marker's content. Exposed so the parse is tested without inventing files.</summary>
    public static InstallationRecord Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return Nothing(InstallerMarkerState.Unreadable, "the marker is empty");
        }

        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        // Splitting on '\n' alone leaves a trailing '\r' from CRLF files; the Trim calls below
        // remove it, so both line endings parse alike.
        foreach (string line in content.Split('\n'))
        {
            int separator = line.IndexOf('=', StringComparison.Ordinal);
            // A separator at position 0 would give an empty key, and a line without '=' gives -1;
            // both are skipped rather than failing the parse.
            if (separator > 0)
            {
                // A repeated key keeps its last value, since each assignment overwrites the one
                // before.
                fields[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        // Without the sentinel set to 1 the record was not finished, so none of it is trusted.
        if (!fields.TryGetValue(CompletionSentinel, out string? complete) || complete != "1")
        {
            return Nothing(InstallerMarkerState.Unreadable, "the marker is incomplete");
        }

        // A schema of 0, 3 or anything non-numeric falls outside 1..2 and makes the whole record
        // unreadable rather than half-read.
        if (!fields.TryGetValue("schema", out string? schema)
            || !int.TryParse(schema, NumberStyles.Integer, CultureInfo.InvariantCulture, out int declared)
            || declared < OldestSchema || declared > Schema)
        {
            return Nothing(
                InstallerMarkerState.Unreadable,
                FormattableString.Invariant($"the marker declares schema '{schema}', which this build does not read"));
        }

        // The edition says only what was requested; a value this build cannot read is left to
        // the edition parser.
        return new InstallationRecord(
            InstallerMarkerState.Present,
            Mode(Field(fields, "installMode")),
            Firewall(Field(fields, "firewall")),
            WriteCache(Field(fields, "writeCache")),
            Field(fields, "dataFolder"),
            string.Empty,
            ProductEditions.Parse(Field(fields, "edition")));
    }

    /// <summary>
    /// What, if anything, is worth saying about the terms this machine was installed on.
    ///
    /// <para>
    /// Absence and an unreadable record say nothing.
    /// </para>
    /// </summary>
    public static IReadOnlyList<InstallationConcern> Concerns(InstallationRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Only a Present record is judged; Absent and Unreadable return the shared empty array, so
        // callers must not add to the result.
        if (record.State != InstallerMarkerState.Present)
        {
            return Array.Empty<InstallationConcern>();
        }

        List<InstallationConcern> concerns = [];
        // Created, NotApplicable and Unknown fall through with no concern, so an unrecognised
        // firewall value stays silent.
        switch (record.Firewall)
        {
            case InstallerFirewallOutcome.NotAttempted:
                concerns.Add(InstallationConcern.LanUnavailablePerUser);
                break;
            case InstallerFirewallOutcome.BlockedByPolicy:
                concerns.Add(InstallationConcern.FirewallBlockedByPolicy);
                break;
            case InstallerFirewallOutcome.Failed:
                concerns.Add(InstallationConcern.FirewallFailed);
                break;
        }

        if (record.WriteCache == InstallerWriteCache.NotHonoured)
        {
            concerns.Add(InstallationConcern.WriteCacheNotHonoured);
        }

        return concerns;
    }

    private static string Field(Dictionary<string, string> fields, string name)
    {
        // An absent field becomes an empty string, which each mapping turns into its Unknown or
        // Undetermined value.
        return fields.TryGetValue(name, out string? value) ? value : string.Empty;
    }

    private static InstallationRecord Nothing(InstallerMarkerState state, string detail)
    {
        // The edition is null here, unlike a Present record, so callers must check State before
        // relying on it.
        return new InstallationRecord(
            state,
            InstallerInstallMode.Unknown,
            InstallerFirewallOutcome.Unknown,
            InstallerWriteCache.Undetermined,
            string.Empty,
            detail,
            null);
    }

    private static InstallerInstallMode Mode(string value) => value switch
    {
        "perMachine" => InstallerInstallMode.PerMachine,
        "perUser" => InstallerInstallMode.PerUser,
        _ => InstallerInstallMode.Unknown,
    };

    private static InstallerFirewallOutcome Firewall(string value) => value switch
    {
        "notAttempted" => InstallerFirewallOutcome.NotAttempted,
        "created" => InstallerFirewallOutcome.Created,
        "blockedByPolicy" => InstallerFirewallOutcome.BlockedByPolicy,
        "failed" => InstallerFirewallOutcome.Failed,
        "notApplicable" => InstallerFirewallOutcome.NotApplicable,
        _ => InstallerFirewallOutcome.Unknown,
    };

    private static InstallerWriteCache WriteCache(string value) => value switch
    {
        "undetermined" => InstallerWriteCache.Undetermined,
        "honoured" => InstallerWriteCache.Honoured,
        "notHonoured" => InstallerWriteCache.NotHonoured,
        _ => InstallerWriteCache.Undetermined,
    };
}
