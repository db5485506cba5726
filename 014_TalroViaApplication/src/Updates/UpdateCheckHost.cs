/*
 * Runs update checks on a one-shot timer from the TimeProvider, and the timer is re-armed after
 * each run. Start arms the first run after FirstRunDelay. Each run calls RunDueWorkAsync, logs the
 * result and re-arms with the requested delay, clamped between one minute and seven days; after a
 * failure it re-arms after Day. Start, Stop and Dispose each bump a generation counter under the
 * gate lock. Stale timer callbacks and runs that finish late compare their generation with it and
 * exit without re-arming.
 */
using TalroVia.Core.Diagnostics;

namespace TalroVia.Application.Updates;

public sealed class UpdateCheckHost : IDisposable
{
    public static readonly TimeSpan FirstRunDelay = TimeSpan.FromSeconds(90);

    private const string LogArea = "update.host";
    private static readonly TimeSpan ShortestRecheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan LongestRecheck = TimeSpan.FromDays(7);

    private readonly UpdateCoordinator coordinator;
    private readonly TimeProvider time;
    private readonly ILog log;
    private readonly Lock gate = new();

    private ITimer? timer;
    private Task? lastRun;
    private CancellationTokenSource? running;
    private int generation;
    private bool started;
    private bool disposed;

    public UpdateCheckHost(UpdateCoordinator coordinator, TimeProvider time, ILog log)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(log);

        this.coordinator = coordinator;
        this.time = time;
        this.log = log;
    }

    /// <summary>
    /// Returns the task of the most recent timer-started run, or a completed task if none has
    /// started, so callers can await it.
    /// </summary>
    public Task LastRun => Volatile.Read(ref lastRun) ?? Task.CompletedTask;

    public void Start()
    {
        lock (gate)
        {
            // After Dispose, Start does nothing. After Stop, Start begins again with a new
            // generation and a new token source.
            if (started || disposed) return;

            started = true;
            generation++;
            running = new CancellationTokenSource();
            Arm(FirstRunDelay, generation);
        }
    }

    public void Stop()
    {
        ITimer? disarmed;
        CancellationTokenSource? cancelled;

        lock (gate)
        {
            if (!started) return;

            started = false;
            generation++;

            disarmed = timer;
            timer = null;
            cancelled = running;
            running = null;
        }

        // The timer and token source are taken under the lock but disposed and cancelled after it
        // is released, so cancellation callbacks never run while gate is held.
        disarmed?.Dispose();
        Cancel(cancelled);
    }

    public async Task<AutomaticCheckResult> RunDueWorkAsync(CancellationToken cancellationToken = default)
    {
        // While a sale is on screen no check runs, and the caller is told to retry after
        // IdleRetry.
        if (coordinator.SaleIsOnScreen)
            return new AutomaticCheckResult(AutomaticCheckOutcome.Deferred, UpdateCoordinator.IdleRetry);

        // Report checks finish before the automatic check, and an exception from them skips the
        // automatic check.
        await coordinator.RunReportChecksAsync(cancellationToken).ConfigureAwait(false);
        return await coordinator.RunAutomaticCheckAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
        ITimer? disarmed;
        CancellationTokenSource? cancelled;

        lock (gate)
        {
            if (disposed) return;

            disposed = true;
            started = false;
            generation++;

            disarmed = timer;
            timer = null;
            cancelled = running;
            running = null;
        }

        disarmed?.Dispose();
        Cancel(cancelled);
    }

    private void Arm(TimeSpan due, int armedGeneration)
    {
        // Arm is only called while gate is held, and it replaces any earlier timer.
        timer?.Dispose();
        timer = time.CreateTimer(
            static state =>
            {
                // The static lambda gets the host and its generation from the state tuple instead
                // of capturing them.
                var (host, armed) = (ValueTuple<UpdateCheckHost, int>)state!;
                host.BeginRun(armed);
            },
            (this, armedGeneration),
            due,
            Timeout.InfiniteTimeSpan);
    }

    private void BeginRun(int armedGeneration)
    {
        Volatile.Write(ref lastRun, RunAndRearmAsync(armedGeneration));
    }

    private async Task RunAndRearmAsync(int armedGeneration)
    {
        CancellationToken cancellationToken;

        lock (gate)
        {
            // A callback from an older generation, or one arriving after Stop or Dispose, does no
            // work.
            if (disposed || !started || armedGeneration != generation || running is null) return;
            cancellationToken = running.Token;
        }

        // Day is used, unclamped, when the run throws anything other than cancellation.
        var next = UpdateCoordinator.Day;

        try
        {
            var result = await RunDueWorkAsync(cancellationToken).ConfigureAwait(false);

            log.Write(LogLevel.Info, LogArea, "run_finished",
                LogField.Number("outcome", (int)result.Outcome),
                LogField.Number("recheck_minutes", (long)result.RecheckIn.TotalMinutes));

            next = Clamp(result.RecheckIn);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run ends without re-arming.
            return;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only the exception's type name is logged before re-arming. OutOfMemoryException
            // escapes the task, so no re-arm follows it.
            log.Write(LogLevel.Error, LogArea, "run_failed", LogField.Text("error", error.GetType().Name));
        }

        lock (gate)
        {
            // Checked again because Stop, Dispose or a restart may have changed the generation
            // during the await.
            if (disposed || !started || armedGeneration != generation) return;
            Arm(next, armedGeneration);
        }
    }

    private static TimeSpan Clamp(TimeSpan wanted)
    {
        // Example: a request of 30 seconds becomes 1 minute, and one of 10 days becomes 7 days.
        if (wanted < ShortestRecheck) return ShortestRecheck;
        if (wanted > LongestRecheck) return LongestRecheck;
        return wanted;
    }

    private static void Cancel(CancellationTokenSource? source)
    {
        if (source is null) return;

        // An ObjectDisposedException from Cancel is ignored, and the source is then disposed.
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        source.Dispose();
    }
}
