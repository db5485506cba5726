using System.Buffers;
using System.Globalization;
using TalroVia.Application.Updates;
using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Backup;

/// <summary>
/// the backup taken immediately before updating to a newer version - the file the owner sells today with, set aside.
/// </summary>
public static class BeforeUpdateBackup
{
    /// <summary>
    /// Names every artifact left behind: prefix the deletion guard looks for, the target version just before the timestamp, the taking timestamp.
    /// </summary>
    public const string NamePrefix = "before-updating-to-";

    /// <summary>How many are kept: the newly taken and the two before it - no more.</summary>
    public const int Kept = 3;

    /// <summary>the margin carried past the artifact itself for the room check; the owner's pick of 64 MiB.</summary>
    public const long RoomHeadroomBytes = 64L << 20;

    /// <summary>the prescribed name stamp's length - the timestamp only.</summary>
    private const int StampLength = 14;

    /// <summary>
    /// Only ASCII digits count, so a stamp or version part with any other character, such as a
    /// full-width digit, is not read as ours.
    /// </summary>
    private static readonly SearchValues<char> Digits = SearchValues.Create("0123456789");

    /// <summary>The file name the backup taken for <paramref name="target"/> at <paramref name="utcNow"/> is filed under.</summary>
    public static string ArtifactName(ReleaseVersion target, DateTimeOffset utcNow)
    {
        // A name is only ever built for a published release, so every artifact this writes carries
        // a plain three-part version that TryReadStamp accepts back.
        if (!target.IsRelease)
        {
            throw new ArgumentException("A before-update backup is named for a published release.", nameof(target));
        }

        // The version goes before the stamp, and TryReadStamp splits on the last dash, so the
        // stamp itself must contain no dash.
        return NamePrefix + target + '-' + PreChangeBackup.Stamp(utcNow) + ".sellybak";
    }

    /// <summary>Whether a file name in the backup folder is one this produced - the guard an optional prune lets no other file past.</summary>
    public static bool IsOwnArtifact(string fileName) => TryReadStamp(fileName, out _);

    /// <summary>
    /// reads the point-in-time out of our own artifact's name - a display convenience, not archival metadata, and no more trusted
    /// than the file's own modified-time.
    /// </summary>
    public static bool TryReadTakenUtc(string fileName, out DateTimeOffset takenUtc)
    {
        takenUtc = default;
        return TryReadStamp(fileName, out var stamp)
            && DateTimeOffset.TryParseExact(
                stamp,
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out takenUtc);
    }

    /// <summary>
    /// Takes the guaranteed pre-update backup, into <paramref name="backupFolder"/> at the name the target's version carries, with the same check the ordinary
    /// backup runs - the copy and its integrity - and then the retention: keeping <see cref="Kept"/> runs only once the artifact just taken is good.
    /// The room check is here so that a disk without the room cannot cut off the very file this protects.
    /// </summary>
    /// <param name="freeBytesOf">The free bytes where a directory's drive is - a test's seam; the run's is what writes the file.</param>
    /// <returns>The result of that taking and, when it came off, of the prune pass; the prune part is <see langword="null"/> when the taking fell short.</returns>
    public static BeforeUpdateBackupResult Take(
        string datastorePath,
        string backupFolder,
        ReleaseVersion target,
        DateTimeOffset utcNow,
        long expectedSchemaVersion,
        IMonotonicTime monotonic,
        Func<string, long>? freeBytesOf = null)
    {
        ArgumentNullException.ThrowIfNull(datastorePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFolder);
        ArgumentNullException.ThrowIfNull(monotonic);

        // The name is fixed before the copy starts, so the room check and the integrity check both
        // run against the same path that the prune later protects.
        var artifactPath = Path.Combine(backupFolder, ArtifactName(target, utcNow));
        var backup = PreChangeBackup.Take(
            datastorePath,
            artifactPath,
            expectedSchemaVersion,
            monotonic,
            new BackupRoomCheck(RoomHeadroomBytes, freeBytesOf));
        // Pruning runs only after a good copy; a failed or short copy leaves every older restore
        // point in place, so no earlier backups are lost.
        return new BeforeUpdateBackupResult(backup, backup.Succeeded ? Prune(backupFolder, Kept, backup.ArtifactPath) : null);
    }

    /// <summary>
    /// keeps the points whose timestamp in the name sorts newest first - <see cref="Kept"/> by default; the rest of its own go,
    /// a name not our own's left alone. <paramref name="protect"/> is the artifact just taken: it is never deleted, whatever its place in the order.
    /// </summary>
    public static BackupPruneResult Prune(string backupFolder, int keep = Kept, string? protect = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupFolder);
        // A keep of zero would let the pass delete every restore point, including the newest.
        ArgumentOutOfRangeException.ThrowIfLessThan(keep, 1);

