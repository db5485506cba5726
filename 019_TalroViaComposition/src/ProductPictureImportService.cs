using System.Diagnostics;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Catalog;

namespace TalroVia.Composition;

/// <summary>
/// Imports product pictures in the background. Several shrink workers read and shrink the
/// pictures, and one writer thread saves them with their products in batches. A picture
/// that cannot be used is one line not added and one row in the report; the rest of the
/// run goes on.
///
/// <para>
/// <b>Why two kinds of thread.</b>
/// </para>
/// <list type="bullet">
/// <item><description>
/// <b>Shrink workers read the files and shrink the pictures</b>, as many as
/// <see cref="WorkersFor"/> allows for the machine's processors.
/// </description></item>
/// <item><description>
/// <b>One writer saves.</b> There is one database, so one thread writes to it.
/// </description></item>
/// </list>
/// <para>
/// They meet in a bounded hand-off, so only a limited number of prepared pictures is held
/// in memory at any time.
/// </para>
/// </summary>
[EditionFeature(Feature.PosProductManagement)]
public sealed partial class ProductPictureImportService : IProductPictureImporter, IProductPictureImportMonitor
{
    /// <summary>
    /// How many products go in one save.
    /// </summary>
    public const int BatchSize = 50;

    /// <summary>The resource key of the failure shown when a run ends early.</summary>
    public const string DiskRefusedKey = "products.import.pictures.failure.disk";

    /// <summary>
    /// The least time between two unforced change notifications, so the screen is updated
    /// about ten times a second at most.
    /// </summary>
    private static readonly TimeSpan MinimumRaiseGap = TimeSpan.FromMilliseconds(100);

    private readonly IProductPictureBatchWriter batches;
    private readonly Func<IProductPictureRenderer> renderer;
    private readonly IPictureFileProbe probe;
    private readonly Func<Guid?> registerUid;
    private readonly int logicalProcessors;
    private readonly Func<bool>? originatesHere;
    private readonly object gate = new();

    private Run? current;
    private PictureImportSnapshot snapshot = PictureImportSnapshot.Idle;
    private long lastRaise;

    public ProductPictureImportService(
        IProductPictureBatchWriter batches,
        Func<IProductPictureRenderer> renderer,
        IPictureFileProbe probe,
        Func<Guid?> registerUid,
        int? logicalProcessors = null,
        Func<bool>? originatesHere = null)
    {
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(registerUid);
        this.batches = batches;
        this.renderer = renderer;
        this.probe = probe;
        this.registerUid = registerUid;
        // At least one processor is assumed, so the worker count never comes from zero or a
        // negative number.
        this.logicalProcessors = Math.Max(1, logicalProcessors ?? Environment.ProcessorCount);
        this.originatesHere = originatesHere;
    }

    public event EventHandler? Changed;

    public PictureImportSnapshot Current
    {
        get
        {
            lock (gate) return snapshot;
        }
    }

    /// <summary>
    /// How many shrink workers a run uses for the given number of logical processors.
    /// </summary>
    public static int WorkersFor(int logicalProcessors) => ImportPictureTiming.WorkersFor(logicalProcessors);

    public ImportPictureLaunch Start(UserActor actor, IReadOnlyList<ImportPictureItem> items)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(items);
        if (!actor.Permissions.Has(Permissions.ProductEdit))
            return new ImportPictureLaunch(0, Started: false, IgnoredForPermission: true, AlreadyRunning: false);
        if (originatesHere is not null && !originatesHere())
            return new ImportPictureLaunch(0, Started: false, IgnoredForPermission: false, AlreadyRunning: false, IgnoredOnClient: true);
        if (items.Count == 0) return ImportPictureLaunch.NoPictures;

