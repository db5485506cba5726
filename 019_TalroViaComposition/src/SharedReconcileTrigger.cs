using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Sync;

namespace TalroVia.Composition;

/// <summary>The decision the cycle delegates: when to run the reconcile pass,
/// once this till has joined a shared dataset and since it last did.</summary>
/// <remarks>
/// <para>A pass that is refused or fails does not move the cadence, so the
/// cycle's own retry brings it round again; the trigger reports
/// <see cref="Unresolved"/> rather than running a second retry loop.</para>
/// </remarks>
[EditionFeature(Feature.Network)]
public sealed class SharedReconcileTrigger : ISharedDatasetConflicts
{
    /// <summary>How long between dependency retries when documents are still
    /// held waiting on the directory.</summary>
    public static readonly TimeSpan DependencyInterval = TimeSpan.FromSeconds(60);

    /// <summary>The directory-only scope of the dependency pass.</summary>
    private static readonly SharedEntityKind[] DirectoryKinds =
        [SharedEntityKind.MoneyDirectory];

    /// <summary>
    /// Called with a null scope for a full pass, or with a kind list to limit the pass to those
    /// kinds.
    /// </summary>
    private readonly Func<SharedReconcileReason, IReadOnlyCollection<SharedEntityKind>?,
        CancellationToken, Task<SharedReconcileOutcome>> reconcile;
    private readonly IClock clock;
    private readonly TimeSpan interval;
    private readonly Func<SharedRefusal, bool>? isDecided;
    private readonly Action? afterReachedPeer;
    private readonly ILog? log;

    /// <summary>
    /// Set only by an unscoped pass that was not refused; null until then, so the interval check
    /// cannot fire before the first success.
    /// </summary>
    private DateTimeOffset? lastAt;
    private DateTimeOffset? lastDependencyAt;
    private bool joined;
    /// <summary>
    /// Replaced, never merged, by each unrefused pass, scoped or not, so a directory refusal that
    /// clears drops out here.
    /// </summary>
    private IReadOnlyList<SharedRefusal> directoryRefused = Array.Empty<SharedRefusal>();

    /// <param name="reconcile">The sweep's single entry point, optionally
    /// scoped to some entity kinds.</param>
    /// <param name="isDecided">Whether a refusal has already been answered by
    /// the user, so <see cref="Unresolved"/> leaves it out. Optional: without
    /// it every refusal is shown.</param>
    /// <param name="afterReachedPeer">Runs once a sweep reached a peer,
    /// whatever the pass did.</param>
    public SharedReconcileTrigger(
        Func<SharedReconcileReason, IReadOnlyCollection<SharedEntityKind>?, CancellationToken, Task<SharedReconcileOutcome>> reconcile,
        IClock clock,
        TimeSpan interval,
        Func<SharedRefusal, bool>? isDecided = null,
        Action? afterReachedPeer = null,
        ILog? log = null)
    {
        ArgumentNullException.ThrowIfNull(reconcile);
        ArgumentNullException.ThrowIfNull(clock);
        this.reconcile = reconcile;
        this.clock = clock;
        this.interval = interval;
        this.isDecided = isDecided;
        this.afterReachedPeer = afterReachedPeer;
        this.log = log;
    }

    /// <summary>The most recent unscoped pass's outcome, or null before any
    /// has run.</summary>
    public SharedReconcileOutcome? Last { get; private set; }

    /// <summary>How many passes have run, scoped or not.</summary>
    public int Passes { get; private set; }

    /// <summary>The shared refusals not yet decided: those of the last pass
    /// other than the directory's, plus the directory's own.</summary>
    public IReadOnlyList<SharedRefusal> Unresolved()
    {
        var decided = isDecided;
        // Directory refusals come only from directoryRefused, so one left in Last after a later
        // scoped pass cannot appear twice.
        IReadOnlyList<SharedRefusal> broad = Last?.Refused is { } heard
            ? [.. heard.Where(each => each.Kind != SharedEntityKind.MoneyDirectory)]
            : Array.Empty<SharedRefusal>();
        IReadOnlyList<SharedRefusal> all1 = [.. broad, .. directoryRefused];
        // A null isDecided returns the list as is; otherwise the filter runs on every call, so a
        // decision the user just made is honoured at once.
        return decided is null ? all1
            : all1.Where(each => !decided(each)).ToList();
    }

