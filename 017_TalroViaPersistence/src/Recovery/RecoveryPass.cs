using TalroVia.Core.Capabilities;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Recovery;

// The whole of recovery, in the order it must run.
//
// This class submits work to the writer and so takes its dependency; the order of the phases is carried
// by RecoveryPhases and is what its tests pin.

public sealed class RecoveryPass
{
    /// <summary>
    /// All work goes through this writer's Submit, so every phase's reads and writes run on its
    /// connection in submission order.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly IMonotonicTime monotonic;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    private readonly RecoveryActor actor;
    private readonly string? integrityDatastorePath;

    private RecoverySummary? summary;
    private RestoredSession? session;
    // The instant the abandoned register session opened, for bounding the unprinted-sale scan. Supplied
    // by whoever knows it; unknown means the scan decides by duplicate-detection alone.
    private DateTimeOffset? interruptedSessionOpenedAtUtc;
    // The classified operations of the open pass. Empty until the pass has run.
    private IReadOnlyList<ClassifiedOperation> operations = [];
    // The sales the unclean-shutdown scan found committed but never receipted.
    private UnprintedSaleScanResult unprinted = UnprintedSaleScanResult.Empty;
    private RestoredCounter counter = RestoredCounter.Nothing;
    private readonly List<IntegrityFinding> findings = [];

    /// <summary>
    /// Only the integrity path may be null; every other dependency is checked here so a pass cannot
    /// fail halfway for want of one.
    /// </summary>
    public RecoveryPass(DatastoreWriter writer,
        IMonotonicTime monotonic,
        IClock clock,
        IIdGenerator ids,
        RecoveryActor actor,
        string? integrityDatastorePath = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(monotonic);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(actor);

        this.writer = writer;
        this.monotonic = monotonic;
        this.clock = clock;
        this.ids = ids;
        this.actor = actor;

        // Null means the datastore is behind a seam no background phase can reach, so
        // each integrity phase records NotImplemented rather than reading a file it does not have. A deep
        // corruption scan cannot belong here: background recovery is bounded to 30 s.
        this.integrityDatastorePath = integrityDatastorePath;
    }

    // Whether the startup phases are required to complete before input.
    public static bool Required(ShutdownKind previousShutdown) => previousShutdown switch
    {
        ShutdownKind.Unclean => true,
        ShutdownKind.Clean => false,
        ShutdownKind.FirstRun => false,
        _ => throw new ArgumentOutOfRangeException(nameof(previousShutdown), previousShutdown,
            "No recovery decision is defined for this shutdown kind."),
    };

    // The full pass, in order. Startup-band phases must complete before input is accepted; the outcome
    // says so.
    public async Task<StartupRecoveryResult> RunStartupAsync(ShutdownKind previousShutdown,
        DateTimeOffset? interruptedSessionOpenedAtUtc = null,
        CancellationToken cancellationToken = default)
    {
        // Every per-pass field is reset before the first phase, so the result reflects this call
        // alone even when one instance runs twice.
        var outcomes = new List<RecoveryPhaseOutcome>(RecoveryPhases.Startup.Count);
        operations = [];
        summary = null;
        // Cleared first: a pass run twice on one instance must not be told the last pass's scan. Seeded
        // only on an unclean shutdown; an empty scan on the others is correct — a marked predecessor
        // means every record graduated, so there is nothing unreceipted to find.
        unprinted = UnprintedSaleScanResult.Empty;
        counter = RestoredCounter.Nothing;
        session = null;
        this.interruptedSessionOpenedAtUtc = interruptedSessionOpenedAtUtc;

        // Phases run strictly one after another; a phase that throws ends the pass, and no outcome
        // is returned for it or any later phase.
        foreach (RecoveryPhase phase in RecoveryPhases.Startup)
        {
            outcomes.Add(await RunPhaseAsync(phase, previousShutdown,
                outcomes, cancellationToken).ConfigureAwait(false));
        }

        // Summary stays null if PresentSummary never ran, which the shown Startup list prevents by
        // placing it last.
        return new StartupRecoveryResult(previousShutdown, outcomes, operations, summary);
    }

