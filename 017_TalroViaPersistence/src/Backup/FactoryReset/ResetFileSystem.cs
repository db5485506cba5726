namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// Folder contents for the erase pass, written once: the next request to
/// walk a folder ("are there sales to write off", "which backups")
/// whatever it names, never maintains a copy of the shapes below.
/// </summary>
internal static class ResetFileSystem
{
    /// <summary>
    /// The path of one named child, or <c>null</c> when that name could
    /// reach elsewhere -- a separator, a rooted path, <c>..</c>. An entry the
    /// listing produced is every time one name of the folder; a
    /// request that is not carries something like <c>../..</c>, and the
    /// path a folder and that name join reaches above it. Refusing is safe:
    /// an entry none of the named sets covers is preserved deliberately.
    /// </summary>
    public static string? ChildOf(string folder, string name)
    {
        // Empty names, dot names and names with characters invalid in a file name are refused
        // before any path is built.
        if (string.IsNullOrWhiteSpace(folder)
            || string.IsNullOrEmpty(name)
            || name is "." or ".."
            || name.AsSpan().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        // Trailing separators are trimmed so the parent compares equal to the directory of the
        // combined path; a root folder such as "C:\" trims to "C:" and never matches.
        var parent = Path.GetFullPath(folder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The separator is appended before combining so the name is always joined as a child,
        // never glued onto the folder's last segment.
        var candidate = Path.GetFullPath(Path.Combine(parent + Path.DirectorySeparatorChar, name));
        // The name ends the composed path: one segment, at least one.
        return string.Equals((Path.GetDirectoryName(candidate) ?? string.Empty)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                parent, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(candidate), name, StringComparison.OrdinalIgnoreCase)
            ? candidate
            : null;
    }

    public static IReadOnlyList<string> ChildNames(string folder, bool includeFolders)
    {
        // A missing folder lists as empty rather than throwing.
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        var names = new List<string>();
        foreach (var entry in includeFolders
                     ? Directory.EnumerateFileSystemEntries(folder)
                     : Directory.EnumerateFiles(folder))
            names.Add(Path.GetFileName(entry));
        return names;
    }

    /// <summary>
    /// Removes what this process owns. A folder that is itself a link is
    /// removed as the link: never its target's contents.
    /// </summary>
    public static void DeleteEntry(string path)
    {
        // An entry already gone counts as removed.
        FileAttributes attributes;
        try
        { attributes = File.GetAttributes(path); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        { return; }
        var isReparsePoint = (attributes & FileAttributes.ReparsePoint) != 0;
        if ((attributes & FileAttributes.Directory) == 0)
        {
            // A read-only file has the flag cleared first, since the delete would otherwise be
            // refused.
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Delete(path);
            return;
        }
        // A reparse point is never walked into, so the link's target keeps its contents.
        if (!isReparsePoint)
            foreach (var child in Directory.EnumerateFileSystemEntries(path)) DeleteEntry(child);
        // The folder is removed non-recursively after its children; anything left inside makes the
        // delete throw, and a folder gone meanwhile is ignored.
        try
        { Directory.Delete(path, recursive: false); }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// A missing folder is not empty.
    /// </summary>
    public static bool IsEmptyFolder(string path) =>
        Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any();
}
