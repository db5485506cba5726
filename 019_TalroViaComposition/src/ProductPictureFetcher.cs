using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Sync;

namespace TalroVia.Composition;

/// <summary>
/// Asks the Master for the picture bytes a client's catalogue still lacks.
/// </summary>
/// <remarks>
/// The second leg of the pull chain, and the reason it reconciles instead of copying in
/// document order: most of a range names pictures this dataset already holds, so nearly
/// all of the work is the answer, not the transfer. Every object still lacking one is
/// asked for through <see cref="IProdSync.ReconcileSharedAsync"/>, which names them 256
/// at a time and downloads only what the Master says is missing.
/// </remarks>
/// <remarks>
/// Lives in composition for the same reason everything else here does: it is the only
/// place that may see <c>ProdSync</c> and the read model it shows in the same breath.
/// </remarks>
/// <remarks>
/// Why it cannot ride the document pull. The chain already walks the catalogue, and a
/// picture's size is not this payload's business – but the pull paces by committing the
/// range it just stored before it asks for more, and a range is committed only when every
/// line applied. One 20 MB image is that line, so the better part of a thousand pictures
/// would hold the catalogue back behind bytes it does not need. Pictures follow it in the
/// same drain instead.
/// </remarks>
[EditionFeature(Feature.NetworkCoordination)]
public sealed class ProductPictureFetcher : IProductPictureProgress, IDisposable
{
    public const string LogArea = "sync.pictures";

    /// <summary>
    /// How long a finished fetch waits before it looks again, when nothing else has woken it.
    /// </summary>
    /// <remarks>
    /// The floor on how long a front desk waits for a picture after the Master's bytes arrive,
    /// because the fetch is looking for the listener rather than being told of it.
    /// </remarks>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long a fetch that moved nothing waits before it asks the Master again for the same
    /// objects.
    /// </summary>
    /// <remarks>
    /// Without holding off, any fetch that ends without finishing – the answer was declined, or
    /// its bytes were wrong for the address that named them – has the rest of <see cref="CheckInterval"/>
    /// before it goes round again. That interval rides behind every range before it, so a fetch
    /// that abandoned its first page robbed the catalogue of its own pace: it could neither commit
    /// nor hold off while it spent its whole window re-asking one answer that was not coming, and
    /// waiting out <see cref="CheckInterval"/>, the ceiling above which no interval from the receipt
    /// of a file to a picture on a screen is intended to be, left it unread. Stalled work retries on
    /// its own clock, so a hold-off from the same interval is no clamp at all.
    /// </remarks>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// How long the fetch pauses between objects, so that the sale last queued can always be
    /// uploaded.
    /// </summary>
    /// <remarks>
    /// A second and a half per 256 objects was legible in the all-flows loadtest's portal timings
    /// as a p95 the gate could never reach. A fraction of a second is what the field
    /// asked for: it still yields to a queued upload, and a thousand-product catalogue still takes
    /// a while – so the pause earns its keep over bytes a desk may be waiting on, unlike the pause
    /// between whole ranges, which earns nothing while it holds the catalogue back.
    /// </remarks>
    public static readonly TimeSpan DefaultPace = TimeSpan.FromMilliseconds(250);

    private readonly Func<CancellationToken, Task<bool>> isClient;
    private readonly Func<ProductPictureCount> count;
    private readonly Func<Func<CancellationToken, Task>?, CancellationToken, Task<SharedReconcileOutcome>> fetch;
    private readonly IClock clock;
    private readonly IScheduler scheduler;
    private readonly ILog log;
    private readonly TimeSpan pace;
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();

    private bool running;
    private bool disposed;
    private CancellationTokenSource? current;
    private DateTimeOffset? lastCheckAt;
    private DateTimeOffset? backedOffAt;
    private int backedOffMissing;

