using System.Diagnostics;
using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// The checks a factory reset runs before it is written down: that every entry the erase would
/// remove can be removed, and that no second copy of the program holds the data open.
/// </summary>
public static class FactoryResetPreflight
{
    /// <summary>
    /// Whether another process of this program is running on the machine. A probe that cannot list
    /// processes answers no, the same as a machine with one copy running. When the program runs
    /// under the shared <c>dotnet</c> host, every .NET process shares that name, so another one
    /// counts only when its command line names this program's own assembly (read where the system
    /// shows it, <c>/proc</c>).
    /// </summary>
    public static bool AnotherInstanceRunning()
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            var others = Process.GetProcessesByName(current.ProcessName);
            try
            {
                var hosted = string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath), "dotnet", StringComparison.OrdinalIgnoreCase);
                var program = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                return others.Any(process => process.Id != current.Id
                    && (!hosted || (!string.IsNullOrEmpty(program) && CommandLineOf(process.Id) is { } line
                        && line.Contains(program, StringComparison.Ordinal))));
            }
            finally
            {
                foreach (var process in others) process.Dispose();
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>A process's command line where the system exposes it, else <see langword="null"/>.</summary>
    private static string? CommandLineOf(int processId)
    {
        try
        {
            var path = FormattableString.Invariant($"/proc/{processId}/cmdline");
            return File.Exists(path) ? File.ReadAllText(path).Replace('\0', ' ') : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The first entry the erase would meet and could not remove, or <see langword="null"/> when all
    /// can go. The database files this process holds open are left out: they are closed before the
    /// erase runs at the next launch.
    /// </summary>
    public static string? FindUndeletable(DataLocation location, string? perUserFolder, bool deleteBackups)
    {
        ArgumentNullException.ThrowIfNull(location);
        var probed = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var step in FactoryResetInventory.Plan(location, perUserFolder ?? string.Empty, deleteBackups))
        {
            foreach (var target in step.Targets)
            {
                foreach (var entry in Entries(target))
                {
                    if (string.Equals(Path.GetFullPath(target.Folder), Path.GetFullPath(location.Folder), StringComparison.Ordinal)
                        && FactoryResetInventory.HeldOpenDataFiles.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!CanRemove(entry, probed))
                    {
                        return entry;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The existing entries one target names: its one named child, or every child its match
    /// accepts. A name that would reach outside the folder names nothing.
    /// </summary>
    internal static IEnumerable<string> Entries(ResetTarget target)
    {
        if (target.Name is { } name)
        {
            if (ResetFileSystem.ChildOf(target.Folder, name) is not { } path
                || !(File.Exists(path) || Directory.Exists(path)))
            {
                yield break;
            }

            // A folder kept until it is empty is only removed once nothing is left inside it.
            if (target.OnlyWhenEmpty && !ResetFileSystem.IsEmptyFolder(path))
            {
                yield break;
            }

            yield return path;
            yield break;
        }

        foreach (var child in ResetFileSystem.ChildNames(target.Folder, target.IncludeFolders))
        {
            if ((target.Match is null || target.Match(child)) && ResetFileSystem.ChildOf(target.Folder, child) is { } path)
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Whether the entry could be removed now: its folder takes new entries (the right that also
    /// removes them), and a file is not held open by a process that forbids its deletion.
    /// </summary>
    private static bool CanRemove(string entry, Dictionary<string, bool> probed)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(entry)) ?? string.Empty;
        if (!probed.TryGetValue(parent, out var writable))
        {
            writable = FolderTakesEntries(parent);
            probed[parent] = writable;
        }

        if (!writable)
        {
            return false;
        }

        if (Directory.Exists(entry))
        {
            // A folder is removable when everything inside it is; a link is removed as the link.
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }

            foreach (var child in Directory.EnumerateFileSystemEntries(entry))
            {
                if (!CanRemove(child, probed))
                {
                    return false;
                }
            }

            return true;
        }

        try
        {
            // Sharing delete with everyone else: an open that a holder refuses is a file the erase
            // could not remove either.
            using var stream = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Unreadable is not undeletable: the erase clears a read-only flag first.
            return true;
        }
        catch (IOException)
        {
            return !File.Exists(entry);
        }
    }

    private static bool FolderTakesEntries(string folder)
    {
        var probe = Path.Combine(folder, ".reset-probe-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }

            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
