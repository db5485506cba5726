using System.IO;

namespace TalroVia.Persistence.Location;

/// <summary>
/// Resolves the data folder a launch runs on and refuses one the datastore must not live in (a
/// network path, a mapped network drive, a cloud-synced folder) before anything is created there.
/// </summary>
public sealed class DataLocationGuard
{
    private readonly IVolumeFacts volumes;

    /// <summary>A guard reading the given volume facts.</summary>
    public DataLocationGuard(IVolumeFacts volumes)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        this.volumes = volumes;
    }

    /// <summary>The guard for the machine the program runs on.</summary>
    public static DataLocationGuard ForThisMachine() => new(new MachineVolumeFacts());

    /// <summary>
    /// The folder of the default data location: the machine-wide application data folder where
    /// the platform has one, else the user's local application data.
    /// </summary>
    public static string DefaultFolder()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var root = OperatingSystem.IsWindows() && common.Length > 0
            ? common
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "TelmeZo", "TalroVia");
    }

    /// <summary>
    /// The configured folder (or the default when none is configured), made absolute and checked.
    /// </summary>
    /// <exception cref="DataLocationRefusedException">The folder is on the network or cloud-synced.</exception>
    /// <exception cref="ArgumentException">The configured text is not a usable path.</exception>
    public DataLocation Resolve(string? configuredFolder)
    {
        var folder = string.IsNullOrWhiteSpace(configuredFolder)
            ? DefaultFolder()
            : Path.GetFullPath(configuredFolder.Trim());
        if (FolderSafetyClassifier.Classify(folder, volumes) is { } refusal)
        {
            throw new DataLocationRefusedException(folder, refusal);
        }

        return new DataLocation(folder);
    }
}
