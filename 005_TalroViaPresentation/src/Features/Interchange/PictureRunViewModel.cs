/*
 * Presents one picture-import run for binding. The latest snapshot from the monitor is held in
 * `run`, and every heading, progress value, button state and result line is worked out from it
 * when read. The constructor subscribes to the monitor's Changed event through a weakly referenced
 * handler, then applies the current snapshot. Each later change is applied again on the UI thread.
 * The host calls BeginImport and NoteProducts to record the file, the start time and the earlier
 * product step. Apply stamps the finish time on the first final snapshot after BeginImport. Pause,
 * ContinueRun, Stop and Dismiss forward to the monitor, and SeeProducts and SaveListAsync call the
 * delegates supplied at construction.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange;

[EditionFeature(Feature.Interchange)]
public sealed class PictureRunViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;

    private readonly IValueFormatter formatter;

    private readonly IProductPictureImportMonitor monitor;

    /// <summary>
    /// Receives the current snapshot's NotAdded rows from SaveListAsync; it is checked for null, so
    /// it must be supplied.
    /// </summary>
    private readonly Func<IReadOnlyList<ImportPictureProblemRow>, Task> saveList;

    /// <summary>
    /// Not null-checked: a null delegate makes CanSeeProducts false and SeeProducts return false.
    /// </summary>
    private readonly Func<bool> openProducts;

    // The already-finished product step's numbers, held here so the live
    // step tells the whole story.
    private int productsAdded;

    /// <summary>
    /// Null until NoteProducts runs; ProductsDetail falls back to the no-time text while it is
    /// null.
    /// </summary>
    private TimeSpan? productsTime;

    /// <summary>
    /// Stopwatch timestamp from BeginImport. Zero means no run was begun here, so ElapsedText stays
    /// empty and Apply never stamps finishedAt.
    /// </summary>
    private long startedAt;

    /// <summary>
    /// Zero until Apply sees the first final snapshot after BeginImport; BeginImport resets it so
    /// each run is timed afresh.
    /// </summary>
    private long finishedAt;

    /// <summary>
    /// Starts as the idle snapshot, so IsShown is false until the monitor reports something else.
    /// </summary>
    private PictureImportSnapshot run = PictureImportSnapshot.Idle;

    /// <summary>
    /// Empty until BeginImport; FileLabel then shows the localised unknown-file text in its place.
    /// </summary>
    private string fileName = string.Empty;

    /// <summary>
    /// Rebuilt by Apply only for a final run; empty at every other time.
    /// </summary>
    private string breakdown = string.Empty;

    public PictureRunViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        IProductPictureImportMonitor monitor,
        Func<IReadOnlyList<ImportPictureProblemRow>, Task> saveList,
        Func<bool> openProducts)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(monitor);
        ArgumentNullException.ThrowIfNull(saveList);

        this.localiser = localiser;
        this.formatter = formatter;
        this.monitor = monitor;
        this.saveList = saveList;
        this.openProducts = openProducts;
        // Created before Watch and Apply run, because Apply clears and refills it.
        ResultLines = new ObservableCollection<string>();
        ProcessorCount = Environment.ProcessorCount;

        // Subscribing before reading Current means a change raised in between still reaches Apply.
        Watch(this, monitor);
        Apply(monitor.Current);
    }

    /// <summary>
    /// Serves only as the total-cores figure in DetailText, raised there to at least the worker
    /// count.
    /// </summary>
    public int ProcessorCount { get; set; }

    // The finished run's headlines, in order — "N added to existing
    // products", "A added shown to the customer", "K kept" — ready to bind
    // under the heading. Empty unless the run is final.
    public ObservableCollection<string> ResultLines { get; }

    public PictureImportSnapshot Snapshot
    {
        get { return run; }
    }

    public bool IsShown
    {
        get { return run.Status != PictureImportStatus.Idle; }
    }

    public bool IsActive
    {
        get { return run.IsActive; }
    }

    public bool IsFinal
    {
        // Only Finished and Stopped count as final. Only then are ResultLines, breakdown and the
        // finish stamp filled.
        get { return run.Status is PictureImportStatus.Finished or PictureImportStatus.Stopped; }
    }

    public void BeginImport(string file)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Resets the product-step figures so nothing from an earlier run shows. The held snapshot
        // is left as it is.
        fileName = file;
        productsAdded = 0;
        productsTime = null;
        startedAt = Stopwatch.GetTimestamp();
        finishedAt = 0;
        Notify(string.Empty);
    }

    public void NoteProducts(int added, TimeSpan took)
    {
        // A negative count clamps to 0, which also hides the products step, since ShowProductsStep
        // needs more than zero.
        productsAdded = Math.Max(0, added);
        productsTime = took;
        Notify(string.Empty);
    }

    private string FileLabel
    {
        get
        {
            return fileName.Length > 0
                ? fileName
                : localiser.Text(ProductPicturesImportStringKeys.FileUnknown);
        }
    }

    public string Heading
    {
        get
        {
            // A final run takes precedence and is pluralised by Added; an active run names the
            // file; anything else shows the match heading.
            if (IsFinal)
            {
                return localiser.Plural(ProductPicturesImportStringKeys.DoneHeading, run.Added, Count(run.Added));
            }

            return IsActive
                ? localiser.Text(ProductPicturesImportStringKeys.RunTitle, Args(("file", FileLabel)))
                : localiser.Text(ProductPicturesImportStringKeys.MatchHeading);
        }
    }

    public bool ShowProductsStep
    {
        get { return productsAdded > 0; }
    }

    public string ProductsLine
    {
        get { return localiser.Plural(ProductPicturesImportStringKeys.RunProducts, productsAdded, Count(productsAdded)); }
    }

    public string ProductsDetail
    {
        get
        {
            // The time uses ElapsedOf rounding, so a product step of 41.6 seconds reads as 42
            // seconds.
            return productsTime is { } took
                ? localiser.Text(ProductPicturesImportStringKeys.RunProductsDetail, Args(("time", ElapsedOf(took))))
                : localiser.Text(ProductPicturesImportStringKeys.RunProductsDetailNoTime);
        }
    }

    public string PicturesHeadline
    {
        get
        {
            return localiser.Text(
                ProductPicturesImportStringKeys.RunHeadline,
                Args(
                    ("done", formatter.Count(run.Done)),
                    ("total", formatter.Count(run.Total))));
        }
    }

    public double ProgressValue
    {
        // Done 30 of Total 120 gives 0.25. Done above Total clamps to 1. Total 0 gives 0, and
        // IsIndeterminate is then true.
        get { return run.Total > 0 ? Math.Clamp((double)run.Done / run.Total, 0d, 1d) : 0d; }
    }

    public bool IsIndeterminate
    {
        get { return run.Total <= 0; }
    }

    public string DetailText
    {
        get
        {
            if (run.Status != PictureImportStatus.Running)
            {
                return string.Empty;
            }

            // Workers 0 with ProcessorCount 8 reads as 1 of 8. Workers 12 with ProcessorCount 8
            // reads as 12 of 12. The plural form follows the cores figure.
            int working = Math.Max(1, run.Workers);
            int cores = Math.Max(working, ProcessorCount);
            string lineUp = localiser.Plural(
                ProductPicturesImportStringKeys.RunCores,
                cores,
                Args(("count", formatter.Count(working)), ("total", formatter.Count(cores))));

            // Without an estimate only the cores line shows; with one, the time-left text comes
            // first, joined by a space.
            if (run.Remaining is not { } left)
            {
                return lineUp;
            }

            return localiser.Text(
                       ProductPicturesImportStringKeys.RunLeft,
                       Args(("time", TimeText(left)))) + " " + lineUp;
        }
    }

    public string StateText
    {
        get
        {
            // The arm with the Failure condition must stay above the plain Stopped arm, or a disk
            // refusal would read as an ordinary stop with done and total.
            return run.Status switch
            {
                PictureImportStatus.Paused => localiser.Text(ProductPicturesImportStringKeys.RunPaused),
                PictureImportStatus.Stopping => localiser.Text(ProductPicturesImportStringKeys.RunStopping),
                PictureImportStatus.Stopped when run.Failure.Length > 0
                    => localiser.Text(ProductPicturesImportStringKeys.DiskRefused),
                PictureImportStatus.Stopped => localiser.Text(
                    ProductPicturesImportStringKeys.DoneStopped,
                    Args(("done", formatter.Count(run.Done)), ("total", formatter.Count(run.Total)))),
                _ => string.Empty,
            };
        }
    }

    public bool HasStateText
    {
        // Evaluates StateText afresh on each read.
        get { return StateText.Length > 0; }
    }

    // Pause is offered while the crew is working; it is replaced by Continue
    // the moment the run rests.
    public bool CanPause
    {
        get { return run.Status == PictureImportStatus.Running; }
    }

    public bool CanContinue
    {
        get { return run.Status == PictureImportStatus.Paused; }
    }

    public bool CanStop
    {
        get { return run.Status is PictureImportStatus.Running or PictureImportStatus.Paused; }
    }

    public string PauseText
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.RunPause); }
    }

    public string ContinueText
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.RunContinue); }
    }

    public string StopText
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.RunStop); }
    }

    public string EscapeKey
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.KeyEscape); }
    }

    public string EnterKey
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.KeyEnter); }
    }

    /// <summary>
    /// Uses the same text key as StopText; StopRest supplies the rest of the sentence.
    /// </summary>
    public string StopLead
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.RunStop); }
    }

    public string StopRest
    {
        // The leading space lets this run straight on after StopLead. It is pluralised by the
        // pictures already added.
        get { return " " + localiser.Plural(ProductPicturesImportStringKeys.RunStopNote, run.Added, Count(run.Added)); }
    }

    public string LeaveNote
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.RunLeaveNote); }
    }

    public string OthersRunNote
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.RunOthers); }
    }

    public string OthersRunDetail
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.RunOthersDetail); }
    }

    public bool ShowOthersRunNote
    {
        get { return IsActive && run.OtherComputers; }
    }

    public int AddedCount
    {
        get { return run.Added; }
    }

    public int NotAddedCount
    {
        get { return run.NotAdded.Count; }
    }

    public bool HasNotAdded
    {
        // Needs a final run as well as problem rows, so rows in a running snapshot stay hidden.
        get { return IsFinal && run.NotAdded.Count > 0; }
    }

    public string NotAddedHeading
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.DoneNotAddedHeading); }
    }

    public string NotAddedDetail
    {
        // Depends on breakdown, which Apply fills only for a final run.
        get { return localiser.Text(ProductPicturesImportStringKeys.DoneNotAddedDetail, Args(("breakdown", breakdown))); }
    }

    public string SaveListText
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.ProblemsSave); }
    }

    public string BackupsLead
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.DoneBackupsLead); }
    }

    public string BackupsNote
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.DoneBackups, Args(("file", FileLabel))); }
    }

    public string OthersNote
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.DoneOthers); }
    }

    // Result notes show only for a final run that had pictures to write.
    public bool ShowResultNotes
    {
        get { return IsFinal && run.Total > 0; }
    }

    public bool ShowOthersNote
    {
        get { return ShowResultNotes && run.OtherComputers; }
    }

    public string SeeProductsText
    {
        get { return localiser.Text(ProductPicturesImportStringKeys.DoneSeeProducts); }
    }

    public string DismissText
    {
        get { return localiser.Text(SetupImportStringKeys.DonePrimary); }
    }

    public bool CanSeeProducts
    {
        get { return IsFinal && openProducts is not null; }
    }

    public string ElapsedText
    {
        get
        {
            // Both stamps are needed, so the text appears only after BeginImport and a final
            // snapshot; each value comes from Stopwatch.GetTimestamp.
            return startedAt == 0 || finishedAt == 0
                ? string.Empty
                : ElapsedOf(Stopwatch.GetElapsedTime(startedAt, finishedAt));
        }
    }

    // Every headline line the finished run deserves, in reading order.
    public IReadOnlyList<string> ResultSentences()
    {
        // Each count line appears only when its count is above zero. For example, AddedToExisting
        // 0, Added 5, KeptOwn 2 on a Finished run yields two lines: shown, then kept. A stopped
        // run adds StateText, which may be the disk-refused text, and the other-computers note
        // comes last.
        var lines = new System.Collections.Generic.List<string>();

        if (run.AddedToExisting > 0)
        {
            lines.Add(localiser.Plural(ProductPicturesImportStringKeys.DoneToExisting, run.AddedToExisting, Count(run.AddedToExisting)));
        }

        if (run.Added > 0)
        {
            lines.Add(localiser.Plural(ProductPicturesImportStringKeys.DoneShown, run.Added, Count(run.Added)));
        }

        if (run.KeptOwn > 0)
        {
            lines.Add(localiser.Plural(ProductPicturesImportStringKeys.DoneKept, run.KeptOwn, Count(run.KeptOwn)));
        }

        if (run.Status == PictureImportStatus.Stopped)
        {
            lines.Add(StateText);
        }

        if (ShowOthersNote)
        {
            lines.Add(OthersNote);
        }

        return lines;
    }

    public void Pause()
    {
        // Only asks the monitor. The new status reaches this model through Changed and Apply, not
        // here.
        monitor.PauseRun();
    }

    public void ContinueRun()
    {
        monitor.ContinueRun();
    }

    public void Stop()
    {
        monitor.StopRun();
    }

    public bool SeeProducts()
    {
        // A null delegate reads as false, the same as the delegate declining.
        return openProducts?.Invoke() ?? false;
    }

    public Task SaveListAsync()
    {
        // Passes the held snapshot's rows, so the saved list matches what HasNotAdded and
        // NotAddedCount show.
        return saveList.Invoke(run.NotAdded);
    }

    public void Dismiss()
    {
        // The cleared state comes back through Changed like any other update.
        monitor.Clear();
    }

    public void Apply(PictureImportSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        run = snapshot;

        // Cleared before any refill, so lines from an earlier snapshot never pile up, and a
        // non-final snapshot leaves the list empty.
        if (ResultLines.Count > 0)
        {
            ResultLines.Clear();
        }

        breakdown = string.Empty;

        if (IsFinal)
        {
            // Stamps once per run and only after BeginImport. Repeat final snapshots, including
            // those re-applied by Resolve, keep the first finish time.
            if (startedAt != 0 && finishedAt == 0)
            {
                finishedAt = Stopwatch.GetTimestamp();
            }

            foreach (string sentence in ResultSentences())
            {
                ResultLines.Add(sentence);
            }

            // Built from this snapshot's NotAdded rows with the current localiser and formatter.
            breakdown = PictureBreakdown.Of(snapshot.NotAdded, localiser, formatter);
        }

        Notify(string.Empty);
    }

    protected override void Resolve()
    {
        // Re-applies the held snapshot, rebuilding ResultLines and breakdown from the localiser's
        // texts as they now stand.
        Apply(run);
    }

    private string TimeText(TimeSpan left)
    {
        // Below 90 seconds the estimate rounds to the nearest 5, with 5 as the minimum: 42 s reads
        // as 40, 2 s as 5, 88 s as 90. Up to 90 minutes it rounds up, so 100 s reads as 2 minutes.
        // Beyond that, 100 minutes reads as 2 hours.
        if (left.TotalSeconds < 90)
        {
            int seconds = Math.Max(5, (int)(Math.Round(left.TotalSeconds / 5) * 5));
            return localiser.Plural(ProductPicturesImportStringKeys.TimeSeconds, seconds, Count(seconds));
        }

        if (left.TotalMinutes < 90)
        {
            int minutes = (int)Math.Ceiling(left.TotalMinutes);
            return localiser.Plural(ProductPicturesImportStringKeys.TimeMinutes, minutes, Count(minutes));
        }

        int hours = (int)Math.Ceiling(left.TotalHours);
        return localiser.Plural(ProductPicturesImportStringKeys.TimeHours, hours, Count(hours));
    }

    // How long the run took once it is over, rounded to the nearest whole
    // unit and never less than one.
    private string ElapsedOf(TimeSpan passed)
    {
        // Rounding happens after the unit is chosen, so 59.6 s still reads as 60 seconds and 89.7
        // minutes as 90 minutes.
        if (passed.TotalSeconds < 60)
        {
            int seconds = Math.Max(1, (int)Math.Round(passed.TotalSeconds));
            return localiser.Plural(ProductPicturesImportStringKeys.TimeSeconds, seconds, Count(seconds));
        }

        if (passed.TotalMinutes < 90)
        {
            int minutes = Math.Max(1, (int)Math.Round(passed.TotalMinutes));
            return localiser.Plural(ProductPicturesImportStringKeys.TimeMinutes, minutes, Count(minutes));
        }

        int hours = Math.Max(1, (int)Math.Round(passed.TotalHours));
        return localiser.Plural(ProductPicturesImportStringKeys.TimeHours, hours, Count(hours));
    }

    private Dictionary<string, string> Count(int count)
    {
        // Builds the "count" argument that the Plural calls read, formatted through the formatter.
        return Args(("count", formatter.Count(count)));
    }

    private static Dictionary<string, string> Args(params (string Name, string Value)[] pairs)
    {
        // Ordinal keys. A later pair with the same name overwrites an earlier one.
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach ((string name, string value) in pairs)
        {
            arguments[name] = value;
        }

        return arguments;
    }

    private static void Watch(PictureRunViewModel model, IProductPictureImportMonitor monitor)
    {
        // The handler holds the model only weakly. The method is static, so the local function
        // captures no `this` and the monitor's event cannot keep the model alive. After the model
        // is collected, the next Changed unsubscribes the handler.
        var weak = new WeakReference<PictureRunViewModel>(model);

        monitor.Changed += OnChanged;

        void OnChanged(object? sender, EventArgs e)
        {
            if (!weak.TryGetTarget(out PictureRunViewModel? target))
            {
                monitor.Changed -= OnChanged;
                return;
            }

            // Changed may be raised off the UI thread. The posted call reads Current when it runs,
            // so it applies the latest snapshot rather than the one at the moment of the event.
            if (Dispatcher.UIThread.CheckAccess())
            {
                target.Apply(target.monitor.Current);
            }
            else
            {
                Dispatcher.UIThread.Post(() => target.Apply(target.monitor.Current));
            }
        }
    }
}
