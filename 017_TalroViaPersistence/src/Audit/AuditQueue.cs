namespace TalroVia.Persistence.Audit;

using System.Collections.Concurrent;
using TalroVia.Core.Auditing;
using TalroVia.Core.Time;

/// <summary>
/// One audit entry waiting for its database transaction. The <see cref="Timestamps"/> are captured on
/// the caller's thread at the moment of the decision, so the log's order follows the decision order
/// rather than whatever order the worker happens to drain in.
/// </summary>
internal sealed record PendingAuditEntry(AuditEvent Event, DocumentTimestamps Timestamps, TaskCompletionSource Completion);

/// <summary>
/// The writer's intake: bounded, so overload is refused at the door instead of ballooning memory — an
/// audit buffer that can grow without limit would exhaust a store's RAM during exactly the outage it is
/// meant to record one.
/// </summary>
internal sealed class AuditQueue : IDisposable
{
    internal const int Capacity = 4096;

    /// <summary>
    /// The bounded BlockingCollection makes TryAdd fail without waiting once 4096 entries are
    /// pending.
    /// </summary>
    private readonly BlockingCollection<PendingAuditEntry> queue = new(new ConcurrentQueue<PendingAuditEntry>(), Capacity);
    private bool disposed;

    internal int Count => queue.Count;

    internal bool IsClosed => queue.IsAddingCompleted;

    /// <summary>False when the queue is full — the caller backpressures instead of blocking the session.</summary>
    internal bool TryAdd(PendingAuditEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        try
        {
            // TryAdd with no timeout returns false immediately when the queue is full, so a
            // session never blocks on audit intake.
            return queue.TryAdd(entry);
        }
        catch (InvalidOperationException exception)
        {
            // Once adding is completed, BlockingCollection throws InvalidOperationException, and
            // callers see that as ObjectDisposedException.
            throw new ObjectDisposedException(nameof(AuditQueue), exception);
        }
    }

    /// <summary>
    /// Non-blocking: it returns false when nothing is queued right now, even if the queue is still
    /// open.
    /// </summary>
    internal bool TryTake(out PendingAuditEntry? entry) => queue.TryTake(out entry);

    /// <summary>Blocks for the next entry; ends when the queue is closed and drained, or cancelled.</summary>
    internal IEnumerable<PendingAuditEntry> Consume(CancellationToken cancellationToken) =>
        queue.GetConsumingEnumerable(cancellationToken);

    /// <summary>Stops accepting new entries; what is already queued can still be drained and committed.</summary>
    internal void Close()
    {
        // Checked so a repeated Close, including the one in Dispose, stays a no-op.
        if (!queue.IsAddingCompleted)
        {
            queue.CompleteAdding();
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before the work so a second Dispose returns early and never disposes the collection
        // twice.
        disposed = true;

        // Completing adding first lets a consuming enumeration end normally instead of waiting for
        // entries that will never come.
        Close();
        queue.Dispose();
    }
}
