using TalroVia.Core.Capabilities;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// A query-only connection whose every read is bounded by a deadline.
/// </summary>
public sealed class DatastoreReader : IDisposable
{
    /// <summary>How many SQLite VDBE instructions pass between deadline checks — a handful of milliseconds of work, cheap against the query itself.</summary>
    private const int ProgressHandlerInstructions = 20_000;

    /// <summary>
    /// The reader owns this connection and disposes it with itself.
    /// </summary>
    private readonly DatastoreConnection connection;
    private readonly IMonotonicTime monotonicTime;
    private bool disposed;

    private DatastoreReader(DatastoreConnection connection, IMonotonicTime monotonicTime)
    {
        this.connection = connection;
        this.monotonicTime = monotonicTime;
    }

    /// <summary>What role this reader carries.</summary>
    public DatastoreRole Role => connection.Role;

    /// <summary>Opens a reader for one non-writer role.</summary>
    public static DatastoreReader Open(string datastorePath, DatastoreRole role, IMonotonicTime monotonicTime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datastorePath);
        ArgumentNullException.ThrowIfNull(monotonicTime);

        // Only the Writer role is refused here; any other role is passed to the connection, which
        // picks the page-cache budget for it.
        if (role == DatastoreRole.Writer)
        {
            throw new ArgumentOutOfRangeException(
                nameof(role), role, "A reader cannot be opened as the writer role; BR2 allows exactly one writer.");
        }

        // The connection is disposed if building the wrapper fails, so a failed Open never leaks a
        // native handle.
        var connection = DatastoreConnection.Open(datastorePath, role);
        try
        {
            return new DatastoreReader(connection, monotonicTime);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Runs <paramref name="read"/> on this reader's connection, interrupting it
    /// once <paramref name="maximumDuration"/> (or
    /// <see cref="DefaultMaximumReadDuration"/>) has elapsed.
    /// </summary>
    public TResult Read<TResult>(Func<DatastoreConnection, TResult> read, TimeSpan? maximumDuration = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        ObjectDisposedException.ThrowIf(disposed, this);

        var limit = maximumDuration ?? DefaultMaximumReadDuration;
        // A zero or negative limit is refused up front: the handler would then interrupt the very
        // first check.
        if (limit <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumDuration), limit, "A read deadline must be positive.");
        }

        // Time is taken from the monotonic source, so a wall-clock change cannot cut a read short
        // or stretch it.
        var started = monotonicTime.Read();
        var expired = false;

        // The handler runs every 20,000 VM instructions, so with a 30 s limit a read is stopped at
        // the first check made after 30 s.
        SQLitePCL.raw.sqlite3_progress_handler(
            connection.Handle,
            ProgressHandlerInstructions,
            _ =>
            {
                if (monotonicTime.Read().Elapsed - started.Elapsed <= limit)
                {
                    return 0;
                }

                // The flag is what lets the catch below tell a deadline interrupt from any other
                // engine failure.
                expired = true;
                return 1;
            },
            null);

        try
        {
            return read(connection);
        }
        catch (SqliteOperationException exception) when (expired)
        {
            // The handler returns non-zero, so SQLite interrupts the running
            // statement with SQLITE_INTERRUPT. Report the cause rather than the
            // symptom: nothing was damaged and the caller's work is safe to
            // retry.
            throw new ReadTransactionExpiredException(limit, exception);
        }
        finally
        {
            // The handler is removed on every exit path, so a later statement on this connection
            // never inherits a finished read's deadline.
            SQLitePCL.raw.sqlite3_progress_handler(connection.Handle, 0, null, null);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        connection.Dispose();
    }

    /// <summary>The default ceiling on a single read transaction, far above any legitimate read's runtime.</summary>
    public static readonly TimeSpan DefaultMaximumReadDuration = TimeSpan.FromSeconds(30);
}
