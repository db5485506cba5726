using System.IO;

namespace TalroVia.Persistence.Location;

/// <summary>
/// Turns the configured data folder (or none) into the data location, without judging it: the
/// configured folder made absolute, else the default folder for this machine. The launch's
/// <see cref="DataLocationGuard"/> resolves through this and then refuses unsafe folders.
/// </summary>
public sealed class DataLocationResolver
{
    /// <summary>The resolver for the machine the program runs on.</summary>
    public static DataLocationResolver ForThisMachine() => new();

    /// <summary>
    /// The folder of the default data location: the machine-wide application data folder on
    /// Windows, the user's local application data elsewhere.
    /// </summary>
    public static string DefaultFolder()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var root = OperatingSystem.IsWindows() && common.Length > 0
            ? common
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "TelmeZo", "TalroVia");
    }

    /// <summary>The location for <paramref name="configuredFolder"/>, or the default when none is configured.</summary>
    /// <exception cref="ArgumentException">The configured text is not a usable path.</exception>
    public DataLocation Resolve(string? configuredFolder) =>
        new(string.IsNullOrWhiteSpace(configuredFolder)
            ? DefaultFolder()
            : Path.GetFullPath(configuredFolder.Trim()));
}
