namespace TalroVia.Persistence.Recovery;

/// <summary>
/// The messages startup hands to the UI once recovery has settled the database.
/// </summary>
/// <remarks>
/// <para>
/// This type carries no copy. It holds the previous session's end kind, the two lists the cashier is
/// told about, the coverage accounting, and the elapsed time; the words that go in front of the
/// cashier are formed where they are needed. What this record must not do is coin a message the rest
/// of the pipeline did not produce: <see cref="Incidents"/> is filled from the oplog conflict scan and
/// from <see cref="ClassifiedOperation.AtomicityViolated"/>, and <see cref="NotExamined"/> only from
/// the phases the run reported as unimplemented.
/// </para>
/// <para>
/// Nothing local is ever called lost: an interrupted sale is undone and
/// re-entrable, and that is what <see cref="InterruptedSales"/> says.
/// </para>
/// </remarks>
/// <param name="PreviousShutdown">How the previous session ended.</param>
/// <param name="CompletedSales">
/// Operations shown as sales that completed; each carries the document identifier and the business
/// number the cashier uses to identify the sale.
/// </param>
/// <param name="InterruptedSales">
/// Operations shown as sales that did not complete and are re-entrable.
/// </param>
/// <param name="Incidents">
/// Every defect detected: the oplog conflicts reported by the scan, and each completed
/// operation whose finalisation was not atomic (<see cref="IntegrityIncidentKind.FinalisationNotAtomic"/>).
/// </param>
/// <param name="NotExamined">
/// Phases the run reported as unimplemented, so their part was not examined. Normally
/// empty.
/// </param>
/// <param name="Elapsed">The sum of every phase's own measured duration.</param>
/// <param name="UnprintedSales">
/// Completed documents whose print acknowledgement is absent from the oplog, as reported by the scan.
/// </param>
/// <param name="MoreUnprintedThanReported">
/// Whether further unacknowledged completions exist beyond those reported.
/// </param>
/// <param name="Counter">
/// The figures restored from the register's counter that recovery handed back: the
/// line count of a sale the cashier entered but never finished, and the number of held orders
/// restored. <see cref="RestoredCounter.Nothing"/> when there was nothing, which is the ordinary
/// case.
/// </param>
/// <param name="Session">
/// The cash session recovery reopened, so the cashier starts in a session that is still open
/// rather than one the counter says is closed; <c>null</c> when none was reopened.
/// </param>
/// <param name="MoreOplogConflictsThanReported">
/// Whether the oplog conflict scan found more conflicts than it reported.
/// </param>
public sealed record RecoverySummary(
    ShutdownKind PreviousShutdown,
    IReadOnlyList<RecoveredSale> CompletedSales,
    IReadOnlyList<InterruptedSale> InterruptedSales,
    IReadOnlyList<IntegrityIncident> Incidents,
    IReadOnlyList<RecoveryPhase> NotExamined,
    TimeSpan Elapsed,
    IReadOnlyList<UnprintedSale> UnprintedSales,
    bool MoreUnprintedThanReported,
    RestoredCounter Counter,
    RestoredSession? Session,
    bool MoreOplogConflictsThanReported = false)
{
    /// <summary>True when nothing was skipped and so nothing further can surface later.</summary>
    public bool Examined => NotExamined.Count == 0;

    /// <summary>True when a first launch, or a clean launch against an empty database, left nothing to tell.</summary>
    public bool FoundNothing =>
        CompletedSales.Count == 0
        && InterruptedSales.Count == 0
        && Incidents.Count == 0
        && UnprintedSales.Count == 0
        && !Counter.Restored
        && Session is null;

    /// <summary>
    /// Builds the summary from a recovery run, the unprinted-sale scan, the restored counter and session,
    /// and the oplog conflict scan.
    /// </summary>
    public static RecoverySummary From(
        ShutdownKind previousShutdown,
        StartupRecoveryResult result,
        UnprintedSaleScanResult unprinted = default,
        RestoredCounter counter = default,
        RestoredSession? session = null,
        OplogConflictScanResult? oplogConflicts = null)
    {
        // The other inputs may be absent and fall back to empty values, but without a run there is
        // nothing to classify.
        ArgumentNullException.ThrowIfNull(result);

        var completed = new List<RecoveredSale>();
        var interrupted = new List<InterruptedSale>();
        // The oplog conflicts come first, so a finalisation-not-atomic incident always follows
        // every conflict the scan reported; an absent scan contributes none.
        var incidents = new List<IntegrityIncident>(oplogConflicts?.Incidents ?? Array.Empty<IntegrityIncident>());

        foreach (var operation in result.Operations)
        {
            // This check is independent of the verdict, so a completed or an interrupted operation
            // can both raise an incident and still get its own summary entry below.
            if (operation.AtomicityViolated)
            {
                incidents.Add(new IntegrityIncident(
                    IntegrityIncidentKind.FinalisationNotAtomic,
                    operation.Key,
                    operation.OpenedAtEffectiveUtc));
            }

            switch (operation.Verdict)
            {
                case OperationVerdict.Completed:
                    // A completed sale must carry both identifiers; a missing one throws rather
                    // than producing an entry the cashier could neither identify nor safely
                    // re-enter.
                    completed.Add(new RecoveredSale(
                        operation.Key,
                        operation.DocumentUid ?? throw Incomplete(operation, "document identifier"),
                        operation.BusinessNumber ?? throw Incomplete(operation, "business number"),
                        operation.OpenedAtEffectiveUtc));
                    break;
                case OperationVerdict.NotCompleted:
                    interrupted.Add(new InterruptedSale(operation.Key, operation.OpenedAtEffectiveUtc, operation.Kind));
                    break;
                // Any verdict other than the two handled here stops the build, so an added verdict
                // fails loudly instead of vanishing from both lists.
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(result),
                        operation.Verdict,
                        "No summary entry is defined for this verdict, and dropping the operation would silently discard it.");
            }
        }

        // Only phases flagged unimplemented count as not examined; a phase that ran and returned
        // an error is not listed here, and an empty result makes Examined true.
        var notExamined = result.Phases
            .Where(phase => phase.Unimplemented)
            .Select(phase => phase.Phase)
            .ToArray();

        // Elapsed is taken from the run's phase trace, not measured here, so the time spent
        // building this summary is never included.
        return new RecoverySummary(
            previousShutdown,
            completed,
            interrupted,
            incidents,
            notExamined,
            result.Elapsed,
            unprinted.Sales ?? Array.Empty<UnprintedSale>(),
            unprinted.MoreThanReported,
            counter,
            session,
            oplogConflicts?.MoreThanReported ?? false);
    }

    /// <summary>
    /// Formatted with the invariant culture so the key renders the same on every register
    /// regardless of the cashier's locale settings.
    /// </summary>
    private static InvalidOperationException Incomplete(ClassifiedOperation operation, string missing) =>
        new(FormattableString.Invariant(
            $"Operation {operation.Key.Value} is completed but has no {missing}. A sale the cashier cannot identify and must not re-enter is a corruption signal (SYN-REC-008), not a summary entry with a gap."));
}
