using System.Runtime.CompilerServices;
using SQLitePCL;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// One native connection on one engine instance, configured before its first use.
/// </summary>
/// <remarks>
/// <para>
/// This type is deliberately <i>not</i> thread-safe: a connection is touched by
/// exactly one thread at a time, which is what
/// <see cref="DatastoreWriter"/> exists to guarantee for the writer and what
/// <see cref="DatastoreReads"/> guarantees for each reader. Sharing one value
/// between threads without that discipline is a defect, because the connection
/// is opened without SQLite's own mutex.
/// </para>
/// <para>
/// The handle is exposed only as the internal <see cref="Handle"/> so that no
/// caller can run a statement that bypasses the read and write guards.
/// </para>
/// </remarks>
public sealed class DatastoreConnection : IDisposable
{
    private readonly sqlite3 database;
    private bool disposed;

    /// <summary>
    /// Private: the only way in is Open, which configures and verifies settings before the value
    /// escapes.
    /// </summary>
    private DatastoreConnection(sqlite3 database, DatastoreRole role, string path)
    {
        this.database = database;
        Role = role;
        Path = path;
    }

    /// <summary>What role this connection carries, which is fixed for its life.</summary>
    public DatastoreRole Role { get; }

    /// <summary>The datastore path, for diagnostics.</summary>
    public string Path { get; }

