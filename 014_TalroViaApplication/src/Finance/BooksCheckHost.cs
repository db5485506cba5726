using TalroVia.Core.Diagnostics;

namespace TalroVia.Application.Finance;

/// <summary>
/// Runs a launch step a little after start, runs the books check on request, and serves what
/// the last run found.
/// It never corrects anything: it reads, it reports, and the owner decides.
/// A check that cannot run resolves to nothing — the host keeps its previous report
/// and writes the fact to the log.
/// Subscribers run on the thread the check ran on. A library cannot know their scheduler;
/// they must marshal to their own.
/// </summary>
public sealed class BooksCheckHost : IDisposable
{
    private const string LogArea = "books_check";

    /// <summary>Long enough for the shop to come up and be used before the launch step runs.</summary>
    public static readonly TimeSpan FirstRunDelay = TimeSpan.FromSeconds(30);

    private readonly IBooksIntegrity integrity;
    private readonly TimeProvider time;
    private readonly ILog log;
    private readonly Lock gate = new();
    private readonly Lock runGate = new();
    private BooksIntegrityReport? latest;
    private string? lastFailure;
    private ITimer? timer;
    private bool started;
    private bool disposed;

    public BooksCheckHost(IBooksIntegrity integrity, TimeProvider time, ILog log)
    {
        ArgumentNullException.ThrowIfNull(integrity);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(log);
        this.integrity = integrity;
        this.time = time;
        this.log = log;
    }

    /// <summary>The last report, or null until one has run.</summary>
    public BooksIntegrityReport? Latest
        => Volatile.Read(ref latest);

    /// <summary>
    /// The type name of the error the last run or launch step hit, or null when the last run worked.
    /// </summary>
    public string? LastFailure
    {
        get => Volatile.Read(ref lastFailure);
    }

    /// <summary>
    /// Fires on the thread a report or a failure was produced on, after it is published and logged.
    /// A subscriber that throws is logged and not rethrown.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Runs <paramref name="work"/> once, <see cref="FirstRunDelay"/> after the call.
    /// A second call, or a call after disposal, is ignored.
    /// </summary>
    public void Start(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (gate)
        {
            if (started || disposed) return;
            started = true;
            // The host and the work travel as timer state so the lambda can stay static and
            // capture nothing.
            timer = time.CreateTimer(static state =>
            {
                // The period is infinite, so the timer fires once and is only kept to be disposed.
                var (host, action) = ((BooksCheckHost, Action))state!;
                host.RunGuarded(action);
            }, (this, work), FirstRunDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs the count once, now, and publishes what it found. A second call while one is running
    /// runs after it. Returns null and keeps the previous report when the count cannot run.
    /// </summary>
    public BooksIntegrityReport? Run(BooksCheckTrigger trigger)
    {
        // runGate serialises whole runs, so a second caller waits here and then runs its own count
        // after the first has published and raised; gate is a separate lock so Start and Dispose
        // never wait behind a running count.
        using (runGate.EnterScope())
        {
            try
            {
                var report = integrity.Run(trigger);
                // The report is published before the log and the event, so a subscriber reading
                // Latest sees this run, not the previous one.
                Volatile.Write(ref latest, report);
                // Clearing the failure only after a report exists keeps LastFailure pointing at
                // the last thing that went wrong until a run actually succeeds.
                Volatile.Write(ref lastFailure, null);

                log.Write(report.IsClean ? LogLevel.Info : LogLevel.Warning, LogArea, "books_checked",
                    LogField.Number("trigger", (long)report.Trigger),
                    LogField.Number("financial_rows", report.Examined.FinancialRows),
                    LogField.Number("documents", report.Examined.Documents),
                    LogField.Number("khata_entries", report.Examined.KhataEntries),
                    LogField.Number("stock_entries", report.Examined.StockEntries),
                    LogField.Number("sessions", report.Examined.Sessions),
                    LogField.Flag("inventory_compared", report.InventoryCompared),
                    LogField.Number("findings", report.TotalFindings),
                    LogField.Number("accounts_below_zero", report.AccountsBelowZero?.Count ?? 0));

                // Only kinds with a count above zero are logged, one line per kind, so a clean run
                // writes just the summary line.
                foreach (var (discrepancy, count) in report.Totals)
                    if (count > 0)
                        log.Write(LogLevel.Warning, LogArea, "books_disagree",
                            LogField.Number("kind", (long)discrepancy),
                            LogField.Number("count", count));

                Raise();
                return report;
            }
            catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
            {
                Volatile.Write(ref lastFailure, error.GetType().Name);
                log.Write(LogLevel.Warning, LogArea, "books_check_failed",
                    LogField.Number("trigger", (long)trigger),
                    LogField.Text("error", error.GetType().Name));
                Raise();
                return null;
            }
        }
    }

    public void Dispose()
    {
        ITimer? toStop;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            toStop = timer;
            timer = null;
        }
        // The timer is disposed outside the lock so a callback waiting on gate cannot deadlock
        // against it.
        toStop?.Dispose();
    }

    private void RunGuarded(Action work)
    {
        // The timer callback can already be in flight when Dispose runs, so disposal is checked
        // again here; a callback that passes this check still runs to the end.
        lock (gate) { if (disposed) return; }

        try
        {
            work();
        }
        catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
        {
            Volatile.Write(ref lastFailure, error.GetType().Name);
            log.Write(LogLevel.Warning, LogArea, "launch_step_failed", LogField.Text("error", error.GetType().Name));
            Raise();
        }
    }

    private void Raise()
    {
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            log.Write(LogLevel.Warning, LogArea, "subscriber_failed", LogField.Text("error", error.GetType().Name));
        }
    }
}
