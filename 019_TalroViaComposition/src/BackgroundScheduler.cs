using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Capabilities;

namespace TalroVia.Composition;

/// <summary>The product's one background scheduler.</summary>
/// <remarks>
/// Every periodic job shares one dedicated, named background <see cref="Thread"/> rather
/// than running its own timer, so periodic jobs run one at a time and never overlap.
///
/// The price of that is that a periodic job holds that thread while it runs. One-off work
/// goes through <see cref="Run"/>, and waits through <see cref="Delay"/>; both use the
/// thread pool rather than the scheduler's thread.
/// </remarks>
public sealed class BackgroundScheduler : IScheduler, System.IDisposable
{
    private readonly IMonotonicTime monotonic;
    private readonly List<ScheduledJob> jobs = new();
    private readonly Lock gate = new();
    private readonly CancellationTokenSource shutdown = new();
    private readonly SemaphoreSlim pending = new(0);
    private readonly Thread thread;
    private bool disposed;

    public BackgroundScheduler(IMonotonicTime monotonic)
    {
        ArgumentNullException.ThrowIfNull(monotonic);
        this.monotonic = monotonic;
        thread = new Thread(Pump) { IsBackground = true, Name = "TalroVia background scheduler" };
        thread.Start();
    }

    public Task Run(Func<CancellationToken, Task> work, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        // The token is passed both to Task.Run and to the work, so a token already cancelled
        // yields a cancelled task without calling the work at all.
        return Task.Run(() => work(cancellationToken), cancellationToken);
    }

    public Task<TResult> Run<TResult>(
        Func<CancellationToken, Task<TResult>> work,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Task.Run(() => work(cancellationToken), cancellationToken);
    }

    public Task Delay(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        return Task.Delay(duration, cancellationToken);
    }

    public async Task ForEach<TItem>(
        IEnumerable<TItem> source,
        Func<TItem, CancellationToken, Task> body,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(body);

        foreach (var item in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await body(item, cancellationToken).ConfigureAwait(false);
        }
    }

    public IAsyncDisposable SchedulePeriodic(
        TimeSpan interval,
        Func<CancellationToken, Task> work,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(work);
        ObjectDisposedException.ThrowIf(disposed, this);
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(interval),
                interval,
                "A periodic interval must be positive; a zero interval is a busy loop on the one" +
                " thread every background job in the product shares.");
        }

        ScheduledJob job = new(this, monotonic, interval, work, cancellationToken);
        using (gate.EnterScope())
        {
            jobs.Add(job);
        }
        // Wakes the pump so a new job's first due time counts in its next sleep; the release
        // happens after the lock is left.
        pending.Release();
        return job;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        shutdown.Cancel();
        // Wake the pump so it observes cancellation instead of waiting out its timeout.
        pending.Release();
        // Waits at most two seconds; a job still running past that keeps the thread alive, and the
        // process does not wait for it since the thread is a background one.
        if (thread.Join(TimeSpan.FromSeconds(2)))
        {
            shutdown.Dispose();
            pending.Dispose();
        }
    }

    private void Pump()
    {
        while (!shutdown.IsCancellationRequested)
        {
            TimeSpan nextDueIn = RunDueJobs();
            // Sleeping until the next job is due rather than on a fixed cadence. Any change
            // in the job set releases the semaphore, so a newly scheduled short interval
            // still runs on time rather than waiting out a sleep computed before it existed.
            try
            {
                // Releases pile up as semaphore counts, so several schedules in a row wake the
                // pump several times, each pass only recomputing due times.
                pending.Wait(nextDueIn, shutdown.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private TimeSpan RunDueJobs()
    {
        ScheduledJob[] due;
        using (gate.EnterScope())
        {
            // Jobs whose own token was cancelled are dropped here, on the next pass, rather than
            // when the token fires.
            jobs.RemoveAll(job => job.IsStopped);
            due = jobs.ToArray();
        }

        // One minute is the longest sleep, even with no jobs or only longer intervals; a job due
        // in five minutes is rechecked after one.
        TimeSpan nextDueIn = TimeSpan.FromMinutes(1);
        foreach (ScheduledJob job in due)
        {
            TimeSpan fromNow = job.RunIfDue(shutdown.Token);
            if (fromNow < nextDueIn)
            {
                nextDueIn = fromNow;
            }
        }
        // An overdue job yields a negative gap, which is clamped so Wait gets zero rather than an
        // invalid negative timeout.
        return nextDueIn < TimeSpan.Zero ? TimeSpan.Zero : nextDueIn;
    }

    private void Remove(ScheduledJob job)
    {
        using (gate.EnterScope())
        {
            jobs.Remove(job);
        }
    }

    private sealed class ScheduledJob : IAsyncDisposable
    {
        private readonly BackgroundScheduler owner;
        private readonly IMonotonicTime monotonic;
        private readonly TimeSpan interval;
        private readonly Func<CancellationToken, Task> work;
        private readonly CancellationToken cancellationToken;
        private TimeSpan dueAtElapsed;
        private bool stopped;

        public ScheduledJob(
            BackgroundScheduler owner,
            IMonotonicTime monotonic,
            TimeSpan interval,
            Func<CancellationToken, Task> work,
            CancellationToken cancellationToken)
        {
            this.owner = owner;
            this.monotonic = monotonic;
            this.interval = interval;
            this.work = work;
            this.cancellationToken = cancellationToken;
            // Periodic work begins one interval after it is started.
            dueAtElapsed = this.monotonic.Read().Elapsed + interval;
        }

        internal bool IsStopped => stopped || cancellationToken.IsCancellationRequested;

        /// <summary>Runs the job if its interval has elapsed, on the scheduler's thread.</summary>
        /// <returns>How long until this job is next due, so the pump can sleep rather than spin.</returns>
        internal TimeSpan RunIfDue(CancellationToken shutdownToken)
        {
            if (IsStopped)
            {
                return interval;
            }

            // Monotonic elapsed time is used so wall-clock changes neither skip nor repeat a pass.
            TimeSpan elapsed = monotonic.Read().Elapsed;
            if (elapsed < dueAtElapsed)
            {
                return dueAtElapsed - elapsed;
            }

            try
            {
                // One thread, one job at a time; linking the scheduler's shutdown to the
                // job's own token is what lets `work` observe shutdown.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken, cancellationToken);
                // Blocks the scheduler's thread until the work's task completes, so an awaiting
                // job holds the thread for its whole run.
                work(linked.Token).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // A failing pass waits for its next interval rather than retrying in a
                // tight loop, and never takes the scheduler's thread down with it.
            }
            // The next due time counts from when this pass ended, not from when it was due, so a
            // 30 second job on a 60 second interval starts every 90 seconds.
            dueAtElapsed = monotonic.Read().Elapsed + interval;
            return interval;
        }

        public ValueTask DisposeAsync()
        {
            // Setting the flag first makes the job skip even if the pump already copied it into
            // its due array before the removal.
            stopped = true;
            owner.Remove(this);
            return ValueTask.CompletedTask;
        }
    }
}