    /// <summary>
    /// Every engine call goes through this getter, so use after Dispose throws
    /// ObjectDisposedException instead of touching a closed native handle.
    /// </summary>
    internal sqlite3 Handle
    {
        get
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return database;
        }
    }

    /// <summary>Opens and fully configures a connection.</summary>
    /// <exception cref="SqliteOperationException">The file could not be opened or configured.</exception>
    /// <exception cref="DatastorePragmaException">A required engine setting did not take effect.</exception>
    public static DatastoreConnection Open(string path, DatastoreRole role)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        SqliteEngine.Ensure();

        // Only the writer may create the file; a reader opened before the writer has made the file
        // fails to open instead of creating an empty one.
        var flags = role == DatastoreRole.Writer
            ? SQLitePCL.raw.SQLITE_OPEN_READWRITE | SQLitePCL.raw.SQLITE_OPEN_CREATE
            : SQLitePCL.raw.SQLITE_OPEN_READWRITE;

        // THREADSAFE=2 (multi-thread) makes each native connection the owning
        // thread's sole property; concurrency across threads comes from many
        // connections, never one.
        flags |= SQLitePCL.raw.SQLITE_OPEN_NOMUTEX;

        var result = SQLitePCL.raw.sqlite3_open_v2(path, out var db, flags, null);
        if (result != SQLitePCL.raw.SQLITE_OK)
        {
            // The failure is built before closing, because the error message and extended code are
            // read from the handle that the close releases.
            var failure = SqliteCall.Failure(
                result,
                db,
                FormattableString.Invariant($"open '{path}'"));

            // sqlite3_open_v2 can hand back a handle even when it fails, and that handle still has
            // to be closed.
            if (db is not null)
            {
                SQLitePCL.raw.sqlite3_close_v2(db);
            }

            throw failure;
        }

        // From here on the connection owns the handle, so any configuration failure disposes it
        // rather than leaking it.
        var connection = new DatastoreConnection(db!, role, path);
        try
        {
            connection.Configure();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Dispose is idempotent; a second call never closes the handle twice.
        if (disposed)
        {
            return;
        }

        disposed = true;
        SQLitePCL.raw.sqlite3_close_v2(database);
    }

    private void Configure()
    {
        // Order matters: the file-header settings must be written before any other statement
        // touches a new file, then the per-connection ones, then everything is read back.
        var isNew = ConfigurePersistent();
        ConfigurePerConnection();
        AssertConfiguration(isNew);
    }

    // The settings written into the file header run once, here, when the writer
    // finds an empty file, before this connection does anything else.
    private bool ConfigurePersistent()
    {
        // A missing or zero page count counts as new; only then can page_size and auto_vacuum
        // still take effect.
        var isNew = (SqliteCall.ScalarInteger(Handle, "PRAGMA page_count;") ?? 0) == 0;

        // A reader that finds an empty file writes nothing here, so the assertions after it fail
        // if the writer has not created the file yet.
        if (isNew && Role == DatastoreRole.Writer)
        {
            SqliteCall.Execute(Handle, FormattableString.Invariant($"PRAGMA page_size = {DatastorePragmas.PageSize};"));
            SqliteCall.Execute(Handle, FormattableString.Invariant($"PRAGMA auto_vacuum = {DatastorePragmas.AutoVacuumIncremental};"));
            SqliteCall.Execute(Handle, "PRAGMA journal_mode = WAL;");
        }

        return isNew;
    }

    private void ConfigurePerConnection()
    {
        SqliteCall.Execute(Handle, FormattableString.Invariant($"PRAGMA busy_timeout = {DatastorePragmas.BusyTimeoutMilliseconds};"));
        SqliteCall.Execute(Handle, FormattableString.Invariant($"PRAGMA synchronous = {DatastorePragmas.SynchronousFull};"));
        SqliteCall.Execute(Handle, "PRAGMA recursive_triggers = ON;");
        SqliteCall.Execute(Handle, "PRAGMA foreign_keys = ON;");
        SqliteCall.Execute(Handle, FormattableString.Invariant($"PRAGMA wal_autocheckpoint = {DatastorePragmas.WalAutocheckpointDisabled};"));
        // The negative value makes SQLite read the size in kibibytes instead of pages, so a Writer
        // gets -16384, about 16 MiB.
        SqliteCall.Execute(Handle, FormattableString.Invariant($"PRAGMA cache_size = -{DatastorePragmas.CacheKibibytesFor(Role)};"));

        if (Role != DatastoreRole.Writer)
        {
            // Readers are held query-only for their whole life; the writer's own reads are guarded
            // per read instead.
            SqliteCall.Execute(Handle, "PRAGMA query_only = ON;");
        }
    }

    /// <summary>
    /// Confirms this connection's settings again, including those the engine
    /// resets per connection: <c>recursive_triggers</c> regains its compile-time
    /// default (OFF), so a connection that skipped this check could not detect
    /// its own setting had silently lapsed.
    /// </summary>
    public void ReassertConfiguration() => AssertConfiguration(isNew: false);

    /// <summary>
    /// isNew is accepted but not consulted: every check runs on every connection, new file or not.
    /// </summary>
    private void AssertConfiguration(bool isNew)
    {
        // journal_mode is read back as text, since WAL is reported as the string "wal" and the
        // comparison ignores case.
        AssertText("journal_mode", "wal");
        AssertInteger("synchronous", DatastorePragmas.SynchronousFull);
        AssertInteger("recursive_triggers", 1);
        AssertInteger("foreign_keys", 1);
        AssertInteger("wal_autocheckpoint", DatastorePragmas.WalAutocheckpointDisabled);
        AssertInteger("page_size", DatastorePragmas.PageSize);
        AssertInteger("auto_vacuum", DatastorePragmas.AutoVacuumIncremental);

        if (Role != DatastoreRole.Writer)
        {
            AssertInteger("query_only", 1);
        }
    }

    private void AssertInteger(string pragma, long expected)
    {
        var actual = SqliteCall.ScalarInteger(Handle, FormattableString.Invariant($"PRAGMA {pragma};"));
        if (actual != expected)
        {
            throw DatastorePragmaException.Mismatch(
                pragma,
                FormattableString.Invariant($"{expected}"),
                actual is null ? "(no value)" : FormattableString.Invariant($"{actual}"),
                Path,
                Role);
        }
    }

    private void AssertText(string pragma, string expected)
    {
        var actual = SqliteCall.ScalarText(Handle, FormattableString.Invariant($"PRAGMA {pragma};"));
        if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
        {
            throw DatastorePragmaException.Mismatch(pragma, expected, actual ?? "(no value)", Path, Role);
        }
    }
}
