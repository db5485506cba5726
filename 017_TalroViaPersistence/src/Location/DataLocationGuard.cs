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
    /// The configured folder (or the default when none is configured), made absolute and checked.
    /// </summary>
    /// <exception cref="DataLocationRefusedException">The folder is on the network or cloud-synced.</exception>
    /// <exception cref="ArgumentException">The configured text is not a usable path.</exception>
    public DataLocation Resolve(string? configuredFolder)
    {
        var location = DataLocationResolver.ForThisMachine().Resolve(configuredFolder);
        if (FolderSafetyClassifier.Classify(location.Folder, volumes) is { } refusal)
        {
            throw new DataLocationRefusedException(location.Folder, refusal);
        }

        return location;
    }
}
