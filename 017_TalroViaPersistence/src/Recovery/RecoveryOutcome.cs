using TalroVia.Core.Idempotency;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// The figures startup restored from the register's counter: the in-progress sale and the
/// held orders that would otherwise be silently lost. They reach the cashier through <see cref="RecoverySummary"/>; nothing synchronised ever carries a
/// count, so recovery restores nothing that would have to travel.
/// </summary>
public readonly record struct RestoredCounter(
    int? CartLineCount,
    bool CartDiscarded,
    int HeldOrderCount,
    int ClaimedHeldOrders)
{
    /// <summary>True when the counter held something to tell the cashier about: a sale in progress, a discarded one, or held orders.</summary>
    public bool Restored =>
        CartDiscarded || HeldOrderCount > 0 || CartLineCount is > 0;

    /// <summary>The counter when there was nothing to restore.</summary>
    public static RestoredCounter Nothing { get; } = new(CartLineCount: null, CartDiscarded: false, 0, 0);
}

/// <summary>
/// The cash session recovery reopened. Cash is counted, never reconciled; what recovery
/// decides is where the session things stood, so the cashier is not made to open a session the counter
/// says is closed. Carried beside the summary the same way, and for the same reason.
/// </summary>
public sealed record RestoredSession(
    Guid Uid,
    DateTimeOffset OpenedAtEffectiveUtc,
    int SaleCount,
    int CashMovementCount);

/// <summary>
/// Everything one run of <see cref="StartupRecovery"/> produced: the phase-by-phase trace, every operation
/// it classified, and the summary the UI is handed.
/// </summary>
/// <remarks>
/// <para>
/// The phase trace is what exercises reusability: the specification is run whole once per
/// interrupted operation, and each run contributes its five coverage phases bound to that operation, with
/// the bootstrap phases by the operations they served. <see cref="Phases"/> is that list, in order, and it
/// is the acceptance an implementation is judged by — not the final state alone, though that is checked as
/// well. Every error a phase returned is classified by <see cref="StartupErrorKind"/>; a value there that
/// belongs to no class stops recovery rather than defaulting to tolerance.
/// </para>
/// <para>
/// <see cref="Summary"/> states nothing a later phase tells it:
/// <c>PrintReconciliation</c> decides whether a sale is shown as completed, and
/// <c>OperationIntegrityVerification</c> decides whether an applied publisher is recorded within the three
/// documents of one finalisation, so the classification names no counterpart and says nothing about either.
/// The work it defers is named instead — <c>FullLogicalVerification</c> and <c>DeepSkuVerification</c> (the
/// latter no longer of the essential specification, retained as the lightweight check startup prescribes)
/// plus <c>AssumedIsolationRepublication</c> (the cessation decision lives outside startup core). Nothing
/// there is indexed as confirmed, so claiming their absence or effect would be false.
/// </para>
/// <para>
/// <see cref="Operations"/> is complete: every pending operation is classified before anything is reverted,
/// because the completed set is what stops verification treating recovery's own work as
/// corruption.
/// </para>
/// </remarks>
public sealed record StartupRecoveryResult(
    ShutdownKind PreviousShutdown,
    IReadOnlyList<RecoveryPhaseOutcome> Phases,
    IReadOnlyList<ClassifiedOperation> Operations,
    RecoverySummary Summary)
{
    /// <summary>The sum of every phase's own measured duration: what startup cost, in the only form the specification allows.</summary>
    public TimeSpan Elapsed
    {
        // Recomputed on every read from Phases rather than cached, so it always matches the trace
        // the record holds.
        get
        {
            // The total is the plain sum of each phase's own duration, so a phase run once per
            // interrupted operation is counted once per run; phases that overlap would be counted
            // twice, and an empty trace gives zero.
            var total = TimeSpan.Zero;
            foreach (var outcome in Phases)
            {
                // TimeSpan addition throws OverflowException if the sum exceeds TimeSpan.MaxValue
                // rather than wrapping.
                total += outcome.Elapsed;
            }

            return total;
        }
    }
}
