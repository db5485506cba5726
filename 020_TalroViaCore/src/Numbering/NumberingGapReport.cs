namespace TalroVia.Core.Numbering;

/// <summary>
/// The contiguity report of a single numbering series, with every hole it contains
/// and the coverage on which that verdict rests.
/// </summary>
/// <remarks>
/// The record is immutable because a contiguity verdict is handed to review, audit
/// and export, and none of those may later find the evidence it rests on rewritten
/// underneath it.
/// </remarks>
public sealed record NumberingGapReport
{
    /// <summary>The series the report is about, including its scope.</summary>
    public NumberingSeriesKey Key { get; }
    /// <summary>The period the report covers.</summary>
    public NumberingPeriod Period { get; }
    /// <summary>Every hole, in ascending order, each with its cause.</summary>
    public IReadOnlyList<NumberingGap> Gaps { get; }
    /// <summary>The smallest issued number of the period, or <c>null</c> when nothing was issued.</summary>
    public long? FirstIssuedNumber { get; }
    /// <summary>The largest issued number of the period, or <c>null</c> when nothing was issued.</summary>
    public long? LastIssuedNumber { get; }
    /// <summary>Whether the head of the series was confirmed by the series opening or a period rollover.</summary>
    public bool IsHeadVerified { get; }
    /// <summary>Whether the tail of the series was confirmed by a counter of the same series and period.</summary>
    public bool IsTailVerified { get; }
    /// <summary>
    /// Whether the counter's last allocated number lies below the last issued number
    /// the documents prove.
    /// </summary>
    public bool CounterDisagreesWithDocuments { get; }
    /// <summary>How much out-of-scope history was actually reachable.</summary>
    public NumberingArchiveCoverage ArchiveCoverage { get; }
    /// <summary>Whether any hole is <see cref="NumberingGapCause.Unexplained"/>.</summary>
    public bool HasUnexplainedGaps { get; }

    private NumberingGapReport(
        NumberingSeriesKey key,
        NumberingPeriod period,
        IReadOnlyList<NumberingGap> gaps,
        long? firstIssuedNumber,
        long? lastIssuedNumber,
        bool isHeadVerified,
        bool isTailVerified,
        bool counterDisagreesWithDocuments,
        NumberingArchiveCoverage archiveCoverage,
        bool hasUnexplainedGaps)
    {
        Key = key;
        Period = period;
        Gaps = gaps;
        FirstIssuedNumber = firstIssuedNumber;
        LastIssuedNumber = lastIssuedNumber;
        IsHeadVerified = isHeadVerified;
        IsTailVerified = isTailVerified;
        CounterDisagreesWithDocuments = counterDisagreesWithDocuments;
        ArchiveCoverage = archiveCoverage;
        HasUnexplainedGaps = hasUnexplainedGaps;
    }

    /// <summary>
    /// Produces the contiguity report for one series.
    /// </summary>
    /// <remarks>
    /// A hole begins one step after a run's last number and ends one step before the
    /// next run's first. When a counter of the same series and period is present, the
    /// numbers between the last issued document and the counter's last allocated number
    /// are reported as well. An unexplained hole reaches the report instead of throwing,
    /// and <see cref="HasUnexplainedGaps"/> is then <c>true</c>.
    /// </remarks>
    public static NumberingGapReport Explain(NumberingGapQuery query, NumberingGapScan scan)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(scan);

        // A counter of another period is dropped, so the tail stays unverified and no tail holes
        // are emitted. A counter of another series throws.
        var highWater = ResolveHighWater(query, scan.HighWater);
        var runs = scan.Runs;

        long? first = runs.Count == 0 ? null : runs[0].FirstNumber;
        long? last = runs.Count == 0 ? null : runs[^1].LastNumber;
        var isTailVerified = highWater is not null;
        // An empty scan is never head-verified.
        var isHeadVerified = runs.Count > 0
            && runs[0].FirstAllocationCause is NumberAllocationCause.SeriesOpened
                or NumberAllocationCause.PeriodRolledOver;

        var gaps = new List<NumberingGap>();

        // Zero or one run produces no inner holes.
        for (var i = 1; i < runs.Count; i++)
        {
            var before = runs[i - 1];
            var after = runs[i];

            if (after.FirstNumber <= before.LastNumber)
            {
                // The runs arrive sorted and coalesced, so an overlap is an invariant
                // violation that must surface rather than be reported as a hole.
                throw new InvalidOperationException(string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"Occupied runs must ascend and must not overlap; a run beginning at "
                    + $"{after.FirstNumber} follows one ending at {before.LastNumber} "
                    + $"(CFG-NUM-007)."));
            }

