using System.Collections.Concurrent;
using System.Threading;
using SQLitePCL;

namespace TalroVia.Persistence.Engine;

/// <summary>
/// The single writer thread, which owns the only write-capable connection.
/// </summary>
/// <remarks>
/// <para>
/// Every persistent state change is submitted here and executed <i>in submission
/// order</i>, because the audit hash chain and FIFO stock cost are
/// order-sensitive. The writer is never the UI thread: a blocked write path
/// presents as an application-not-responding dialog.
/// </para>
/// </remarks>
public sealed class DatastoreWriter : IDisposable
{
    private readonly DatastoreConnection connection;
    private readonly Thread thread;
    /// <summary>
    /// An unbounded FIFO queue; submission order is the execution order because one thread drains
    /// it.
    /// </summary>
    private readonly BlockingCollection<Action> queue = new(new ConcurrentQueue<Action>());
    /// <summary>
    /// Taking the ticket and adding to the queue under one lock keeps ticket order the same as
    /// queue order, which WaitForQueuedWrites relies on.
    /// </summary>
    private readonly Lock enqueueGate = new();
    /// <summary>
    /// Monitor lock for completed and its waiters, kept apart from enqueueGate so a waiter never
    /// blocks submitters.
    /// </summary>
    private readonly object progress = new();
    private long submitted;
    private long completed;
    private bool disposed;

    private IDatastoreThreadObserver? observer;

    /// <summary>What the running process observed about the outcome of its writes.</summary>
    public StoreHealth Health { get; } = new();

    private DatastoreWriter(DatastoreConnection connection)
    {
        this.connection = connection;

        // Not a pool thread: a blocking commit must never starve thread-pool
        // work that other components rely on.
        thread = new Thread(Pump)
        {
            IsBackground = false,
            Name = "TalroVia datastore writer",
        };
        // Foreground thread: the process does not exit while queued writes are left, until Dispose
        // drains them.
        thread.Start();
    }

    /// <summary>Starts the writer on an existing datastore.</summary>
    /// <exception cref="SqliteOperationException">The file could not be opened.</exception>
    public static DatastoreWriter Start(string datastorePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datastorePath);

        var connection = DatastoreConnection.Open(datastorePath, DatastoreRole.Writer);
        try
        {
            return new DatastoreWriter(connection);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Queues a unit of write work. The returned task completes when the work
    /// has executed on the writer thread.
    /// </summary>
    public Task<TResult> Submit<TResult>(
        Func<DatastoreConnection, TResult> work,
        CancellationToken cancellationToken = default)
    {
        // Observation comes before the argument and disposal checks, so a UI-thread call is
        // reported even when it then throws.
        DatastoreThreadObservation.Observe(Volatile.Read(ref observer), DatastoreThreadObservation.SubmitKind);

        ArgumentNullException.ThrowIfNull(work);
        ObjectDisposedException.ThrowIf(disposed, this);

        // Continuations run asynchronously, so a caller's continuation never
        // runs on the writer thread.
        var completion = new TaskCompletionSource<TResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        long ticket;

        try
        {
            using var _ = enqueueGate.EnterScope();
            // submitted is only advanced after Add succeeds, so a refused Add never leaves a
            // ticket that no work will complete.
            ticket = submitted + 1;
            queue.Add(
                () =>
                {
                    try
                    {
                        // Cancellation is honoured only before the work starts; once running, work
                        // is never interrupted by the token.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            completion.TrySetCanceled(cancellationToken);
                            return;
                        }

                        completion.TrySetResult(work(connection));
                        // A failure of the work skips RecordSuccess; its exception reaches both
                        // the health record and the task.
                        Health.RecordSuccess();
                    }
                    catch (Exception failure)
                    {
                        Health.RecordFailure(failure);
                        completion.TrySetException(failure);
                    }
                    finally
                    {
                        // Completed on every outcome, including cancel and failure, so waiters
                        // never hang on a skipped ticket.
                        Complete(ticket);
                    }
                },
                CancellationToken.None);
            submitted = ticket;
        }
        catch (InvalidOperationException exception)
        {
            // Add throws InvalidOperationException once CompleteAdding has run, which is a Submit
            // racing Dispose.
            throw new ObjectDisposedException(nameof(DatastoreWriter), exception);
        }

        return completion.Task;
    }

    /// <summary>The observer told when a submission starts on the UI thread.</summary>
    public IDatastoreThreadObserver? Observer
    {
        get => Volatile.Read(ref observer);
        set => Volatile.Write(ref observer, value);
    }

    /// <summary>
    /// Attempts to take the write reservation without disturbing a reader.
    /// </summary>
    /// <remarks>
    /// A failure to begin the transaction means a competing writer holds the
    /// reservation. The probe rolls back immediately.
    /// </remarks>
    public async Task<bool> ProbeWriteAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The probe is queued like any write, so it waits behind earlier submissions; a BEGIN
            // IMMEDIATE failure reads as another writer holding the lock.
            await Submit(
                static connection =>
                {
                    SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                },
                cancellationToken).ConfigureAwait(false);

