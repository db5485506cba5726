namespace TalroVia.Persistence.Durability;

/// <summary>
/// Probes one folder to learn whether the machine keeps write ordering through its cache.
/// </summary>
public interface IWriteCacheFlushProbe
{
    WriteCacheFlushFinding Examine(string folder);
}

public enum WriteCacheFlushVerdict
{
    /// <summary>
    /// Ordering was observed to hold.
    /// </summary>
    Honoured = 1,

    /// <summary>
    /// Ordering was observed to break: the library's recovery guarantee assumed an ordering
    /// the machine broke, which is the only result that earns the in-force notice.
    /// </summary>
    NotHonoured = 2,

    /// <summary>
    /// Nothing observable either way. Silence is not evidence in either direction, so neither
    /// the notice nor an all-clear follows from this answer alone.
    /// </summary>
    Undetermined = 3,
}