            // Adjacent runs, such as 1..5 followed by 6..9 at step 1, give the empty range 6..5,
            // which Emit skips.
            Emit(gaps, before.LastNumber + query.Step, after.FirstNumber - query.Step, query, scan);
        }

        // The counter is compared against the documents only when it belongs to the
        // same series and period.
        var counterDisagrees = false;
        if (highWater is { } comparable)
        {
            var docsEnd = last;
            if (docsEnd is long knownEnd && comparable.LastAllocatedNumber < knownEnd)
            {
                // The counter is behind the documents; the disagreement is surfaced
                // instead of being reported as holes.
                counterDisagrees = true;
            }
            else
            {
                // With no issued documents, only the counter's last allocated number itself is
                // emitted, unless the counter is still at zero and nothing was allocated. When the
                // counter equals the last document, the range is empty and nothing is emitted.
                var afterDocuments = docsEnd is { } d ? d + query.Step : comparable.LastAllocatedNumber;
                if (docsEnd is not null || comparable.LastAllocatedNumber != 0)
                {
                    Emit(gaps, afterDocuments, comparable.LastAllocatedNumber, query, scan);
                }
            }
        }

        var hasUnexplainedGaps = false;
        for (var i = 0; i < gaps.Count; i++)
        {
            if (gaps[i].Cause == NumberingGapCause.Unexplained)
            {
                hasUnexplainedGaps = true;
                break;
            }
        }

        // Inner holes are added in run order and the tail hole is added last, so Gaps ascends.
        return new NumberingGapReport(
            query.Key,
            query.Period,
            gaps,
            first,
            last,
            isHeadVerified,
            isTailVerified,
            counterDisagrees,
            scan.ArchiveCoverage,
            hasUnexplainedGaps);
    }

    private static NumberingCounter? ResolveHighWater(
        NumberingGapQuery query, NumberingCounter? counter)
    {
        if (counter is null) return null;
        if (counter.Key != query.Key)
        {
            // A counter of another series must not quietly substitute the query's series.
            throw new InvalidOperationException(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"The scan carried a counter for series {counter.Key.DocumentType}/"
                + $"'{counter.Key.Scope.BranchCode}' while reporting on {query.Key.DocumentType}/"
                + $"'{query.Key.Scope.BranchCode}' (BR3, SYN-OFF-008)."));
        }
        if (counter.Period != query.Period) return null;
        return counter;
    }

    /// <summary>
    /// Emits nothing for an empty range. If no single explanation covers the range and the range
    /// straddles the sealed boundary, it splits the range there so each side is classified on its
    /// own.
    /// </summary>
    private static void Emit(
        List<NumberingGap> gaps,
        long firstMissing,
        long lastMissing,
        NumberingGapQuery query,
        NumberingGapScan scan)
    {
        if (firstMissing > lastMissing) return;

        // Example with step 1 and boundary 7: the hole 5..10 becomes 5..7 and 8..10, and only the
        // second part can end up Unexplained.
        if (FindExplanation(firstMissing, lastMissing, scan) is null
            && scan.ArchiveCoverage.HighestNumberSealedOutOfScope is { } sealedBoundary
            && firstMissing <= sealedBoundary
            && lastMissing > sealedBoundary)
        {
            // Rounds down to the last grid number at or below the boundary. With first 5, step 2
            // and boundary 8, this gives 5 + (3 / 2) * 2 = 7.
            var lastInScope = firstMissing
                + ((sealedBoundary - firstMissing) / query.Step) * query.Step;
            gaps.Add(Gap(firstMissing, lastInScope, query.Step,
                Classify(firstMissing, lastInScope, scan)));

            firstMissing = lastInScope + query.Step;
            if (firstMissing > lastMissing) return;
        }

        gaps.Add(Gap(firstMissing, lastMissing, query.Step,
            Classify(firstMissing, lastMissing, scan)));
    }

    /// <summary>
    /// The order matters. A covering explanation wins first. Then the sealed boundary applies, and
    /// only a hole wholly at or below it counts as archived. Without a boundary, incomplete
    /// coverage yields ArchiveNotSearched rather than Unexplained.
    /// </summary>
    private static NumberingGapCause Classify(
        long firstMissing,
        long lastMissing,
        NumberingGapScan scan)
    {
        if (FindExplanation(firstMissing, lastMissing, scan) is { } explanation)
        {
            return explanation.Cause;
        }

        if (scan.ArchiveCoverage.HighestNumberSealedOutOfScope is { } sealedBoundary)
        {
            return lastMissing <= sealedBoundary
                ? NumberingGapCause.ArchivedOutOfScope
                : NumberingGapCause.Unexplained;
        }

        return scan.ArchiveCoverage.IsComplete
            ? NumberingGapCause.Unexplained
            : NumberingGapCause.ArchiveNotSearched;
    }

    /// <summary>
    /// Returns the first explanation, in scan order, that accepts the whole range, and consults no
    /// later ones.
    /// </summary>
    private static NumberingGapExplanation? FindExplanation(
        long firstMissing,
        long lastMissing,
        NumberingGapScan scan)
    {
        foreach (var explanation in scan.Explanations)
        {
            if (explanation.Covers(firstMissing, lastMissing)) return explanation;
        }

        return null;
    }

    /// <summary>
    /// With step 2, the range 4..10 gives (6 / 2) + 1 = 4 missing numbers: 4, 6, 8 and 10.
    /// </summary>
    private static NumberingGap Gap(
        long firstMissing,
        long lastMissing,
        long step,
        NumberingGapCause cause)
        => new(
            firstMissing,
            lastMissing,
            // lastMissing >= firstMissing and both lie on the step grid, so the
            // difference is a multiple of step: the count is exact, never rounded.
            ((lastMissing - firstMissing) / step) + 1L,
            cause);
}