    /// <param name="isClient">
    /// Whether this workstation is a client – re-checked at the start of every cycle because the
    /// posture is configuration and an administrator may have changed it ahead of a run someone
    /// queued.
    /// </param>
    /// <param name="count"><see cref="ProductPictureCount"/>, read on the caller's context.</param>
    /// <param name="fetch">
    /// <see cref="IProdSync.ReconcileSharedAsync"/>, connected once the Master is reached.
    /// </param>
    /// <param name="clock">The clock the at-most-one-check-per-interval rule is judged by.</param>
    /// <param name="scheduler">Runs the pass and owns the pacing delay.</param>
    /// <param name="log">The activity log; a failure writes a line and never propagates.</param>
    /// <param name="pace">Between objects; <see langword="null"/> uses <see cref="DefaultPace"/>.</param>
    /// <exception cref="ArgumentNullException">A required argument is <see langword="null"/>.</exception>
    public ProductPictureFetcher(
        Func<CancellationToken, Task<bool>> isClient,
        Func<ProductPictureCount> count,
        Func<Func<CancellationToken, Task>?, CancellationToken, Task<SharedReconcileOutcome>> fetch,
        IClock clock,
        IScheduler scheduler,
        ILog log,
        TimeSpan? pace = null)
    {
        ArgumentNullException.ThrowIfNull(isClient);
        ArgumentNullException.ThrowIfNull(count);
        ArgumentNullException.ThrowIfNull(fetch);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(log);

        this.isClient = isClient;
        this.count = count;
        this.fetch = fetch;
        this.clock = clock;
        this.scheduler = scheduler;
        this.log = log;
        this.pace = pace ?? DefaultPace;
    }

