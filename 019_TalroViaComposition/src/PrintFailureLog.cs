using System.Collections.Concurrent;
using TalroVia.Adapters.Hardware.Queue;
using TalroVia.Application.Printing;

namespace TalroVia.Composition;

/// <summary>
/// The shop's print-fault channel. It holds a bounded set of fire-and-forget PRINT failures and the
/// most recent DRAIN fault reported by the print queue.
///
/// <para><b>Memory-only.</b> Nothing here is persisted. A restart starts with an empty log.</para>
///
/// <para><b>Bounded.</b> At most <see cref="Capacity"/> failure notices are kept. When a new one
/// arrives past the cap, the oldest falls off. <see cref="Changed"/> is raised after every report.</para>
/// </summary>
public sealed class PrintFailureLog : IPrintFailureSink
{
    /// <summary>The bounded failure-notice cap: enough for the next screen to acknowledge
    /// the plausible run, small enough to stay a notice and not a transcript.</summary>
    public const int Capacity = 32;

    private readonly Lock gate = new();
    private readonly Queue<PrintFailureNotice> notices = new();
    private PrintQueueFault? lastDrainFailure;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public void Failed(PrintJob job, PrintOutcome outcome)
    {
        // Only the job is checked; outcome is read as given, and a null job throws before anything
        // is queued or Changed is raised.
        ArgumentNullException.ThrowIfNull(job);
        lock (gate)
        {
            notices.Enqueue(new PrintFailureNotice(
                job.DocumentUid, job.BusinessNumber, job.Uid, outcome.Reason, outcome.Detail));
            // Trims down to Capacity, so the 33rd notice drops the oldest and the queue keeps 32.
            // A loop and not a single Dequeue keeps the cap even if more than one notice ever gets
            // past it.
            while (notices.Count > Capacity)
            {
                notices.Dequeue();
            }
        }

        // Raised outside the lock, so a handler that calls Recent or LastDrainFailure cannot
        // deadlock on the gate and a slow handler never holds up other reporters.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void DrainFailed(PrintOutcome outcome)
    {
        lock (gate)
        {
            // Overwrites any earlier fault; drain faults are not queued and do not count against
            // Capacity.
            lastDrainFailure = new PrintQueueFault(outcome.Reason, outcome.Detail);
        }

        // Also raised outside the lock, for the same reason as in Failed.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The most recent drain fault, or <see langword="null"/> when none has been reported.
    /// <b>A newer fault REPLACES the held one outright.</b></summary>
    public PrintQueueFault? LastDrainFailure
    {
        get
        {
            lock (gate)
            {
                // The fault is a value copy, so the caller gets a stable value that later drains
                // cannot alter.
                return lastDrainFailure;
            }
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<PrintFailureNotice> Recent()
    {
        lock (gate)
        {
            // A defensive, pure tail snapshot: the caller walks its own copy while
            // the queue keeps appending, and the prune order (oldest first) is preserved.
            return [.. notices];
        }
    }
}

/// <summary>A drain fault copied off <see cref="PrintOutcome"/>, so a held copy outlives later
/// drains. <see cref="Reason"/> and <see cref="Detail"/> are kept as reported.</summary>
public readonly record struct PrintQueueFault(PrintFailureReason Reason, string Detail);
