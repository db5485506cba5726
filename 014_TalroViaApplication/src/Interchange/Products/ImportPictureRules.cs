/*
 * Turns a picture path typed into an import into a full path or a named problem, and grades the
 * file found there. Resolve rejects links, network paths, unclear Windows paths and relative paths
 * without a folder, and resolves the rest against the folder. DiskPictureFileProbe reads whether a
 * path exists, whether it is a directory and its length, and Judge maps those facts and the
 * extension to a problem. EstimatedBytes and HasRoomFor check free disk space against a
 * per-picture estimate.
 */
using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.MoneyHomeCore)]
public readonly record struct PictureFileFacts(bool Exists, bool IsDirectory, long Length);

[EditionFeature(Feature.MoneyHomeCore)]
public sealed class DiskPictureFileProbe : IPictureFileProbe
{
    public PictureFileFacts Probe(string fullPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(fullPath);
        try
        {
            // A directory reports length 0, and Judge turns it into NotAFile.
            if (System.IO.Directory.Exists(fullPath))
                return new PictureFileFacts(true, true, 0);
            var info = new System.IO.FileInfo(fullPath);
            return info.Exists
                ? new PictureFileFacts(true, false, info.Length)
                : default;
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                       or UnauthorizedAccessException
                                       or ArgumentException
                                       or NotSupportedException)
        {
            // Disk errors fall back to default, the same facts as a missing file, which Judge
            // reports as NotInFolder.
            return default;
        }
    }
}

[EditionFeature(Feature.MoneyHomeCore)]
public readonly record struct ImportPictureReference(
    string Typed,
    string? FullPath,
    ImportPictureProblem Problem);

[EditionFeature(Feature.MoneyHomeCore)]
public static class ImportPictureRules
{
    /// <summary>
    /// Matched against Path.GetExtension output, which includes the dot, ignoring case.
    /// </summary>
    private static readonly HashSet<string> ReadableEndings = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif"
    };

    private static readonly string[] LinkPrefixes =
    {
        "http://", "https://", "ftp://", "data:",
    };

    /// <summary>
    /// 25 MiB, which is 26,214,400 bytes. A file of exactly this size is still accepted.
    /// </summary>
    public const long MaximumFileBytes = 25L * 1024 * 1024;
    public const long EstimatedStoredBytes = 31L * 1024;
    public const long RoomLeftFreeBytes = 500L * 1024 * 1024;

    public static ImportPictureReference Resolve(string typed, string? folder)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // Strips whitespace, then surrounding quotes, then whitespace that was inside them, so a
        // typed value of a quoted path padded with spaces reduces to the bare path.
        string value = typed.Trim().Trim('"').Trim();
        // A blank cell means no picture, not a problem.
        if (value.Length == 0)
            return new ImportPictureReference(string.Empty, null, ImportPictureProblem.None);

        foreach (string prefix in LinkPrefixes)
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return new ImportPictureReference(value, null, ImportPictureProblem.Link);
        }
        // UNC paths in either slash style are refused.
        if (value.StartsWith(@"\\", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal))
            return new ImportPictureReference(value, null, ImportPictureProblem.OnAnotherComputer);

        try
        {
            string normalized = value.Replace('\\', '/');
            // On Windows, a drive letter without a following slash such as "C:pics", a bare "C:",
            // or a path starting with a slash depends on the current drive or directory, so it is
            // refused.
            if (OperatingSystem.IsWindows()
                && ((normalized.Length > 1 && normalized[1] == ':' && (normalized.Length == 2 || normalized[2] != '/'))
                    || normalized.StartsWith('/')))
            {
                return new ImportPictureReference(value, null, ImportPictureProblem.PathNotClear);
            }

            // A colon in second position counts as absolute even where IsPathRooted says
            // otherwise.
            bool absolute = System.IO.Path.IsPathRooted(normalized)
                            || (normalized.Length > 1 && normalized[1] == ':');
            if (!absolute && string.IsNullOrEmpty(folder))
                return new ImportPictureReference(value, null, ImportPictureProblem.NotInFolder);

            string full = System.IO.Path.GetFullPath(
                absolute ? normalized : System.IO.Path.Combine(folder!, normalized));
            return new ImportPictureReference(value, full, ImportPictureProblem.None);
        }
        catch (Exception ex) when (ex is ArgumentException
                                       or NotSupportedException
                                       or System.IO.PathTooLongException)
        {
            // Malformed or overlong paths are reported as NotInFolder rather than thrown.
            return new ImportPictureReference(value, null, ImportPictureProblem.NotInFolder);
        }
    }

    public static ImportPictureProblem Judge(string fullPath, PictureFileFacts facts)
    {
        ArgumentNullException.ThrowIfNull(fullPath);
        // The checks run in a fixed order, so an empty ".heic" file reports NotAFile before Heic.
        if (!facts.Exists) return ImportPictureProblem.NotInFolder;
        if (facts.IsDirectory || facts.Length == 0) return ImportPictureProblem.NotAFile;

        string extension = System.IO.Path.GetExtension(fullPath);
        if (extension.Equals(".heic", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".heif", StringComparison.OrdinalIgnoreCase))
        {
            return ImportPictureProblem.Heic;
        }
        // Any other extension, including none, cannot be read.
        if (!ReadableEndings.Contains(extension))
            return ImportPictureProblem.CannotBeRead;
        return facts.Length > MaximumFileBytes
            ? ImportPictureProblem.TooLarge
            : ImportPictureProblem.None;
    }

    public static long EstimatedBytes(int pictures)
        => Math.Max(0, pictures) * EstimatedStoredBytes;

    /// <summary>
    /// Keeps 500 MiB spare after the estimate, so 100 pictures need at least 527,462,400 free
    /// bytes.
    /// </summary>
    public static bool HasRoomFor(int pictures, long freeBytes)
        => freeBytes >= EstimatedBytes(pictures) + RoomLeftFreeBytes;
}

[EditionFeature(Feature.MoneyHomeCore)]
public sealed record ImportPictureTarget(
    int Line,
    string ProductName,
    string TypedPath,
    Guid ProductUid,
    bool HasPicture);

[EditionFeature(Feature.MoneyHomeCore)]
public sealed record ImportPictureItem(
    int Line,
    Guid ProductUid,
    string ProductName,
    string TypedPath,
    string FullPath,
    ImportPictureProblem Problem,
    bool ToExistingProduct);
