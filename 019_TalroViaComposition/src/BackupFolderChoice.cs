using System;
using System.IO;
using System.Linq;

namespace TalroVia.Composition;

/// <summary>
/// Judges a chosen backup folder: whether it sits on the same volume as the operating system, where a
/// failed disk would take the live data and its backups together.
/// </summary>
internal static class BackupFolderChoice
{
    /// <summary>
    /// True when <paramref name="folder"/> lies on the volume that holds the operating system. The
    /// volume is the mounted drive whose root is the longest prefix of the folder's full path.
    /// </summary>
    public static bool IsOnSystemDrive(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        var system = Environment.SystemDirectory;
        // Off Windows there is no system directory; the root file system holds the operating system.
        if (string.IsNullOrEmpty(system))
        {
            system = Path.GetPathRoot(Environment.CurrentDirectory) ?? "/";
        }

        return string.Equals(VolumeOf(Path.GetFullPath(folder)), VolumeOf(system), StringComparison.OrdinalIgnoreCase);
    }

    private static string VolumeOf(string path)
    {
        try
        {
            var root = DriveInfo.GetDrives()
                .Select(drive => drive.RootDirectory.FullName)
                .Where(mount => path.StartsWith(mount, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(mount => mount.Length)
                .FirstOrDefault();
            return root ?? Path.GetPathRoot(path) ?? path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Path.GetPathRoot(path) ?? path;
        }
    }
}
