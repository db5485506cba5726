/*
 * Takes audit events from callers, stamps them at the moment they are accepted, and appends them
 * to the audit chain from one dedicated thread. Accepted events wait in an AuditQueue. Drain pulls
 * them in batches of up to MaximumBatch, and WriteBatch commits each batch in one IMMEDIATE
 * transaction through the shared DatastoreWriter. When the queue refuses an event, the caller's
 * own thread writes it as a one-entry batch instead. A failed batch is recorded entry by entry in
 * the AuditWriteFailureStore, raised to the alert sink, and its awaiters are faulted.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Audit;

/// <summary>Owns the single background audit writer. Callers enqueue accepted events and observe
/// completed writes; they do not wait for SQLite to include an event in the chain.</summary>
public sealed class AuditWriterService : IAuditWriter, IDisposable
{
    /// <summary>
    /// Upper bound on entries per transaction. With 100 events waiting, Drain commits one batch of
    /// 64 and then one of 36.
    /// </summary>
    internal const int MaximumBatch = 64;

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    private readonly IAuditAlertSink alerts;
    private readonly AuditWriteFailureStore failures;
    private readonly Func<TimeConfidence> confidence;
    private readonly AuditTerminal terminal;
    private readonly Thread thread;
    private readonly AuditQueue queue = new();
    /// <summary>
    /// Drain passes this token to Consume, and a cancellation ends the loop through the
    /// OperationCanceledException path.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    private bool disposed;

    /// <summary>Initializes a new terminal audit writer and starts its service thread.</summary>
    public AuditWriterService(
        DatastoreWriter writer,
        IClock clock,
        IIdGenerator ids,
        IAuditAlertSink alerts,
        Func<TimeConfidence> confidence,
        AuditTerminal terminal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(alerts);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(terminal);
        this.writer = writer;
        this.clock = clock;
        this.ids = ids;
        this.alerts = alerts;
        this.confidence = confidence;
        this.terminal = terminal;
        failures = new AuditWriteFailureStore(writer);
        // This is a foreground thread, so the process cannot exit while it is still draining.
        // Dispose closes the queue and joins it.
        thread = new Thread(Drain) { IsBackground = false, Name = "TalroVia audit writer" };
        thread.Start();
    }

    /// <summary>Stamps and accepts an event, or immediately spills it through the serialized writer if capacity is exhausted.</summary>
    public void Enqueue(AuditEvent auditEvent)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        ObjectDisposedException.ThrowIf(disposed, this);
        // Timestamps are taken here on the caller's thread, before queuing, so time spent in the
        // queue never shifts an event's recorded instant.
        var pending = Stamp(auditEvent, completion: null);
        if (queue.TryAdd(pending))
        {
            return;
        }

        // The queue refused the event, so it is written synchronously on this thread as a
        // one-entry batch. This blocks the caller until the serialized writer has committed or
        // failed it.
        WriteBatch([pending]);
    }

    /// <summary>Stamps and accepts an event, then waits until the writer has committed or failed it.</summary>
    public Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(auditEvent);
        ObjectDisposedException.ThrowIf(disposed, this);
        // Continuations run asynchronously so an awaiter's code does not run on the writer thread
        // inside WriteBatch's completion loop.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pending = Stamp(auditEvent, completion);
        if (!queue.TryAdd(pending))
        {
            // On the spill path WriteBatch has already settled the completion when it returns. The
            // task therefore comes back completed or faulted, and the token is not consulted.
            WriteBatch([pending]);
            return completion.Task;
        }

        // The token only abandons the wait. The event stays queued and is still written.
        return cancellationToken.CanBeCanceled ? completion.Task.WaitAsync(cancellationToken) : completion.Task;
    }

    /// <summary>Closes the queue and waits until every accepted event reaches SQLite or a failure path.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before the queue closes, so Enqueue and WriteAsync throw ObjectDisposedException for
        // later calls.
        disposed = true;
        queue.Close();
        // Blocks until Drain returns, and only then are the token source and the queue disposed.
        thread.Join();
        shutdown.Dispose();
        queue.Dispose();
    }

    private PendingAuditEntry Stamp(AuditEvent auditEvent, TaskCompletionSource? completion)
    {
        var timestamps = new DocumentTimestamps(clock.Effective, clock.SystemUtc, clock.Monotonic, confidence());
        return new PendingAuditEntry(auditEvent, timestamps, completion);
    }

    private void Drain()
    {
        var batch = new List<PendingAuditEntry>(MaximumBatch);
        try
        {
            foreach (var pending in queue.Consume(shutdown.Token))
            {
                batch.Clear();
                batch.Add(pending);
                // After blocking for the first entry, this takes whatever else is already waiting
                // without blocking and stops at MaximumBatch.
                while (batch.Count < MaximumBatch && queue.TryTake(out var next) && next is not null)
                {
                    batch.Add(next);
                }

                WriteBatch(batch);
            }
        }
        catch (OperationCanceledException)
        {
            // Only the batch being built is faulted. TrySetException leaves alone any entry that
            // WriteBatch already completed.
            Complete(batch, Unwritten(batch.Count));
        }
#pragma warning disable CA1031 // Background faults must be reported, never swallowed.
        catch (Exception fault)
#pragma warning restore CA1031
        {
            // Any other fault ends the thread, and the current batch's awaiters receive it instead
            // of waiting forever.
            Complete(batch, fault);
        }
    }

    private static InvalidOperationException Unwritten(int count)
        => new(FormattableString.Invariant($"The audit writer stopped with {count} accepted {(count == 1 ? "entry" : "entries")} unwritten."));

    private void WriteBatch(IReadOnlyList<PendingAuditEntry> batch)
    {
        try
        {
            // Blocks until the serialized writer has run Commit, so batches from the drain thread
            // reach the chain one at a time and in queue order.
            writer.Submit(connection => Commit(connection, batch)).GetAwaiter().GetResult();
            foreach (var pending in batch)
            {
                pending.Completion?.TrySetResult();
            }
        }
#pragma warning disable CA1031 // Audit must not break the business path; it already has a best-effort failure queue.
        catch (Exception exception)
#pragma warning restore CA1031
        {
            Fail(batch, exception);
        }
    }

    private static void Complete(IReadOnlyList<PendingAuditEntry> batch, Exception exception)
    {
        foreach (var pending in batch)
        {
            pending.Completion?.TrySetException(exception);
        }
    }

    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock before the first append, and the batch commits whole or
    /// not at all. One bad entry rolls back all its neighbours, and every entry in that batch is
    /// then failed.
    /// </summary>
    private void Commit(DatastoreConnection connection, IReadOnlyList<PendingAuditEntry> batch)
    {
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            foreach (var pending in batch)
            {
                AuditChain.Append(connection, ToEntry(pending));
            }

            SqliteCall.Execute(connection.Handle, "COMMIT;");
        }
        catch
        {
            TryRollback(connection);
            // Rethrows the append or commit failure itself, not any rollback error.
            throw;
        }
    }

    /// <summary>
    /// Report may throw while recording or alerting. That is swallowed so the drain thread
    /// survives, and the finally still faults every awaiter with the original exception.
    /// </summary>
    private void Fail(IReadOnlyList<PendingAuditEntry> batch, Exception exception)
    {
        try
        {
            Report(batch, exception);
        }
#pragma warning disable CA1031 // Faults cannot be allowed to kill the writer thread.
        catch (Exception)
#pragma warning restore CA1031
        {
        }
        finally
        {
            Complete(batch, exception);
        }
    }

    private void Report(IReadOnlyList<PendingAuditEntry> batch, Exception exception)
    {
        foreach (var pending in batch)
        {
            // Each failure gets its own fresh uid, keeps the event's original stamps and counts
            // one attempt. The alert is raised whether or not recording succeeded, and recorded
            // tells the sink which.
            var failure = new AuditWriteFailure
            {
                Uid = ids.NewId(),
                Action = pending.Event.Action,
                EntityType = pending.Event.EntityType,
                EntityUid = pending.Event.EntityUid,
                ActorUid = pending.Event.ActorUid,
                Kind = Classify(exception),
                Detail = exception.Message,
                Attempts = 1,
            };
            var recorded = failures.TryRecord(failure, terminal.DeviceOrdinal, pending.Timestamps);
            alerts.Raise(failure, recorded);
        }
    }

    /// <summary>
    /// Arms are tried in order. The message test must precede the general SqliteOperationException
    /// arm, and ObjectDisposedException must precede InvalidOperationException because it derives
    /// from it. A SqliteOperationException whose message contains "FULL" classifies as DiskFull.
    /// </summary>
    private static AuditWriteFailureKind Classify(Exception exception)
        => exception switch
        {
            SqliteOperationException sqlite when sqlite.Message.Contains(
                "full",
                StringComparison.OrdinalIgnoreCase) => AuditWriteFailureKind.DiskFull,
            SqliteOperationException => AuditWriteFailureKind.DatastoreRejected,
            ObjectDisposedException => AuditWriteFailureKind.WriterShutDown,
            ArgumentException or InvalidOperationException => AuditWriteFailureKind.EntryInvalid,
            _ => AuditWriteFailureKind.Unclassified,
        };

    /// <summary>
    /// Draws a new uid for every attempt and uses the same mapping as InTransactionAudit.
    /// </summary>
    private AuditEntry ToEntry(PendingAuditEntry pending)
        => InTransactionAudit.Map(pending.Event, pending.Timestamps, terminal, ids.NewId());

    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            // Only a SqliteOperationException from ROLLBACK is swallowed here.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // No transaction was owned. Surface the original commit failure below.
        }
    }
}