    // The background band, run after input-ready. Never blocks.
    public async Task<BackgroundRecoveryResult> RunBackgroundAsync(CancellationToken cancellationToken = default)
    {
        // Background phases are handed ShutdownKind.Unclean regardless of the startup decision;
        // none of their branches reads it.
        var outcomes = new List<RecoveryPhaseOutcome>(RecoveryPhases.Background.Count);
        // Cleared so each background run reports only its own findings, not those of an earlier
        // run on this instance.
        findings.Clear();
        foreach (RecoveryPhase phase in RecoveryPhases.Background)
        {
            outcomes.Add(await RunPhaseAsync(phase, ShutdownKind.Unclean,
                outcomes, cancellationToken).ConfigureAwait(false));
        }

        // The named, operator-visible record of what the phases found. Measurements alone would answer
        // the time bound while saying nothing about the data a cashier is about to trade on.
        // Every corruption incident lands here.
        return new BackgroundRecoveryResult(outcomes, [.. findings]);
    }

    // Runs one phase and measures it. The measurement is of the phase as executed — for the startup
    // budget for the open pass, and as the datum the deferral boundary is drawn from in the field.
    //
    // The boot-session reading cannot be absent here: the timeline's session is initialised before the
    // process can construct this class (BootSession's contract). An absent reading would be a defect in
    // the host, so it is named as one rather than reported as a wrong number.
    private async Task<RecoveryPhaseOutcome> RunPhaseAsync(RecoveryPhase phase,
        ShutdownKind previousShutdown,
        IReadOnlyList<RecoveryPhaseOutcome> completedSoFar,
        CancellationToken cancellationToken)
    {
        // Monotonic rather than wall-clock, so a clock correction during recovery cannot make a
        // phase look shorter or negative.
        var started = monotonic.Read();

        bool unimplemented = await ExecuteAsync(phase, previousShutdown, completedSoFar,
            cancellationToken).ConfigureAwait(false);

        // Since returns null when the two readings come from different boot sessions; that is
        // treated as a host defect, never as zero.
        TimeSpan elapsed = monotonic.Read().Since(started)
            ?? throw new InvalidOperationException(FormattableString.Invariant(
                $"The boot session changed while phase {phase} was running, so its duration cannot be known. Reporting it as zero would falsify the NFR-PERF-009 evidence."));

        return new RecoveryPhaseOutcome(phase, elapsed, unimplemented);
    }