            return true;
        }
        catch (SqliteOperationException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            // A writer disposed before or during the probe reports false rather than throwing.
            return false;
        }
    }

    /// <summary>Queues a write that yields no result.</summary>
    public Task Submit(Action<DatastoreConnection> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Submit(connection =>
        {
            work(connection);
            return (object?)null;
        }, cancellationToken);
    }

    // When attached, the read graph serves reads on its own connections;
    // without it, reads run on the writer thread.
    private DatastoreReads? attachedReads;

    /// <summary>Attaches the read graph that serves <see cref="Read{TResult}"/> and <see cref="ReadInBackground{TResult}"/>.</summary>
    public void AttachReads(DatastoreReads reads)
    {
        ArgumentNullException.ThrowIfNull(reads);
        // Replaces any graph already attached; only the latest one serves reads.
        Volatile.Write(ref attachedReads, reads);
    }

    /// <summary>Detaches when the read graph is disposed, so reads fall back to the writer thread.</summary>
    public void DetachReads(DatastoreReads reads) =>
        Interlocked.CompareExchange(ref attachedReads, null, reads);

    /// <summary>
    /// Reads through the UI reader when one is attached, and otherwise on the
    /// writer thread with the connection held query-only.
    /// </summary>
    public TResult Read<TResult>(Func<DatastoreConnection, TResult> read)
    {
        ArgumentNullException.ThrowIfNull(read);

        var reads = Volatile.Read(ref attachedReads);
        if (reads is null)
        {
            // Blocking wait for the fallback read, which queues behind every earlier write;
            // calling this from the writer thread would hang.
            ThrowIfOnWriterThread();
            return this.Submit(
                connection => ReadOnly(connection, read),
                CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }

        return reads.Read(read);
    }

    /// <summary>Reads through the background reader when one is attached, and otherwise on the writer thread with the connection held query-only.</summary>
    public TResult ReadInBackground<TResult>(Func<DatastoreConnection, TResult> read)
    {
        ArgumentNullException.ThrowIfNull(read);

        var reads = Volatile.Read(ref attachedReads);
        if (reads is null)
        {
            ThrowIfOnWriterThread();
            return this.Submit(
                connection => ReadOnly(connection, read),
                CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }

        return reads.ReadInBackground(read);
    }

    private static TResult ReadOnly<TResult>(
        DatastoreConnection connection,
        Func<DatastoreConnection, TResult> read)
    {
        // A read run on the writer must still not modify the datastore,
        // so the write connection is query-only for the read's duration.
        SqliteCall.Execute(connection.Handle, "PRAGMA query_only = ON;");
        try
        {
            return read(connection);
        }
        finally
        {
            // Reset in finally, so a failing read never leaves the writer stuck query-only for
            // later writes.
            SqliteCall.Execute(connection.Handle, "PRAGMA query_only = OFF;");
        }
    }

    /// <summary>
    /// Waits for writes submitted before this call to execute, leaving later
    /// writes untouched.
    /// </summary>
    public void WaitForQueuedWrites()
    {
        // Checked first: on the writer thread the wait below would block the only thread that can
        // advance completed.
        ThrowIfOnWriterThread();

        long snapshot;
        using (enqueueGate.EnterScope())
        {
            // Tickets are read under the enqueue lock, so every write accepted before this point
            // is counted and later ones are not.
            snapshot = submitted;
        }

        lock (progress)
        {
            // Tickets finish in order on one thread, so completed reaching the snapshot means all
            // earlier writes are done.
            while (completed < snapshot)
            {
                Monitor.Wait(progress);
            }
        }
    }

    /// <summary>Refuses a wait that would stall the writer by pointing at its own work.</summary>
    /// <remarks>
    /// A wait made on the writer thread for work queued behind it could never
    /// finish, because the only thread able to run that work is the one waiting.
    /// </remarks>
    public void ThrowIfOnWriterThread()
    {
        if (ReferenceEquals(Thread.CurrentThread, thread))
        {
            throw new InvalidOperationException(
                "A datastore read was started from inside a writer submission. It would wait for the " +
                "submission it is part of and hang for ever (CLAUDE.md §4.1). Read through the " +
                "connection the submission was given instead.");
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
        // Queued work still runs: the pump drains the queue before Join returns, and only then is
        // the connection closed.
        queue.CompleteAdding();
        thread.Join();
        queue.Dispose();
        connection.Dispose();
    }

    private void Complete(long ticket)
    {
        lock (progress)
        {
            // Tickets complete in increasing order, so a plain assignment never moves completed
            // backwards.
            completed = ticket;
            Monitor.PulseAll(progress);
        }
    }

    private void Pump()
    {
        // Ends once CompleteAdding has run and the queue is empty.
        foreach (var submission in queue.GetConsumingEnumerable())
        {
            submission();
        }
    }
}
