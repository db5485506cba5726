using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>Coalesce-and-rerun: of any number of requests made while the
/// work is underway, exactly one extra run happens after it.</summary>
[EditionFeature(Feature.Licensing)]
public sealed class CoalescedRun
{
    private readonly Action work;
    private readonly Lock gate = new();
    private bool running;
    /// <summary>
    /// Set by a request arriving mid-run; however many arrive, they collapse into this one flag.
    /// </summary>
    private bool again;
    /// <summary>The task of the current or last run, guarded by the
    /// gate.</summary>
    private Task completion = Task.CompletedTask;

    /// <param name="work">Runs on a background thread.</param>
    public CoalescedRun(Action work) => this.work = work ?? throw new ArgumentNullException(nameof(work));

    /// <summary>The task that completes when the current or last run
    /// stops, including any queued rerun.</summary>
    public Task Completion
    {
        get
        {
            lock (gate)
            {
                return completion;
            }
        }
    }

    /// <returns>True when this request started a run; false when one is
    /// underway, where the request coalesces into one queued rerun.</returns>
    public bool Request()
    {
        lock (gate)
        {
            if (running)
            {
                again = true;
                return false;
            }
            running = true;
            // Assigned inside the lock so Completion never returns a task older than the run just
            // started.
            completion = Task.Run(Loop);
            return true;
        }
    }

    private void Loop()
    {
        bool stopped = false;
        try
        {
            for (;;)
            {
                work();
                lock (gate)
                {
                    // Checked and cleared under the same lock Request uses, so a request cannot
                    // slip between the last work call and running going false.
                    if (!again)
                    {
                        running = false;
                        stopped = true;
                        break;
                    }
                    again = false;
                }
            }
        }
        finally
        {
            // Reached when work throws: flags are reset so the next Request starts a new run, and
            // a pending rerun is dropped.
            if (!stopped)
            {
                lock (gate)
                {
                    running = false;
                    again = false;
                }
            }
        }
    }
}