        Run run;
        lock (gate)
        {
            // Only one run at a time; a finished run may be replaced without calling Clear first.
            if (current is { IsOver: false })
                return new ImportPictureLaunch(0, Started: false, IgnoredForPermission: false, AlreadyRunning: true);
            // The renderer is made once for each run and shared by all of its shrink workers.
            run = new Run(items, actor.UserUid, WorkersFor(logicalProcessors), renderer());
            current = run;
            snapshot = new PictureImportSnapshot(
                PictureImportStatus.Running, items.Count, Done: 0, Added: 0, AddedToExisting: 0,
                KeptOwn: 0, NotAdded: Array.Empty<ImportPictureProblemRow>(), Remaining: null,
                Workers: run.Workers, Failure: string.Empty);
        }
        // Raised outside the lock, so a subscriber reading Current cannot deadlock on the gate.
        Raise(force: true);

        var saver = new Thread(() => WriteLoop(run))
        {
            Name = "picture-import-writer",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
        };
        // The count is set before any worker starts, so the first worker to end cannot see zero
        // and close the queue too early.
        run.Open(Math.Max(1, run.Workers));
        for (int i = 0; i < run.Workers; i++)
            new Thread(() => ShrinkLoop(run))
            {
                Name = "picture-import-shrinker-" + i,
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
            }.Start();
        // The writer starts after the workers; it waits on the queue, so the order only matters
        // for the count set just above.
        saver.Start();

