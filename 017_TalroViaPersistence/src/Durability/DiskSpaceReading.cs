namespace TalroVia.Persistence.Durability;

/// <summary>
/// One free-space reading of the datastore's volume, with the thresholds it was judged by.
/// </summary>
/// <param name="Level">How the free space compares with the thresholds.</param>
/// <param name="FreeBytes">Free bytes on the volume, or a negative value when it could not be read.</param>
/// <param name="FloorBytes">The free-space floor.</param>
/// <param name="WarningBytes">The warning threshold.</param>
public sealed record DiskSpaceReading(DiskSpaceLevel Level, long FreeBytes, long FloorBytes, long WarningBytes)
{
    /// <summary>Whether the reading should be shown as a warning.</summary>
    public bool RequiresWarning => this.Level is DiskSpaceLevel.Warning or DiskSpaceLevel.AtFloor or DiskSpaceLevel.Exhausted;

    /// <summary>Whether finalising new work must be refused.</summary>
    public bool ShouldRefuseFinalisation => this.Level == DiskSpaceLevel.Exhausted;
}
