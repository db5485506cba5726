using System.IO;

namespace TalroVia.Persistence.Location;

/// <summary>
/// The volume facts of the machine the program runs on: the drive type the operating system
/// reports for the volume holding a folder, and the sync roots that cloud clients announce through
/// the environment (the OneDrive variables). Where no such variable is set, there are none.
/// </summary>
public sealed class MachineVolumeFacts : IVolumeFacts
{
    private static readonly string[] CloudRootVariables = ["OneDrive", "OneDriveConsumer", "OneDriveCommercial"];

    /// <summary>The type of the mounted volume whose root is the longest prefix of <paramref name="folder"/>.</summary>
    public DriveType DriveTypeOf(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        var full = Path.GetFullPath(folder);
        DriveInfo? best = null;
        foreach (var drive in DriveInfo.GetDrives())
        {
            var root = drive.RootDirectory.FullName;
            if (full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                && (best is null || root.Length > best.RootDirectory.FullName.Length))
            {
                best = drive;
            }
        }

        return best?.DriveType ?? DriveType.Unknown;
    }

    /// <summary>The cloud sync roots the environment names.</summary>
    public IReadOnlyList<string> CloudSyncRoots() =>
        CloudRootVariables
            .Select(Environment.GetEnvironmentVariable)
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(root => Path.GetFullPath(root!))
            .Distinct()
            .ToList();
}
