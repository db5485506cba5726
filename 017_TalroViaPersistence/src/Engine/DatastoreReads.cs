using TalroVia.Core.Capabilities;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// The read graph beside the one writer: a UI reader and a background reader,
/// each on its own connection.
/// </summary>
public sealed class DatastoreReads : IDisposable
{
    /// <summary>
    /// The writer is not owned here: Dispose only detaches from it.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly DatastoreReader ui;
    private readonly DatastoreReader background;

    /// <summary>
    /// One gate per reader, so a UI read and a background read run at the same time while each
    /// connection stays on one thread at a time.
    /// </summary>
    private readonly Lock uiGate = new();
    private readonly Lock backgroundGate = new();

    /// <summary>
    /// Volatile so a Run on another thread sees disposal without taking a gate.
    /// </summary>
    private volatile bool disposed;

    private IDatastoreThreadObserver? observer;

    private DatastoreReads(DatastoreWriter writer, DatastoreReader ui, DatastoreReader background)
    {
        this.writer = writer;
        this.ui = ui;
        this.background = background;
    }

    /// <summary>The observer told when a read starts on the UI thread.</summary>
    public IDatastoreThreadObserver? Observer
    {
        get => Volatile.Read(ref observer);
        set => Volatile.Write(ref observer, value);
    }

    /// <summary>Opens the two readers against an existing datastore.</summary>
    public static DatastoreReads Open(string datastorePath, DatastoreWriter writer, IMonotonicTime monotonicTime)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datastorePath);
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(monotonicTime);

        // If the background reader fails to open, the UI reader already opened is disposed before
        // the exception leaves.
        var ui = DatastoreReader.Open(datastorePath, DatastoreRole.UiReader, monotonicTime);
        try
        {
            var background = DatastoreReader.Open(datastorePath, DatastoreRole.BackgroundReader, monotonicTime);
            return new DatastoreReads(writer, ui, background);
        }
        catch
        {
            ui.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads on the UI reader, once the writes already queued have executed.
    /// </summary>
    public TResult Read<TResult>(Func<DatastoreConnection, TResult> read) => this.Run(this.ui, this.uiGate, read);

    /// <summary>Reads on the non-UI reader.</summary>
    public TResult ReadInBackground<TResult>(Func<DatastoreConnection, TResult> read) =>
        this.Run(this.background, this.backgroundGate, read);

    /// <summary>Detaches from the writer and releases the readers; the writer is disposed separately by whoever owns it.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        // Detaching first sends new writer reads to the writer thread before the readers close.
        writer.DetachReads(this);

        // A read already in flight finishes first: its reader is held under the
        // reader's own gate, and that gate is taken again here.
        using (uiGate.EnterScope())
        {
            ui.Dispose();
        }

        using (backgroundGate.EnterScope())
        {
            background.Dispose();
        }
    }

    private TResult Run<TResult>(
        DatastoreReader reader,
        Lock gate,
        Func<DatastoreConnection, TResult> read)
    {
        // Observation comes before the argument and disposal checks, so even a read that then
        // fails is reported when made on the UI thread.
        DatastoreThreadObservation.Observe(this.Observer, DatastoreThreadObservation.ReadKind);
        ArgumentNullException.ThrowIfNull(read);
        ObjectDisposedException.ThrowIf(disposed, this);

        // A nested read on the same gate would take the lock again and end its enclosing
        // transaction early; on the other gate it would wait for writes while inside a snapshot.
        if (uiGate.IsHeldByCurrentThread || backgroundGate.IsHeldByCurrentThread)
        {
            throw new InvalidOperationException(
                "A datastore read was started from inside another read. Read everything the work "
                + "needs in the one read it was given, through the connection that read received.");
        }

        // Close the gap between a committed effect and this read's BEGIN.
        // Returning from Submit can beat the writer thread's COMMIT.
        writer.WaitForQueuedWrites();

        using (gate.EnterScope())
        {
            return Snapshot(reader, read);
        }
    }

    // The whole read rides one transaction, because the C# read is composed of
    // several SQL reads and an interleaved commit must never be seen between
    // two of them. A single read was already its own snapshot in SQLite;
    // the explicit transaction is what carries that across a sequence.
    //
    // BEGIN, not BEGIN IMMEDIATE: IMMEDIATE acquires the write lock before any
    // read work exists, which serialises every read behind the writer — the
    // exact wrong trade for the UI read path.
    //
    // A completed transaction is released immediately rather than left open on
    // the connection: a reader that holds its state open stops the WAL being
    // checkpointed, and an unbounded read would grow the log and cost the
    // counter its startup budget after an unclean shutdown.
    private static TResult Snapshot<TResult>(
        DatastoreReader reader,
        Func<DatastoreConnection, TResult> read)
    {
        // Captured so that cleanup can reach the connection even when the failure comes after the
        // read lambda started.
        DatastoreConnection? used = null;

        try
        {
            return reader.Read(connection =>
            {
                used = connection;

                // Idempotent cleanup: if a previous operation of this same read,
                // or a stale abandoned one, left a transaction open, close it
                // before starting the one that brackets this read.
                var handle = connection.Handle;
                if (SQLitePCL.raw.sqlite3_get_autocommit(handle) == 0)
                {
                    SqliteCall.Execute(handle, "ROLLBACK;");
                }

                // BEGIN is deferred: the snapshot is fixed by the first SELECT, not here, so only
                // writes committed by then are seen.
                SqliteCall.Execute(handle, "BEGIN;");
                var result = read(connection);
                SqliteCall.Execute(handle, "COMMIT;");
                return result;
            });
        }
        catch
        {
            // Also reached on a deadline expiry, which leaves the BEGIN without a COMMIT.
            EndAbandoned(used);
            throw;
        }
    }

    // A reader that abandoned an explicit transaction must not take it into its
    // next read: that next read would nest a BEGIN inside the survivor and
    // raise a misleading "already inside a transaction" failure far from the
    // cause.
    private static void EndAbandoned(DatastoreConnection? connection)
    {
        // Null means the failure came before the lambda ran, so no transaction was opened.
        if (connection is null)
        {
            return;
        }

        try
        {
            var handle = connection.Handle;
            if (SQLitePCL.raw.sqlite3_get_autocommit(handle) == 0)
            {
                SqliteCall.Execute(handle, "ROLLBACK;");
            }
        }
        catch (Exception exception) when (
            exception is SqliteOperationException or ObjectDisposedException)
        {
            // Being here is already evidence a read failed; an error here adds no
            // signal and must not replace the caller's.
        }
    }
}
