using TalroVia.Application.Network;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Sync;

/// <summary>
/// When, and only when, a day's cost is folded: only on the coordinator, one pass at a
/// time, after a sweep that applied operations or on a periodic tick.
/// </summary>
public sealed class CostFoldSchedule
{
    private readonly IBranchRole role;
    private readonly ICostFoldRunner runner;

    /// <summary>
    /// Zero when idle, one while a pass runs; FoldAsync claims it by compare-exchange and always
    /// clears it in its finally.
    /// </summary>
    private int folding;
    /// <summary>
    /// Never changed after construction, and not range-checked here: zero or a negative count
    /// reaches the runner as given.
    /// </summary>
    private int daysPerPass;

    /// <param name="daysPerPass">
    /// Handed to the runner unchanged.
    /// </param>
    public CostFoldSchedule(IBranchRole role, ICostFoldRunner runner, int daysPerPass = 7)
    {
        this.role = role ?? throw new ArgumentNullException(nameof(role));
        this.runner = runner ?? throw new ArgumentNullException(nameof(runner));
        this.daysPerPass = daysPerPass;
    }

    /// <summary>
    /// The interval at which the periodic tick runs <see cref="RunIfDueAsync"/>.
    /// </summary>
    public static readonly TimeSpan LocalTickInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// After a sweep merged operations. Nothing arrived, nothing to do.
    /// </summary>
    public async Task<CostFoldSweep> AfterSweepAsync(
        int operationsApplied,
        CancellationToken cancellationToken = default)
    {
        // Zero or a negative count both mean the sweep brought nothing, so no pass is attempted
        // and the role is not even queried.
        if (operationsApplied <= 0)
        {
            return CostFoldSweep.Skipped(CostFoldSkip.NothingArrived);
        }

        return await FoldAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one fold pass; the step the periodic tick calls.
    /// </summary>
    public async Task<CostFoldSweep> RunIfDueAsync(CancellationToken cancellationToken = default)
        => await FoldAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Schedules <see cref="RunIfDueAsync"/> every <see cref="LocalTickInterval"/>.
    /// One tick is one pass of at most the configured number of days.
    /// </summary>
    public IAsyncDisposable Start(IScheduler scheduler, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        return scheduler.SchedulePeriodic(
            LocalTickInterval,
            async token => await RunIfDueAsync(token).ConfigureAwait(false),
            cancellationToken);
    }

    private async Task<CostFoldSweep> FoldAsync(CancellationToken cancellationToken)
    {
        // A tick and a sweep can overlap; only the caller that moves the flag from zero to one
        // folds, and the other returns at once instead of waiting.
        if (Interlocked.CompareExchange(ref folding, 1, 0) != 0)
        {
            return CostFoldSweep.Skipped(CostFoldSkip.AlreadyRunning);
        }

        try
        {
            // The role is asked on every pass rather than cached, so a branch that stops
            // coordinating stops folding on its next pass.
            if (await role.CurrentAsync(cancellationToken).ConfigureAwait(false)
                != BranchRole.Coordinator)
            {
                return CostFoldSweep.Skipped(CostFoldSkip.NotTheCoordinator);
            }

            // The runner's per-day outcomes become Days; a skipped pass instead carries an empty
            // list, never null.
            var skipped = await runner.FoldPendingAsync(daysPerPass, cancellationToken)
                .ConfigureAwait(false);

            return new CostFoldSweep(CostFoldSkip.None, skipped);
        }
        finally
        {
            // Released even when the role query or the runner throws or is cancelled, so a failed
            // pass cannot block every later one.
            Volatile.Write(ref folding, 0);
        }
    }

}

/// <summary>
/// One folder pass's outcome, on one in-process schedule — never process-wide state.
/// </summary>
public readonly record struct CostFoldSweep(
    CostFoldSkip Skip,
    IReadOnlyList<CostFoldDayOutcome> Days)
{
    /// <summary>A pass that did no work, and why.</summary>
    public static CostFoldSweep Skipped(CostFoldSkip skip) => new(skip, []);
}

/// <summary>
/// One day the fold pass handled.
/// </summary>
/// <param name="BusinessDay">The business day.</param>
/// <param name="Posted">
/// Whether the folder posted anything for the day this pass.
/// </param>
/// <param name="DeltaScaledUnits">
/// The signed value, in scaled units, posted for the day.
/// </param>
/// <param name="UncostedMovements">How many movements of the day are still uncosted.</param>
/// <param name="AwaitingTerminals">
/// The terminals the day is still waiting for.
/// </param>
public readonly record struct CostFoldDayOutcome(int BusinessDay, bool Posted,
    long DeltaScaledUnits, int UncostedMovements, string AwaitingTerminals);
