namespace TalroVia.Application.Updates;

/// <summary>
/// Why an offered release did <em>not</em> begin installing, for as long as the cashier
/// has not moved on.
/// </summary>
public sealed record UpdateDidNotStart(
    UpdateDidNotStartReason Reason,
    UpdateBackupFailure? BackupFailure = null,
    long BytesNeeded = 0);

/// <summary>Everything a shell needs to draw the assistant, as one immutable value.</summary>
public sealed record UpdateSnapshot(
    UpdatePhase Phase,
    string InstalledVersion,
    UpdateOffer? Offer,
    UpdateCheckVerdict? LastVerdict,
    int DownloadPercent,
    UpdateDidNotStart? DidNotStart,
    bool PreferencesLoaded,
    bool AutoCheck,
    DateTimeOffset? LastCheckedUtc,
    DateTimeOffset? RemindAfterUtc,
    ReleaseVersion? SkippedVersion,
    bool MayInstall,
    UpdateReport? Report)
{
    /// <summary>Whether the installer process is running, and the cashier must wait.</summary>
    public bool IsInstalling => Phase is UpdatePhase.BackingUp or UpdatePhase.Closing;

    /// <summary>Whether an update or check is in flight.</summary>
    public bool IsBusy => Phase == UpdatePhase.Checking || IsInstalling;

    /// <summary>Whether this offer has been set aside for this cashier.</summary>
    public UpdatePostponement PostponementAt(DateTimeOffset now)
    {
        if (Offer is null) return UpdatePostponement.None;
        // An unparsable offered version never counts as skipped, so the offer stays visible; any
        // release at or below the skipped one stays hidden.
        if (SkippedVersion is { } skipped
            && ReleaseVersion.TryParse(Offer.Version, out var offered)
            && offered <= skipped) return UpdatePostponement.Skipped;
        // The reminder ends exactly at RemindAfterUtc; from that instant the offer counts as not
        // postponed.
        if (RemindAfterUtc is { } until && now < until) return UpdatePostponement.Reminded;
        return UpdatePostponement.None;
    }

    /// <summary>
    /// Whether the prompt may be shown without waiting for the cashier to ask.
    /// </summary>
    public bool NoticeIsDue(DateTimeOffset now) => NoticeIsDue(now, MayInstall);

    /// <summary>
    /// The same test, for a caller that already resolved whether an install is
    /// permitted.
    /// </summary>
    public bool NoticeIsDue(DateTimeOffset now, bool mayInstall) =>
        mayInstall
        && Phase == UpdatePhase.Available
        && Offer is not null
        && PostponementAt(now) == UpdatePostponement.None;
}

/// <summary>
/// Release notes brought down from a server the cashier does not administer. They may
/// arrive with control characters and with bidirectional-override characters; neither
/// must reach a transcript or a control that lays text out left to right.
/// </summary>
public static class UpdateSummary
{
    /// <summary>An upper bound on what the assistant will print.</summary>
    public const int MaxLength = 1000;

    /// <summary>
    /// Removes control characters, bidirectional controls and the zero-width space;
    /// turns CR LF line ends into LF; caps the length without splitting a surrogate pair.
    /// </summary>
    public static string? Sanitise(string? description)
    {
        // Null and empty input both give null, the same result as input that cleans down to
        // nothing.
        if (string.IsNullOrEmpty(description)) return null;

        // The output never exceeds the input length, so this capacity avoids regrowth.
        var builder = new System.Text.StringBuilder(description.Length);
        for (var index = 0; index < description.Length; index++)
        {
            var character = description[index];
            // Only a CR followed by LF becomes one LF; a lone CR is a control character and is
            // dropped below.
            if (character == '\r' && index + 1 < description.Length && description[index + 1] == '\n')
            {
                builder.Append('\n');
                index++;
                continue;
            }

            // LF is the one control character kept, so line breaks survive while tabs and other
            // controls are removed.
            if (char.IsControl(character) && character != '\n') continue;
            if (IsInvisibleReordering(character)) continue;
            builder.Append(character);
        }

        // Trimming happens after filtering, so text made only of removed characters or whitespace
        // ends up empty and yields null.
        var cleaned = builder.ToString().Trim();
        if (cleaned.Length > MaxLength)
        {
            // Never end on a high surrogate; a console that renders half a pair shows a box.
            var cut = MaxLength;
            // The cap counts UTF-16 units, so the last kept unit may be the first half of a pair;
            // dropping it keeps at most 999 units rather than a broken character.
            if (char.IsHighSurrogate(cleaned[cut - 1])) cut--;
            cleaned = cleaned[..cut].TrimEnd();
        }
        return cleaned.Length == 0 ? null : cleaned;
    }

    private static bool IsInvisibleReordering(char value) =>
        value is '\u200B' or '\u200E' or '\u200F'   // zero-width space and implicit direction marks
              or >= '\u202A' and <= '\u202E'   // bidirectional embedding and override controls
              or >= '\u2066' and <= '\u2069'   // bidirectional isolate controls
              or '\uFEFF';                     // BOM / zero-width no-break space
}
