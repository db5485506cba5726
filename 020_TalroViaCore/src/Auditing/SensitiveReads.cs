namespace TalroVia.Core.Auditing;

/// <summary>
/// Records that a sensitive read happened before performing it.
///
/// The disclosure is written ahead of the read rather than after it, because a read that fails midway
/// through serialising would otherwise leave the figure displayed with no trace that it was ever
/// consulted. This orders the disclosure to commit before the data can be shown; durability is the
/// writer's on the other side of the boundary, and a failure there is the writer's alert rather than
/// the caller's to swallow.
/// </summary>
public static class SensitiveReads
{
    /// <summary>
    /// The event is enqueued before the delegate runs, so the disclosure is in the writer's hands
    /// before any data exists to display. If perform throws, the disclosure still stands.
    /// </summary>
    public static T Record<T>(IAuditWriter writer, SensitiveRead read, Func<T> perform)
    {
        // All three are checked before the enqueue, so a bad argument records nothing.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(perform);

        writer.Enqueue(read.ToEvent());
        return perform();
    }

    /// <summary>
    /// The enqueue happens synchronously before the task is started, so ordering holds even if the
    /// caller never awaits the result.
    /// </summary>
    public static Task<T> RecordAsync<T>(IAuditWriter writer, SensitiveRead read, Func<Task<T>> perform)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(perform);

        writer.Enqueue(read.ToEvent());
        // The task is returned as it is; a fault in it surfaces to the caller, not here.
        return perform();
    }
}
