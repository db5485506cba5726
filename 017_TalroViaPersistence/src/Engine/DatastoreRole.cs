namespace TalroVia.Persistence.Engine;

/// <summary>
/// Which mounting this engine is, which fixes its lifetime. A role never changes after
/// construction: mount a second engine for a different file or a different lifetime rather
/// than re-arming one.
/// </summary>
public enum DatastoreRole
{
    /// <summary>
    /// The single writer mounted for the life of the process. The only mounting allowed to
    /// migrate and to time a transaction, and the only one closed at shutdown.
    /// </summary>
    Writer = 1,

    /// <summary>
    /// A per-task reader on a visitor's lane. Every query still names a true waiting ceiling;
    /// nothing here is unbounded.
    /// </summary>
    UiReader = 2,

    /// <summary>
    /// A worker's reader: exports, reports, verification and purge's heavy scans. Opened and
    /// released by the work itself, never parked as a lane's value.
    /// </summary>
    BackgroundReader = 3,
}

/// <summary>
/// The engine's optional check that a datastore connection is being used on the thread the
/// datastore kept for the screen. The check is only armed when an installed observer claims
/// that thread; with none anywhere or with none installed every use passes, which keeps the
/// test suite's many uses free and keeps the dependency on the presentation library out of
/// the library that owns the datastore. Where it is armed, a use from any other thread is
/// counted into a one-way diagnostic flag that nothing reads back.
/// </summary>
public interface IDatastoreThreadObserver
{
    /// <summary>
    /// Whether the caller is running on the thread the datastore treats as its own for this
    /// purpose: the presentation layer's answer about its scheduler, handed over by the one
    /// component in authority of it.
    /// </summary>
    bool IsUiThread();

    /// <summary>
    /// Called once per connection a diagnostic build serves off that thread. <paramref name="kind"/>
    /// is the connection's class name, which never carries any row content.
    /// </summary>
    void OnUiThreadAccess(string kind);
}