    /// <summary>The call the cycle makes after a sweep. When a peer was
    /// reached it runs the first pass for a till not yet joined, then one each
    /// time the interval has passed since the last successful pass.</summary>
    public Task<SharedReconcileOutcome?> AfterSweepAsync(bool reachedAPeer, CancellationToken cancellationToken) =>
        AfterSweepAsync(reachedAPeer, documentsHeld: false, cancellationToken);

    public async Task<SharedReconcileOutcome?> AfterSweepAsync(
        bool reachedAPeer, bool documentsHeld, CancellationToken cancellationToken)
    {
        if (!reachedAPeer)
        {
            return null;
        }
        // The finally block runs afterReachedPeer even when the pass throws or is cancelled.
        try { return await DueAfterSweepAsync(documentsHeld, cancellationToken)
            .ConfigureAwait(false); }
        finally
        {
            // A failing callback is logged and swallowed so it cannot replace the pass's own
            // result or exception; out-of-memory still propagates.
            try { afterReachedPeer?.Invoke(); }
            catch (Exception attention) when (attention is not OutOfMemoryException)
            {
                log?.Write(LogLevel.Warning, "sync.shared", "after_reached_peer_failed",
                    LogField.Text("error", attention.GetType().Name),
                    LogField.Text("reason", attention.Message));
            }
        }
    }

    private async Task<SharedReconcileOutcome?> DueAfterSweepAsync(
        bool documentsRemainDependent, CancellationToken cancellationToken)
    {
        // Before joining, every sweep is due as Join; after joining, a pass is due once
        // clock.Effective minus lastAt reaches interval, e.g. interval 15 min and last at 10:00
        // gives due from 10:15.
        SharedReconcileReason? due = joined
            ? lastAt is { } last && clock.Effective - last >= interval
                ? SharedReconcileReason.Nightly
                : null
            : SharedReconcileReason.Join;
        if (due is { } reason)
        {
            return await ReconcileAsync(reason, cancellationToken).ConfigureAwait(false);
        }
        // Only checked when no full pass was due, and at most once per DependencyInterval: with 60
        // s, a retry at 10:00:00 blocks the next until 10:01:00.
        if (documentsRemainDependent &&
            (lastDependencyAt is not { } dependency ||
             clock.Effective - dependency >= DependencyInterval))
        {
            // Stamped before the pass runs, so a failed or refused retry still waits the full 60
            // s.
            lastDependencyAt = clock.Effective;
            return await ReconcileAsync(
                SharedReconcileReason.DependencyMissing,
                only: DirectoryKinds,
                cancellationToken).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>Runs one pass now, whatever the cadence says, and remembers
    /// the answer.</summary>
    public Task<SharedReconcileOutcome> ReconcileAsync(SharedReconcileReason reason, CancellationToken cancellationToken) =>
        ReconcileAsync(reason, only: null, cancellationToken);

    public async Task<SharedReconcileOutcome> ReconcileAsync(
        SharedReconcileReason reason, IReadOnlyCollection<SharedEntityKind>? only,
        CancellationToken cancellationToken)
    {
        SharedReconcileOutcome outcome = await reconcile(reason, only, cancellationToken).ConfigureAwait(false);
        // A scoped pass never touches Last, joined or lastAt, so it cannot stand in for the
        // cadence's full pass.
        if (only is not null)
        {
            if (outcome.Refusal == ReplicationRefusalReason.None)
            {
                directoryRefused = outcome.Refused.Where(
                    each => each.Kind == SharedEntityKind.MoneyDirectory).ToList();
            }
            Passes++;
            return outcome;
        }
        // Only a pass that was not refused moves the cadence. A refusal keeps
        // the interval owed, so the next sweep tries again.
        if (outcome.Refusal == ReplicationRefusalReason.None)
        {
            joined = true;
            lastAt = clock.Effective;
            directoryRefused = outcome.Refused
                .Where(each => each.Kind == SharedEntityKind.MoneyDirectory).ToList();
        }
        // Last is set even for a refused pass, so Unresolved reflects the latest attempt.
        Last = outcome;
        Passes++;
        return outcome;
    }
}
