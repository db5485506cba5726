namespace TalroVia.Application.Catalog;

/// <summary>The one rebuild a host can be running, and where it has got to.</summary>
public sealed class SearchRebuildState : ISearchRebuildState, IProgress<SearchReindexProgress>
{
    private readonly Lock gate = new();

    private SearchReindexProgress progress;
    private bool running;
    private bool failed;

    public event EventHandler? Changed;

    public bool IsRunning
    {
        // Each read takes the gate so a reader never sees a half-applied Begin or Finish.
        get { lock (this.gate) return this.running; }
    }

    public SearchReindexProgress Progress
    {
        get { lock (this.gate) return this.progress; }
    }

    public bool Failed
    {
        get { lock (this.gate) return this.failed; }
    }

    public void Begin()
    {
        lock (this.gate)
        {
            // Begin clears any earlier failure and progress, so a new run starts from zero.
            this.running = true;
            this.failed = false;
            this.progress = default;
        }

        // Raised outside the lock so handlers run without holding the gate.
        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Report(SearchReindexProgress value)
    {
        lock (this.gate)
        {
            this.progress = value;
        }

        this.Changed?.Invoke(this, EventArgs.Empty);
    }

    // A run that fails is finished all the same, and says so: leaving Running set would keep
    // every later attempt refused by the very gate that names this one as its reason.
    public void Finish(bool failed = false)
    {
        lock (this.gate)
        {
            this.running = false;
            // Progress is kept after finishing, so the last reported point stays readable.
            this.failed = failed;
        }

        this.Changed?.Invoke(this, EventArgs.Empty);
    }
}
