using System.Diagnostics.CodeAnalysis;
using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Sync;

namespace TalroVia.Composition;

/// <summary>
/// The producer half of the foreground nudge: turns the server's exact frontier advance into one nudge
/// datagram, held back by a short deadline so a burst coalesces.
/// </summary>
[EditionFeature(Feature.SyncReplication)]
public sealed class BranchNudgeEmitter : IDisposable
{
    public const string LogArea = "sync.nudge";

    public static TimeSpan DefaultDeadline => TimeSpan.FromMilliseconds(250);

    readonly Func<PeerNudge?> describe;
    readonly Func<PeerNudge, CancellationToken, Task> send;
    readonly IScheduler scheduler;
    readonly ILog log;
    readonly TimeSpan deadline;
    readonly int coalesceAt;

    // The pass drains this before it copies anything, so an advance that lands mid-copy is never lost:
    // at worst the next nudge finds the frontier already moved and the pass is nearly empty. The losing
    // direction - the frontier moving with nothing left to announce - costs at most one empty pass.
    int pending;
    int armed;
    bool disposed;

    public BranchNudgeEmitter(
        Func<PeerNudge?> describe,
        Func<PeerNudge, CancellationToken, Task> send,
        IScheduler scheduler,
        ILog log,
        TimeSpan? deadline = null,
        int? coalesceAt = null)
    {
        ArgumentNullException.ThrowIfNull(describe);
        ArgumentNullException.ThrowIfNull(send);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(log);

        this.describe = describe;
        this.send = send;
        this.scheduler = scheduler;
        this.log = log;
        this.deadline = deadline ?? DefaultDeadline;
        this.coalesceAt = coalesceAt ?? ChunkBudget.Default.MinimumRows;
        // Checked after the default is applied, so a zero or negative count from either source
        // throws here.
        ArgumentOutOfRangeException.ThrowIfLessThan(this.coalesceAt, 1);
    }

    /// <summary>Documents waiting in the current window, unannounced.</summary>
    public int Pending => Volatile.Read(ref pending);

    /// <summary>
    /// A document row the replication cursor would cover has landed. Cheap and non-blocking: it only
    /// counts and (once) arms the deadline.
    /// </summary>
    public void DocumentLanded()
    {
        if (disposed) return;

        // The increment that reaches the threshold emits at once, so a burst of coalesceAt
        // documents never waits on the deadline. With coalesceAt 1, every landing emits
        // immediately.
        if (Interlocked.Increment(ref pending) >= coalesceAt)
        {
            Emit("count");
            return;
        }

        // One deadline per burst: a second trip while one is armed just adds to the count it will see.
        if (Interlocked.Exchange(ref armed, 1) != 0) return;

        scheduler.Run(async token =>
        {
            try { await scheduler.Delay(deadline, token).ConfigureAwait(false); }
            // A deadline abandoned unfired must disarm too, or the next burst inherits a spent trip and
            // sits announced by nothing until the count fills.
            catch (OperationCanceledException) { Interlocked.Exchange(ref armed, 0); return; }

            // Disarming before reading pending lets a landing that arrives after this point arm a
            // fresh deadline instead of being missed.
            Interlocked.Exchange(ref armed, 0);
            // A window whose pressure was already spent (a count trip) finds nothing owed.
            if (Volatile.Read(ref pending) > 0) Emit("deadline");
        });
    }

    public void Dispose() => disposed = true;

    void Emit(string reason)
    {
        // Draining before describe() runs means an advance landing mid-describe counts toward the
        // next window; the count logged is what this nudge covers.
        var documents = Interlocked.Exchange(ref pending, 0);
        if (documents == 0) return;

        PeerNudge? nudge;
        try { nudge = describe(); }
        catch (Exception e)
        {
            log.Write(LogLevel.Warning, LogArea, "nudge_not_described",
                LogField.Text("error", e.GetType().Name));
            return;
        }

        // A null description drops the drained count, so those documents wait on the next landing
        // or the pull backstop.
        if (nudge is not { } described) return;

        log.Write(LogLevel.Information, LogArea, "nudge_emitted", [LogField.Text("reason", reason),
            LogField.Number("documents", documents)]);

        // Sending runs off the caller's thread, keeping DocumentLanded non-blocking even when the
        // count trips.
        scheduler.Run(async token =>
        {
            try { await send(described, token).ConfigureAwait(false); }
            // A lost nudge is only the latency the pull backstop exists to cap.
            catch (Exception e)
            {
                log.Write(LogLevel.Information, LogArea, "nudge_not_sent",
                    LogField.Text("error", e.GetType().Name));
            }
        });
    }
}
