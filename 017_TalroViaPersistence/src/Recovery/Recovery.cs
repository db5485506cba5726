using TalroVia.Core.Capabilities;

namespace TalroVia.Persistence.Recovery;

public sealed record RecoveryPhaseOutcome(
    RecoveryPhase Phase,
    TimeSpan Elapsed,
    bool Unimplemented)
{
    // Which band it ran in. Derived rather than carried, so an outcome cannot claim the wrong band.
    public RecoveryPhaseBand Band => RecoveryPhases.BandOf(Phase);
}

// The phase order recovery requires.
//
// Two bands, in this order: startup recovery must complete before the first operation is accepted,
// and background recovery covers what can wait until input is already
// available. Which phases belong to which band is decided here, once, rather than re-derived at each
// call site.
public static class RecoveryPhases
{
    // The startup band, in its fixed order. Every phase here must complete before
    // input is accepted.
    //
    // OpenDatastore and AssertPragmas are recorded even though the open already ran at construction:
    // omitting them would make the boundary lie about what was requested, and the rehearsal's ordering
    // assertions depend on the full set appearing on every path.
    public static readonly IReadOnlyList<RecoveryPhase> Startup =
    [
        RecoveryPhase.OpenDatastore,
        RecoveryPhase.AssertPragmas,
        RecoveryPhase.ClassifyOperations,
        RecoveryPhase.RestoreCartAndHeldOrders,
        RecoveryPhase.RestoreRegisterSession,
        RecoveryPhase.ReconcileReceipts,
        RecoveryPhase.PresentSummary,
    ];

    // Run after input-ready, and never blocking it.
    public static readonly IReadOnlyList<RecoveryPhase> Background =
    [
        RecoveryPhase.VerifyAuditChain,
        RecoveryPhase.ReconcilePositions,
        RecoveryPhase.CheckIntegrity,
    ];

    public static RecoveryPhaseBand BandOf(RecoveryPhase phase)
    {
        // Startup is checked first, so a phase listed in both bands would be reported as Startup.
        if (Startup.Contains(phase))
        {
            return RecoveryPhaseBand.Startup;
        }

        if (Background.Contains(phase))
        {
            return RecoveryPhaseBand.Background;
        }

        // Also reached by any enum value cast from an undefined integer, since neither list
        // contains it.
        throw new ArgumentOutOfRangeException(nameof(phase), phase,
            "This phase is in neither band. Add it to RecoveryPhases.Startup or RecoveryPhases.Background — "
            + "the pass must not guess which side of input-ready it belongs on.");
    }
}