        var deleted = new List<string>();
        var left = new List<BackupPruneFailure>();
        // A folder that does not exist yet has nothing to prune, so the result is empty rather
        // than a failure.
        if (!Directory.Exists(backupFolder))
        {
            return new BackupPruneResult(deleted, left);
        }

        // the names of ours alone, each with the stamp it carries: ordering by the name's stamp rather than the file's
        // modified-time, which copying or extracting can change.
        var ours = new List<(string Stamp, string Path)>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(backupFolder))
            {
                if (TryReadStamp(Path.GetFileName(file), out var stamp))
                {
                    ours.Add((stamp, file));
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the folder cannot be listed, nothing is deleted and the whole folder is named as
            // the failure.
            left.Add(new BackupPruneFailure(backupFolder, e.Message));
            return new BackupPruneResult(deleted, left);
        }

        // Both sides go through GetFullPath, so a relative path and an absolute path to the same
        // file still match, and the protected artifact survives.
        var protectedPath = protect is null ? null : Path.GetFullPath(protect);
        // The fixed-width yyyyMMddHHmmss stamp sorts by time under ordinal order, for example
        // 20250102030405 before 20250102030404. Ties break on the path, so every run deletes the
        // same files.
        foreach (var (_, path) in ours.OrderByDescending(e => e.Stamp, StringComparer.Ordinal).ThenByDescending(e => e.Path, StringComparer.Ordinal).Skip(keep))
        {
            // A skipped protected file still takes up one of the deletion places, so that pass can
            // keep one file more than keep.
            if (protectedPath is not null && string.Equals(Path.GetFullPath(path), protectedPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                File.Delete(path);
                deleted.Add(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // locked, read-only, or on a drive the machine has left: named, and the pass continues.
                left.Add(new BackupPruneFailure(path, e.Message));
            }
        }

        return new BackupPruneResult(deleted, left);
    }

    /// <summary>Whether <paramref name="fileName"/> is one of <c>before-updating-to-<i>target</i>-<i>stamp</i>.sellybak</c> shape, and, when it is, the stamp the name carries.</summary>
    private static bool TryReadStamp(string fileName, out string stamp)
    {
        stamp = string.Empty;
        // the prescribed shape, the extension's own length included; nothing before the prefix, matched not contained.
        if (!fileName.StartsWith(NamePrefix, StringComparison.Ordinal)
            || !fileName.EndsWith(".sellybak", StringComparison.Ordinal)
            || fileName.Length <= NamePrefix.Length + ".sellybak".Length)
        {
            return false;
        }

        // the last dash splits the version from the stamp; the version must be exactly three numeric parts.
        var middle = fileName.AsSpan(NamePrefix.Length, fileName.Length - NamePrefix.Length - ".sellybak".Length);
        var dash = middle.LastIndexOf('-');
        // When dash is zero the version part is empty, as in
        // "before-updating-to--20250101000000.sellybak", and that name is refused.
        if (dash <= 0)
        {
            return false;
        }

        var versionPart = middle[..dash];
        var stampPart = middle[(dash + 1)..];
        // The stamp must be exactly 14 digits, matching the width of the yyyyMMddHHmmss format
        // that TryReadTakenUtc parses.
        if (stampPart.Length != StampLength || stampPart.ContainsAnyExcept(Digits))
        {
            return false;
        }

        var segments = 0;
        foreach (var segment in versionPart.Split('.'))
        {
            // An empty segment, as in "1..2" or a trailing dot, fails here, so "1.2." is not
            // counted as a three-part version.
            if (versionPart[segment].IsEmpty || versionPart[segment].ContainsAnyExcept(Digits))
            {
                return false;
            }

            segments++;
        }

        if (segments != 3)
        {
            return false;
        }

        // The stamp is checked only for digits, not for being a real date, so a name with an
        // impossible time still counts as ours for pruning even though TryReadTakenUtc rejects it.
        stamp = stampPart.ToString();
        return true;
    }
}

/// <summary>
/// What the before-update backup amounted to: the taking, and - only when that came off - the retention pass that kept <see cref="BeforeUpdateBackup.Kept"/>; otherwise <see cref="Pruned"/> is null.
/// </summary>
public readonly record struct BeforeUpdateBackupResult(PreChangeBackupResult Backup, BackupPruneResult? Pruned);