        return new ImportPictureLaunch(items.Count, Started: true, IgnoredForPermission: false, AlreadyRunning: false);
    }

    public void PauseRun()
    {
        lock (gate)
        {
            // Pausing is only allowed from running, so a stopping run cannot be turned back into
            // paused.
            if (current is null || current.IsOver || snapshot.Status != PictureImportStatus.Running) return;
            current.Hold();
            snapshot = snapshot with { Status = PictureImportStatus.Paused, Remaining = null };
        }
        Raise(force: true);
    }

    public void ContinueRun()
    {
        lock (gate)
        {
            if (current is null || current.IsOver || snapshot.Status != PictureImportStatus.Paused) return;
            current.Release();
            snapshot = snapshot with { Status = PictureImportStatus.Running };
        }
        Raise(force: true);
    }

    public void StopRun()
    {
        lock (gate)
        {
            // A stop is accepted from running or paused; asking it releases a paused run so its
            // threads can see the stop.
            if (current is not { IsOver: false } || snapshot.Status is not (PictureImportStatus.Running or PictureImportStatus.Paused))
                return;
            current.AskToStop();
            snapshot = snapshot with { Status = PictureImportStatus.Stopping, Remaining = null };
        }
        Raise(force: true);
    }

    public void Clear()
    {
        lock (gate)
        {
            // A run still going cannot be cleared, so its threads never write into a snapshot that
            // was reset to idle.
            if (current is { IsOver: false }) return;
            current = null;
            snapshot = PictureImportSnapshot.Idle;
        }
        Raise(force: true);
    }

    // ---- the shrink workers: read, shrink, and hand the pictures over -----------------

    private void ShrinkLoop(Run run)
    {
        try
        {
            while (true)
            {
                run.WaitWhileHeld();
                if (run.StopAsked) return;              // the writer discards what is waiting

                // Each index is claimed once across all workers, starting at zero because the
                // counter begins at minus one.
                int i = run.TakeNext();
                // Indexes past the end keep coming once the list is used up, so every worker ends
                // here by itself.
                if (i >= run.Items.Count) return;       // the last worker out ends the queue
                ImportPictureItem item = run.Items[i];
                Prepared prepared;
                try
                {
                    prepared = Prepare(run, item);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // An unexpected failure while preparing costs this line, not the worker.
                    Faults.Report(ex, nameof(ProductPictureImportService) + '.' + nameof(Prepare));
                    prepared = Prepared.Failed(item, ImportPictureProblem.CannotBeRead);
                }
                // Blocks while the queue is full; after the queue is completed the picture is
                // dropped without blocking.
                run.Queue.Add(prepared);
            }
        }
        finally { run.ShrinkerDone(); }
    }

    /// <summary>
    /// One line made ready by a shrink worker: a line that already carries a problem keeps it; the file is
    /// judged, read and reduced for storage, and a picture that cannot be reduced is a line not added.
    /// </summary>
    private Prepared Prepare(Run run, ImportPictureItem item)
    {
        if (item.Problem != ImportPictureProblem.None || item.FullPath is not { Length: > 0 } path)
            return Prepared.Failed(item, item.Problem == ImportPictureProblem.None ? ImportPictureProblem.NotInFolder : item.Problem);
        var problem = ImportPictureRules.Judge(path, probe.Probe(path));
        if (problem != ImportPictureProblem.None) return Prepared.Failed(item, problem);
        byte[] file;
        try
        {
            file = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Prepared.Failed(item, ImportPictureProblem.CannotBeRead);
        }
        if (ProductPicture.IsOverPixelCap(file)) return Prepared.Failed(item, ImportPictureProblem.TooManyPixels);
        // The renderer shrinks to the stored size; a picture it cannot decode or fit comes back null.
        if (run.Renderer.Reduce(file) is not { } reduced
            || TalroVia.Application.Catalog.ProductImageIdentity.MediaTypeOf(reduced.Bytes) is not { } mediaType)
            return Prepared.Failed(item, ImportPictureProblem.CannotBeRead);
        var image = new TalroVia.Application.Catalog.StoredProductImage(
            TalroVia.Application.Catalog.ProductImageIdentity.Compute(reduced.Bytes), mediaType, reduced.Bytes);
        return Prepared.Ready(item, new PreparedProductPicture(item.Line, item.ProductUid, image));
    }

    // ---- the writer: save each product's changes with its picture ---------------------

    private void WriteLoop(Run run)
    {
        var batch = new List<Prepared>(BatchSize);
        int consecutiveFailures = 0;
        HandOver queue = run.Queue;
        try
        {
            // Asked once per run: whether other computers are registered, which the
            // snapshot passes on to the screen.
            bool otherComputers;
            // A failure here costs only the flag, which falls back to false; the run goes on.
            try { otherComputers = batches.OtherComputersRegistered(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Faults.Report(ex, nameof(ProductPictureImportService) + '.' + nameof(batches.OtherComputersRegistered));
                otherComputers = false;
            }
            lock (gate) snapshot = snapshot with { OtherComputers = otherComputers };
            Raise(force: true);

            while (queue.Take(out Prepared item))
            {
                // The stop is checked after a take, so the item just taken is dropped with the
                // rest and never reaches the batch.
                if (run.StopAsked)
                {
                    if (batch.Count > 0) Flush(run, batch);     // what is prepared is still saved
                    Discard(queue);                             // the rest is dropped
                    Finish(run);
                    return;
                }
                if (item.Picture is null)
                {
                    RecordNotAdded(run, item.Item, item.Problem);
                    continue;
                }
                batch.Add(item);
                if (batch.Count < BatchSize) continue;

                // A full batch waits out a pause before saving, so a paused run writes nothing to
                // the database.
                run.WaitWhileHeld();
                bool ok = Flush(run, batch);
                batch.Clear();
                if (ok) { consecutiveFailures = 0; continue; }
                // One failed batch is forgiven; only a second failure in a row ends the run, and a
                // good batch in between resets the count.
                if (++consecutiveFailures < 2) continue;
                // Two failed batches in a row: the run ends here, the lines saved already
                // stay, and what is left in the queue is discarded.
                EndEarly(run, queue);
                return;
            }
            // The last, partly filled batch also waits out a pause, then is saved even when it
            // holds fewer than the batch size.
            if (batch.Count > 0) { run.WaitWhileHeld(); Flush(run, batch); }
            Finish(run);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Faults.Report(ex, nameof(ProductPictureImportService) + '.' + nameof(WriteLoop));
            // Any unexpected failure in the loop still drains the queue, so no shrink worker stays
            // blocked adding to a full queue.
            EndEarly(run, queue);
        }
    }

    /// <summary>
    /// Takes everything still in the queue until it is closed, so no shrink worker stays
    /// blocked waiting for room once a stop has been asked.
    /// </summary>
    private static void Discard(HandOver queue)
    {
        while (queue.Take(out _)) { }
    }

    /// <summary>Ends the run early: asks the workers to stop, drains the queue and finishes with <see cref="DiskRefusedKey"/> as the failure.</summary>
    private void EndEarly(Run run, HandOver queue)
    {
        run.AskToStop();
        Discard(queue);
        Finish(run, failure: DiskRefusedKey);
    }

    /// <summary>Writes one batch and folds its outcomes into the snapshot. When the batch write fails, every line of the batch is marked not saved and false comes back. The caller decides whether the run ends.</summary>
    private bool Flush(Run run, List<Prepared> batch)
    {
        PreparedProductPicture[] bytes = batch.Select(item => item.Picture!).ToArray();
        IReadOnlyList<PictureAttach> outcomes;
        try
        {
            outcomes = batches.Write(run.ActorUid, registerUid(), bytes);
            // Outcomes are matched to lines by position, so a count that differs cannot be used
            // and is treated as a failed batch.
            if (outcomes.Count != batch.Count)
                throw new InvalidOperationException("The batch writer answered for a different number of pictures than it was given.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Faults.Report(ex, nameof(ProductPictureImportService) + '.' + nameof(Flush));
            lock (gate)
            {
                // A failed batch still counts all its lines as done, so the progress reaches the
                // total and the estimate stays right.
                foreach (Prepared item in batch)
                    run.NotAdded.Add(Row(item.Item, ImportPictureProblem.NotSaved));
                snapshot = snapshot with
                {
                    Done = snapshot.Done + batch.Count,
                    NotAdded = run.NotAdded.View(),
                    Remaining = RemainingOf(run, snapshot.Done + batch.Count, snapshot.Total),
                };
            }
            Raise();
            return false;
        }

        lock (gate)
        {
            int added = 0, intoExisting = 0, kept = 0;
            bool problemsCame = false;
            for (int i = 0; i < batch.Count; i++)
            {
                switch (outcomes[i])
                {
                    case PictureAttach.Attached:
                        added++;
                        if (batch[i].Item.ToExistingProduct) intoExisting++;
                        break;
                    case PictureAttach.KeptOwn:
                        kept++;
                        break;
                    case PictureAttach.ProductMissing:
                        run.NotAdded.Add(Row(batch[i].Item, ImportPictureProblem.ProductRemoved));
                        problemsCame = true;
                        break;
                    default:
                        run.NotAdded.Add(Row(batch[i].Item, ImportPictureProblem.NotSaved));
                        problemsCame = true;
                        break;
                }
            }
            snapshot = snapshot with
            {
                Done = snapshot.Done + batch.Count,
                Added = snapshot.Added + added,
                AddedToExisting = snapshot.AddedToExisting + intoExisting,
                KeptOwn = snapshot.KeptOwn + kept,
                NotAdded = problemsCame ? run.NotAdded.View() : snapshot.NotAdded,
                Remaining = RemainingOf(run, snapshot.Done + batch.Count, snapshot.Total),
            };
        }
        Raise();
        return true;
    }

    private void RecordNotAdded(Run run, ImportPictureItem item, ImportPictureProblem problem)
    {
        lock (gate)
        {
            run.NotAdded.Add(Row(item, problem));
            snapshot = snapshot with
            {
                Done = snapshot.Done + 1,
                NotAdded = run.NotAdded.View(),
                Remaining = RemainingOf(run, snapshot.Done + 1, snapshot.Total),
            };
        }
        Raise();
    }

    /// <summary>
    /// Marks the run over. <paramref name="failure"/> is the resource key of the reason the
    /// run ended early, or empty. The run counts as finished only when every line was done,
    /// there is no failure and no stop was asked; otherwise it is stopped.
    /// </summary>
    private void Finish(Run run, string failure = "")
    {
        lock (gate)
        {
            run.MarkOver();
            // A stop asked after the last line was taken still counts as stopped, even when every
            // line was done.
            bool complete = snapshot.Done >= snapshot.Total && failure.Length == 0 && !run.StopAsked;
            snapshot = snapshot with
            {
                Status = complete ? PictureImportStatus.Finished : PictureImportStatus.Stopped,
                Remaining = null,
                Failure = failure,
            };
        }
        Raise(force: true);
    }

    /// <summary>
    /// The time still to go, estimated from the active time spent per line done so far.
    /// No estimate is given before twenty lines are done, once all are done, or while no
    /// active time has passed.
    /// </summary>
    private static TimeSpan? RemainingOf(Run run, int done, int total)
    {
        // Fewer than twenty lines give too noisy an average; for example 30 of 200 done in 60
        // seconds active gives 2 seconds a line and 340 seconds to go.
        if (done < 20 || done >= total) return null;
        TimeSpan elapsed = run.Active.Elapsed;
        if (elapsed <= TimeSpan.Zero) return null;
        // Divides before multiplying so the ticks cannot overflow on a long run with many lines.
        return TimeSpan.FromTicks(elapsed.Ticks / done * (total - done));
    }

    /// <summary>
    /// Copies only the line, product name and typed path of the item, with the problem found.
    /// </summary>
    private static ImportPictureProblemRow Row(ImportPictureItem item, ImportPictureProblem problem)
        => new(item.Line, item.ProductName, item.TypedPath, problem);

    private void Raise(bool force = false)
    {
        // At most about ten a second unless forced — see the constant.
        long now = Stopwatch.GetTimestamp();
        // Unforced raises closer than the gap are dropped; a forced raise always goes out and
        // resets the gap, so a state change such as pause or finish is never swallowed.
        if (!force && Stopwatch.GetElapsedTime(Volatile.Read(ref lastRaise), now) < MinimumRaiseGap) return;
        Volatile.Write(ref lastRaise, now);

        EventHandler? changed = Changed;
        if (changed is null) return;
        // Each subscriber is called on its own, so one that throws does not keep the ones after it
        // from hearing the change.
        foreach (Delegate subscriber in changed.GetInvocationList())
        {
            try { ((EventHandler)subscriber).Invoke(this, EventArgs.Empty); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failing subscriber must not drag the import down.
                Faults.Report(ex, nameof(ProductPictureImportService) + '.' + nameof(Changed));
            }
        }
    }

    /// <summary>
    /// The append-only log of lines that could not be added. A view copies only the current
    /// count; an element once written is never changed, and growing writes into a new array,
    /// so a view handed out earlier stays valid while the log grows.
    /// </summary>
    private sealed class NotAddedLog
    {
        private ImportPictureProblemRow[] rows = new ImportPictureProblemRow[16];
        private int count;

        internal void Add(ImportPictureProblemRow row)
        {
            // Doubling from 16 keeps appends cheap; earlier views still point at the old array,
            // whose written elements never change.
            if (count == rows.Length) Array.Resize(ref rows, count * 2);
            rows[count++] = row;
        }

        internal Prefix View() => new(rows, count);
    }

    /// <summary>A fixed, read-only prefix of the log's array.</summary>
    private sealed class Prefix : IReadOnlyList<ImportPictureProblemRow>
    {
        private ImportPictureProblemRow[] rows;
        private int count;

        public Prefix(ImportPictureProblemRow[] rows, int count)
        {
            this.rows = rows;
            this.count = count;
        }

        public int Count => count;

        public ImportPictureProblemRow this[int index]
        {
            get
            {
                // The unsigned compare rejects negative indexes and indexes at or past the count
                // in one test.
                if ((uint)index >= (uint)count) throw new ArgumentOutOfRangeException(nameof(index));
                return rows[index];
            }
        }

        public IEnumerator<ImportPictureProblemRow> GetEnumerator()
        {
            for (int index = 0; index < count; index++) yield return rows[index];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed class Run
    {
        internal NotAddedLog NotAdded { get; } = new();
        private int next = -1;
        private bool held;
        private int shrinkers;
        private volatile bool stopAsked;
        private volatile bool over;
        private readonly object holdLock = new();

        internal Run(IReadOnlyList<ImportPictureItem> items, Guid actorUid, int workers,
            IProductPictureRenderer renderer)
        {
            Items = items;
            ActorUid = actorUid;
            Workers = workers;
            Renderer = renderer;
            // Bounded, so prepared pictures cannot pile up in memory.
            Queue = new HandOver(100);
            Active = Stopwatch.StartNew();
        }

        internal IReadOnlyList<ImportPictureItem> Items { get; }
        internal Guid ActorUid { get; }
        internal int Workers { get; }

        /// <summary>The renderer the shrink workers use for this run.</summary>
        internal IProductPictureRenderer Renderer { get; }

        /// <summary>Where the workers hand over to the writer — see <see cref="HandOver"/>.</summary>
        internal HandOver Queue { get; }

        /// <summary>Stopped while the run is held, so the estimate counts only the time spent running.</summary>
        internal Stopwatch Active { get; }
        internal bool StopAsked => stopAsked;
        internal bool IsOver => over;

        /// <summary>Called once, before any worker starts, with the number of shrink workers.</summary>
        internal void Open(int count) => shrinkers = count;

        /// <summary>The index of the next line to work on, claimed one at a time.</summary>
        internal int TakeNext() => Interlocked.Increment(ref next);

        internal void Hold()
        {
            // The stopwatch stops before the hold is set, so the time spent paused never counts
            // toward the estimate.
            Active.Stop();
            lock (holdLock) held = true;
        }

        internal void Release()
        {
            Active.Start();
            lock (holdLock) { held = false; Monitor.PulseAll(holdLock); }
        }

        internal void AskToStop()
        {
            stopAsked = true;
            // Releasing the hold wakes threads waiting in a pause so they can see the stop and
            // end.
            lock (holdLock) { held = false; Monitor.PulseAll(holdLock); }   // no thread is left waiting
        }

        internal void WaitWhileHeld()
        {
            // The loop checks again after every wake, since a pulse may come for a release that
            // another hold undid.
            lock (holdLock) while (held) Monitor.Wait(holdLock);
        }

        internal void MarkOver()
        {
            over = true;
            Active.Stop();
        }

        /// <summary>
        /// Called by each shrink worker as it ends; the last one closes the queue.
        /// </summary>
        internal void ShrinkerDone()
        {
            // Only the worker that brings the count to zero completes the queue, so the writer's
            // take ends after the last picture.
            if (Interlocked.Decrement(ref shrinkers) == 0) Queue.Complete();
        }
    }

    /// <summary>
    /// One line as a shrink worker left it: the prepared picture when it is usable, otherwise
    /// no picture and the problem that stopped it.
    /// </summary>
    private readonly record struct Prepared(
        ImportPictureItem Item, PreparedProductPicture? Picture, ImportPictureProblem Problem)
    {
        internal static Prepared Ready(ImportPictureItem item, PreparedProductPicture picture)
            => new(item, picture, ImportPictureProblem.None);

        internal static Prepared Failed(ImportPictureItem item, ImportPictureProblem problem) => new(item, null, problem);
    }

    /// <summary>
    /// A bounded queue from the shrink workers to the writer, built on a monitor. Once it is
    /// completed, adding does nothing and taking ends when nothing is left.
    /// </summary>
    private sealed class HandOver
    {
        private readonly object sync = new();
        private readonly Queue<Prepared> items = new();
        private readonly int capacity;
        private bool complete;

        public HandOver(int capacity) => this.capacity = capacity;

        /// <summary>Blocks while the queue is full. Does nothing once the queue is completed.</summary>
        internal void Add(Prepared prepared)
        {
            lock (sync)
            {
                while (items.Count >= capacity && !complete) Monitor.Wait(sync);
                if (complete) return;
                items.Enqueue(prepared);
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>Blocks until an item is there; false once the queue is completed and empty.</summary>
        internal bool Take(out Prepared prepared)
        {
            lock (sync)
            {
                while (items.Count == 0 && !complete) Monitor.Wait(sync);
                if (items.Count > 0)
                {
                    prepared = items.Dequeue();
                    Monitor.PulseAll(sync);     // a worker waiting for room can go on
                    return true;
                }

                prepared = default!;
                return false;
            }
        }

        /// <summary>Closes the queue and wakes everyone waiting on it.</summary>
        internal void Complete()
        {
            lock (sync)
            {
                complete = true;
                Monitor.PulseAll(sync);
            }
        }
    }
}