    private async Task<bool> ExecuteAsync(RecoveryPhase phase,
        ShutdownKind previousShutdown,
        IReadOnlyList<RecoveryPhaseOutcome> completedSoFar,
        CancellationToken cancellationToken)
    {
        switch (phase)
        {
            case RecoveryPhase.OpenDatastore:
                // Open() already ran at construction — the only moment the key material exists in
                // plaintext. Nothing remains to do, and the step is recorded anyway
                // so the rehearsal's ordering assertions hold against every path.
                return false;

            case RecoveryPhase.AssertPragmas:
                // Static lambda, so the batch captures no state from this pass.
                await writer.Submit(static connection => connection.ReassertConfiguration(),
                    cancellationToken).ConfigureAwait(false);
                return false;

            case RecoveryPhase.ClassifyOperations:
                // Classify, repair, then roll back what remains stale, in one transaction. The rollback is
                // bounded by the witness session's opening instant, and only while that session is open.
                IReadOnlyList<ClassifiedOperation> classified = await writer.Submit(connection =>
                {
                    // IMMEDIATE takes the write lock up front, so classify, repair and rollback
                    // see one consistent snapshot and no other writer interleaves.
                    SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                    try
                    {
                        var inspected = OperationClassifier.ClassifyOpen(connection);

                        PartialOperationRepair.Repair(connection,
                            inspected, clock, ids, actor);

                        // The witness is read inside the same transaction, after repair, so the
                        // bound reflects the state the rollback acts on.
                        DatastoreSession? witnessSession = DatastoreSessionMarker.Read(connection);
                        // A missing or closed witness session gives a null bound; RollBackStale
                        // then gets no opening instant to compare against.
                        DateTimeOffset? witnessOpenedAtUtc = witnessSession is null || !witnessSession.IsOpen
                            ? null
                            : witnessSession.OpenedAtEffectiveUtc;

                        PartialOperationRepair.RollBackStale(connection, inspected, witnessOpenedAtUtc,
                            clock, ids, actor);

                        SqliteCall.Execute(connection.Handle, "COMMIT;");
                        return inspected;
                    }
                    catch
                    {
                        TryRollback(connection);
                        throw;
                    }
                }, cancellationToken).ConfigureAwait(false);

                // Assigned only after commit; on failure the field keeps the empty list set at the
                // start of the pass.
                operations = classified;
                return false;

            case RecoveryPhase.ReconcileReceipts:
                // The unprinted-sale scan is the unclean path's, bounded by the abandoned session.
                if (previousShutdown == ShutdownKind.Unclean)
                {
                    // The bound is whatever the caller supplied; null leaves the scan to decide by
                    // duplicate detection alone.
                    UnprintedSaleScanResult scanned = await writer.Submit(connection =>
                            UnprintedSaleScan.Read(connection, interruptedSessionOpenedAtUtc),
                        cancellationToken).ConfigureAwait(false);
                    unprinted = scanned;
                }
                return false;

            case RecoveryPhase.PresentSummary:
                // The summary is computed from the whole pass so far rather than accumulated per phase.
                var soFar = new StartupRecoveryResult(previousShutdown, [.. completedSoFar], operations, null);
                // This relies on RestoreCart, RestoreRegisterSession and ReconcileReceipts having
                // run earlier in Startup; otherwise it reads their reset defaults.
                summary = RecoverySummary.From(previousShutdown, soFar, unprinted, counter, session,
                    await writer.Submit(OplogConflictScan.Read, cancellationToken).ConfigureAwait(false));
                return false;

            case RecoveryPhase.VerifyAuditChain:
            case RecoveryPhase.ReconcilePositions:
            case RecoveryPhase.CheckIntegrity:
                // Deep scans, so they are deferrable and run here. A null datastore path leaves these
                // phases recorded not-implemented.
                findings.AddRange(BackgroundIntegrity.RunOnReads(phase, writer, integrityDatastorePath));
                return false;

            case RecoveryPhase.RestoreCartAndHeldOrders:
                RestoredCounter restoredCounter = await writer.Submit(static connection =>
                    {
                        // A transaction here keeps the counter read consistent across the
                        // statements it may issue.
                        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                        try
                        {
                            var restored = InProgressWorkScan.ReadCounter(connection);
                            SqliteCall.Execute(connection.Handle, "COMMIT;");
                            return restored;
                        }
                        catch
                        {
                            TryRollback(connection);
                            throw;
                        }
                    },
                    cancellationToken).ConfigureAwait(false);

                // Written only on success, like operations, so a failure leaves
                // RestoredCounter.Nothing.
                counter = restoredCounter;
                return false;

            case RecoveryPhase.RestoreRegisterSession:
                // Read-only, so no transaction.
                RestoredSession restored = await writer.Submit(InProgressWorkScan.ReadSession,
                    cancellationToken).ConfigureAwait(false);
                session = restored;
                return false;

            default:
                // Reaching this is a defect in the phase table, not in the datastore: a phase was added to
                // RecoveryPhases without being given an implementation.
                throw new ArgumentOutOfRangeException(nameof(phase), phase,
                    "The recovery pass has no implementation for this phase.");
        }
    }

    // A rollback that cannot commit must not leave the transaction open: the writer would hand the
    // NEXT batch a connection with a transaction already running in it, turning one failure into an
    // unbounded cascade an operator could only cure by restarting into the same recovery. The
    // rollback's own failure is deliberately swallowed — the ORIGINAL exception is the one worth
    // reporting (and this path only unwinds an exception in flight).
    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            // SQLite rejects ROLLBACK when no transaction is active; that failure is among those
            // swallowed below.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
        }
    }
}
