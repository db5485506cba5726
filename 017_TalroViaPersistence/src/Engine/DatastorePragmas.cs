namespace TalroVia.Persistence.Engine;

/// <summary>
/// The per-connection settings on which the datastore's durability, WAL
/// behaviour and writer serialisation depend, held as named constants rather
/// than scattered literals.
/// </summary>
public static class DatastorePragmas
{
    /// <summary>Fixes the file format at creation; never changed afterwards.</summary>
    public const int PageSize = 4096;

    /// <summary>Lets an incremental vacuum hand free pages back rather than letting the file grow.</summary>
    public const int AutoVacuumIncremental = 2;

    /// <summary>Syncs the WAL on commit, so acknowledged work survives power loss.</summary>
    public const int SynchronousFull = 2;

    /// <summary>Automatic checkpointing is off, so the WAL is checkpointed only when explicitly asked to.</summary>
    public const int WalAutocheckpointDisabled = 0;

    /// <summary>Maximum wait on a lock before SQLITE_BUSY surfaces.</summary>
    public const int BusyTimeoutMilliseconds = 5000;

    /// <summary>Writer page-cache budget.</summary>
    public const int WriterCacheKibibytes = 16384;

    /// <summary>Reader page-cache budget, smaller because each reader holds its own cache.</summary>
    public const int ReaderCacheKibibytes = 4096;

    /// <summary>Resolves the page-cache budget for a role, so every call site gets the same number.</summary>
    public static int CacheKibibytesFor(DatastoreRole role) => role switch
    {
        DatastoreRole.Writer => WriterCacheKibibytes,
        DatastoreRole.UiReader or DatastoreRole.BackgroundReader => ReaderCacheKibibytes,
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "No page-cache budget is defined for this role."),
    };
}