    /// <summary>
    /// <see langword="true"/> while a pass is underway.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (gate)
            {
                return this.running;
            }
        }
    }

    /// <summary>
    /// Looks for anything missing and fetches it, when nobody has in the last <see cref="CheckInterval"/>.
    /// Returns at once; the pass is drained by the scheduler, off the cycle and off every
    /// command the front desk speaks.
    /// </summary>
    public void Poke()
    {
        CancellationToken token;
        lock (this.gate)
        {
            if (this.disposed || this.running)
            {
                return;
            }

            var now = this.clock.Effective;
            // At most one check per CheckInterval: a Poke within five minutes of the last accepted
            // one is ignored, and a clock that stepped backwards never counts as within.
            if (Within(this.lastCheckAt, now, CheckInterval))
            {
                return;
            }

            // Stamped and marked running under the lock before scheduling, so a second Poke racing
            // this one sees running and returns instead of starting a duplicate pass.
            this.lastCheckAt = now;
            this.running = true;
            // Linked to the lifetime source so that either Cancel (this pass only) or Dispose
            // (every pass) stops the token handed to the scheduler.
            this.current = CancellationTokenSource.CreateLinkedTokenSource(this.lifetime.Token);
            token = this.current.Token;
        }

        try
        {
            // The scheduler call gets CancellationToken.None; the pass observes only its own
            // linked token, so the scheduling itself is never the thing cancelled.
            this.scheduler.Run(_ => this.RunAsync(token), CancellationToken.None);
        }
        catch (Exception demo) when (demo is not OperationCanceledException)
        {
            // If the scheduler refuses the work, RunAsync never reaches its finally, so running
            // must be cleared here or every later Poke would return at once.
            this.Finish();
            this.log.Write(LogLevel.Warning, LogArea, "pictures_start_failed", LogField.Text("error", demo.GetType().Name));
        }
    }

    /// <summary>
    /// Stops a pass in flight without disposing the fetcher. Asked for at shutdown, where the
    /// answer matters and the next run matters more: a pass still paging when the process begins
    /// to close would not notice, and would be interrupted badly the moment the database closed
    /// under it.
    /// </summary>
    public void Cancel()
    {
        lock (this.gate)
        {
            this.current?.Cancel();
            // What stopped was never judged; it is asked again at the next start.
            this.lastCheckAt = null;
            this.backedOffAt = null;
        }
    }

    /// <summary>
    /// How far along the catalogue's pictures are, read now. The window holds a portal client in
    /// <see cref="ProductPictureState.Arriving"/> until something has been fetched – a screen that
    /// shows products while bytes arrive is the state a waiting desk learns to recognise – and
    /// <see cref="ProductPictureState.NotOnMainComputer"/> once a fetch that reached the Master moved
    /// nothing and is holding off.
    /// </summary>
    public ProductPictureProgress Read()
    {
        var counted = this.count();
        // NoPictures when nothing is counted, AllHeld when none is missing, NotOnMainComputer only while the
        // back-off holds for this exact missing count, otherwise Arriving.
        var state = counted.Total == 0
            ? ProductPictureState.NoPictures
            : counted.Missing == 0
                ? ProductPictureState.AllHeld
                : this.IsBackedOff(counted.Missing)
                    ? ProductPictureState.NotOnMainComputer
                    : ProductPictureState.Arriving;
        return new ProductPictureProgress(state, counted.Total, counted.Held);
    }

    /// <summary>
    /// Runs one cycle: while the catalogue lacks a picture, fetch what is missing, until the Master
    /// has nothing more to say. Public for the same reason as
    /// <see cref="SaleReplicationService.RunAsync"/>: a deterministic drain outside the scheduling
    /// primitive and PLoop.
    /// </summary>
    /// <remarks>
    /// At most one fetch per cycle. The answer is bounded at 256 objects, so one fetch is
    /// the reconciliation itself, and the pacing stops on the first answer that moved nothing. A
    /// catalogue over 256 products is many answers, and the loop does not turn the transfer into
    /// something it is not: the first answer that writes no picture – declined, or rebased past
    /// work that was asked for – ends the cycle, and the hour-long hold-off that follows is what
    /// keeps it from spinning.
    /// </remarks>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Re-asked every run; a workstation that is no longer a client ends the pass with no
            // count, fetch or log.
            if (!await this.isClient(cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            var before = this.count();
            if (before.Missing == 0)
            {
                // Someone signed in, or was given, while the last pass had not yet come round
                // again: what the back-off remembered no longer stands.
                this.ClearBackOff();
                return;
            }

            // Already asked for this count and brought nothing. The Master's still offline, his
            // answer still stands against this PC, or these products' bytes were stale once
            // already and have not come fresh since.
            if (this.IsBackedOff(before.Missing))
            {
                return;
            }

            this.log.Write(
                LogLevel.Information,
                LogArea,
                "pictures_fetch_started",
                LogField.Number("missing", before.Missing),
                LogField.Number("total", before.Total));

            SharedReconcileOutcome? outcome = null;
            try
            {
                // Every object is named, each once: the reconciliation of record,
                // whose answer is the objects the Master holds that a client lacks or holds token
                // short. A picture is not the value of any row – a record the client holds
                // whose picture never arrived is precisely the object to ask for – so nothing else
                // here can say what is missing.
                //
                // It cannot be paced from here the way the pull is paced: the declared work
                // is 256 objects, so there are no answers to wait between. The pace is bought inside
                // the scan instead – <see cref="SharedReconcileOptions.AfterPage"/> waits between the
                // 256-object answers the Master pages through, so one request steps down a
                // catalogue of any size instead of answering as one page for all of it, and a
                // 65,536-object trailer yields to a queued upload.
                outcome = await this.fetch(this.AfterPageAsync, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the outer handler treats it as shutdown rather than
                // logging it as a failed fetch.
                throw;
            }
            catch (Exception stale)
            {
                this.log.Write(
                    LogLevel.Warning,
                    LogArea,
                    "pictures_fetch_failed",
                    LogField.Text("error", stale.GetType().Name),
                    LogField.Text("reason", stale.Message));
            }

            var after = this.count();
            // A fetch that threw leaves outcome null, so written is zero and only the recount
            // decides whether anything moved.
            var written = outcome?.Applied ?? 0;

            if (outcome is not null && outcome.Refused is { Count: > 0 })
            {
                // Said, not hidden: a named object the Master holds but whose address it no longer
                // matches. Left in the answer, the next pass names it again and asks for
                // bytes the Master does not have – a rebase before the first objects exist.
                this.log.Write(
                    LogLevel.Warning,
                    LogArea,
                    "pictures_fetch_refused",
                    LogField.Number("refused", outcome.Refused.Count),
                    LogField.Number("content_mismatch", outcome.Refused.Count(each => each.Reason == SharedRefusalReason.ContentMismatch)));
            }

            // Either signal counts as progress: objects the fetch reports applied, or a drop in
            // the recount between the two reads.
            if (written > 0 || after.Missing < before.Missing)
            {
                // Something moved, so a front desk is that much closer: look again next cycle,
                // at once if one is draining now.
                this.ClearBackOff();
                this.log.Write(
                    LogLevel.Information,
                    LogArea,
                    "pictures_fetch_finished",
                    LogField.Number("missing", after.Missing),
                    LogField.Number("written", written),
                    LogField.Number("fetched", Math.Max(0, before.Missing - after.Missing)));
                return;
            }

            // Said for bytes that did not verify as themselves, and for bytes this build
            // cannot decode – a format it accepts no more than the Master's own upload gate did.
            // The same count comes back next cycle and nothing has moved: without
            // holding off here, that re-download is the entire cost of a product nobody will
            // photograph.
            if (outcome is not null && outcome.Reached)
            {
                if (outcome.Refusal != ReplicationRefusalReason.None)
                {
                    // Declined, not unreachable. This is also the successful bookkeeping path, so
                    // Master overload is visible only when a persisted drain answered with a code.
                    this.log.Write(
                        LogLevel.Warning,
                        LogArea,
                        "pictures_fetch_declined",
                        LogField.Text("refusal", outcome.Refusal.ToString()),
                        LogField.Number("missing", after.Missing));
                    // A declined answer stamps the back-off like any other that moved nothing, so
                    // it is held off for an hour rather than asked again at the next check.
                    lock (this.gate)
                    {
                        this.backedOffAt = this.clock.Effective;
                        this.backedOffMissing = after.Missing;
                    }

                    return;
                }

                lock (this.gate)
                {
                    // Stamp and count are written together under the lock, so IsBackedOff never
                    // sees a new time with an old count.
                    this.backedOffAt = this.clock.Effective;
                    this.backedOffMissing = after.Missing;
                }

                this.log.Write(
                    LogLevel.Information,
                    LogArea,
                    "pictures_fetch_no_progress",
                    LogField.Number("missing", after.Missing));
            }
        }
        catch (OperationCanceledException)
        {
            // Shut down.
        }
        catch (Exception demo)
        {
            // A background refresh: the window stays up and the next cycle tries again.
            this.log.Write(LogLevel.Warning, LogArea, "pictures_check_failed", LogField.Text("error", demo.GetType().Name));
        }
        finally
        {
            // Always reached, cancelled or failed, so running drops and the next Poke may start a
            // pass.
            this.Finish();
        }
    }

    /// <summary>
    /// Frees the coalescing lock without owning the database.
    /// </summary>
    /// <remarks>
    /// A fetcher compared by reference, so the component near the database must outlive any window
    /// using the view while it is disposing. Cancellation gives the caller a stopping point and
    /// does not retarget the companion service.
    /// </remarks>
    public void Dispose()
    {
        lock (this.gate)
        {
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;
        }

        // Cancelling the lifetime reaches any pass in flight through its linked source; the flag
        // is set first so no Poke can create a new linked source from the disposed lifetime.
        this.lifetime.Cancel();
        this.lifetime.Dispose();
    }

    private Task AfterPageAsync(CancellationToken cancellationToken)
    {
        return this.scheduler.Delay(this.pace, cancellationToken);
    }

    private void Finish()
    {
        lock (this.gate)
        {
            this.running = false;
            this.current?.Dispose();
            this.current = null;
        }
    }

    private void ClearBackOff()
    {
        lock (this.gate)
        {
            this.backedOffAt = null;
        }
    }

    private bool IsBackedOff(int missing)
    {
        lock (this.gate)
        {
            // Both must hold: the count matches the one stamped and less than RetryInterval has
            // passed since the stamp.
            return this.backedOffMissing == missing && Within(this.backedOffAt, this.clock.Effective, RetryInterval);
        }
    }

    private static bool Within(DateTimeOffset? stamp, DateTimeOffset now, TimeSpan interval)
    {
        // A stamp in the future, as after a clock change, is treated as not within, so a backwards
        // clock cannot hold the fetch off indefinitely.
        return stamp.HasValue && now >= stamp.Value && now - stamp.Value < interval;
    }
}
