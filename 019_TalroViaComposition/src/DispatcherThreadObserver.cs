using System.Diagnostics;
using System.Text;
using Avalonia.Threading;
using TalroVia.Core.Diagnostics;
using TalroVia.Persistence.Engine;
namespace TalroVia.Composition;

/// <summary>
/// A development watcher that catches datastore work started on the UI thread. Depending on
/// its mode, it counts, logs or throws on each such access.
/// </summary>
public sealed class DispatcherThreadObserver : IDatastoreThreadObserver
{
    /// <summary>
    /// Names the environment variable whose text is meant for ReadMode; this class only declares
    /// the name and never reads it.
    /// </summary>
    public const string ModeVariable = "TALROVIA_UI_DB_TRIPWIRE";

    /// <summary>The most distinct sites that are logged, so the watcher cannot flood its own log.</summary>
    public const int MaxSites = 100;

    /// <summary>The frames kept per distinct site.</summary>
    private const int SiteFrames = 3;

    /// <summary>The log category for this observer's reports.</summary>
    private const string LogArea = "perf.ui_thread";

    private readonly ILog log;
    private readonly HashSet<SiteKey> sites = [];
    private long uiThreadAccesses;
    private long totalAccesses;

    // Per-thread, so the one thread that reports cannot trip the observer it is reporting from.
    [ThreadStatic]
    private static bool reporting;

    /// <param name="log">Where <see cref="DatastoreTripwireMode.Log"/> reports land.</param>
    /// <param name="mode">Overrides the default mode.</param>
    public DispatcherThreadObserver(ILog? log = null, DatastoreTripwireMode? mode = null)
    {
        this.log = log ?? NullLog.Instance;
        Mode     = mode ?? DefaultMode;
    }

    public DatastoreTripwireMode Mode { get; }

    /// <summary>Datastore accesses that arrived on the UI thread (<see cref="DatastoreTripwireMode.Off"/> never counts).</summary>
    public long UiThreadAccesses => Interlocked.Read(ref uiThreadAccesses);

    /// <summary>Every datastore access observed off the writer thread, whichever thread it was.</summary>
    public long TotalAccesses => Interlocked.Read(ref totalAccesses);

    /// <summary>Distinct sites reported so far (at most <see cref="MaxSites"/>).</summary>
    public int SiteCount
    {
        get
        {
            // Reads take the same lock as Report, which writes to the set from any thread.
            lock (sites) return sites.Count;
        }
    }

    /// <summary>
    /// Reads a mode word. Anything unrecognised is the default — <see cref="DatastoreTripwireMode.Count"/>
    /// — never a throw: a misspelled dev switch must not refuse to start anything.
    /// </summary>
    public static DatastoreTripwireMode ReadMode(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "off"   => DatastoreTripwireMode.Off,
        "count" => DatastoreTripwireMode.Count,
        "log"   => DatastoreTripwireMode.Log,
        "throw" => DatastoreTripwireMode.Throw,
        _       => DefaultMode,
    };

    /// <summary>The watcher counts by default rather than staying off.</summary>
    private static DatastoreTripwireMode DefaultMode => DatastoreTripwireMode.Count;

    public bool IsUiThread()
    {
        // Off neither counts nor asks the dispatcher, so in Off mode every access looks like it
        // came from another thread.
        if (Mode is DatastoreTripwireMode.Off) return false;
        Interlocked.Increment(ref totalAccesses);
        return Dispatcher.UIThread.CheckAccess();
    }

    public void OnUiThreadAccess(string kind)
    {
        if (Mode is DatastoreTripwireMode.Off) return;
        // Counted before the mode checks below, so Log and Throw modes also raise the UI-thread
        // count.
        Interlocked.Increment(ref uiThreadAccesses);
        if (Mode is DatastoreTripwireMode.Count) return;

        // Throw is the deliberate finding-killer; it precedes everything else so that no
        // ordinary failure can swallow it.
        if (Mode is DatastoreTripwireMode.Throw)
            throw new InvalidOperationException($"UI-thread datastore access ({kind}): the UI thread must not start datastore work (NFR-PERF-014, TRD 2.5).");

        // Report mode ONLY from here on. A report failure is swallowed: never fatal, at most
        // one site lost.
        if (reporting) return;                                       // the observer never reports itself
        // The flag is per thread, so a report that reaches the datastore again on this thread
        // returns early instead of recursing.
        reporting = true;
        try { Report(kind); }
        catch (Exception) { /* the observer must never be what fails */ }
        finally { reporting = false; }
    }

    private void Report(string kind)
    {
        // A cheap early exit before the stack walk, so a full set costs no stack capture.
        lock (sites) if (sites.Count >= MaxSites) return;

        // Skipping one frame drops Report; OnUiThreadAccess and the datastore frames are still
        // present and are removed by IsOwnFrame, so the site starts at the first caller outside
        // them.
        var frames = new StackTrace(skipFrames: 1).GetFrames();  // 1: Report itself out; the datastore layer is filtered below
        var site   = new List<System.Reflection.MethodBase>(SiteFrames);

        foreach (var frame in frames)
        {
            var method = frame.GetMethod();
            if (method is not null && !IsOwnFrame(method))
            {
                site.Add(method);
                // At most three frames are kept; a shorter stack leaves zeros in the key, so two
                // shallow sites with the same leading frames share one key.
                if (site.Count == SiteFrames) break;
            }
        }

        // The key is the kind plus the sites' method handles, which are stable within one
        // process run.
        var key    = new SiteKey(kind,
            site.Count > 0 ? site[0].MethodHandle.Value : 0,
            site.Count > 1 ? site[1].MethodHandle.Value : 0,
            site.Count > 2 ? site[2].MethodHandle.Value : 0);

        // The count is checked again under the lock because another thread may have filled the set
        // between the first check and here; Add returning false means this site was already logged
        // once.
        lock (sites) if (sites.Count >= MaxSites || !sites.Add(key)) return;

        var path = new StringBuilder();
        foreach (var method in site)
        {
            if (path.Length > 0) path.Append(" <- ");
            // A method without a declaring type prints as "?", and frames are joined innermost
            // first, as "A.M <- B.N".
            path.Append(method.DeclaringType?.FullName ?? "?").Append('.').Append(method.Name);
        }

        log.Write(LogLevel.Warning, LogArea, "ui_thread_datastore_access",
            LogField.Text("kind", kind),
            LogField.Text("site", "UI-thread datastore access: " + path),
            LogField.Number("sites", SiteCount));   // how many distinct sites have been recorded so far
    }

    /// <summary>
    /// True for frames that are the datastore layer or this observer's own: a site is attributed
    /// to the first frame that is neither. Matched on namespace and type name.
    /// </summary>
    private static bool IsOwnFrame(System.Reflection.MethodBase method)
    {
        var type = method.DeclaringType;
        while (type?.DeclaringType is not null) type = type.DeclaringType; // a lambda's frame names its OUTER type
        return type == typeof(DispatcherThreadObserver)
            || (type?.Namespace == "TalroVia.Persistence.Engine"
                && type.Name is "DatastoreThreadObservation" or "DatastoreWriter" or "DatastoreReads");
    }

    /// <summary>The kind and the capture site — the same kind reached through a different route is a different bug.</summary>
    private readonly record struct SiteKey(string Kind, nint First, nint Second, nint Third);
}
