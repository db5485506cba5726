namespace TalroVia.Core.Numbering;

/// <summary>
/// What an <see cref="INumberingOccupancyStore"/> read for one <see cref="NumberingGapQuery"/>: the
/// runs of numbers the documents occupy, the series' counter, the records that excuse missing
/// numbers, and how much of the archive could be read.
/// </summary>
public sealed record NumberingGapScan
{
    /// <summary>Builds a scan.</summary>
    /// <param name="runs">The occupied runs, ascending and coalesced; overlapping runs are refused when the report is explained.</param>
    /// <param name="highWater">The series' counter, or <see langword="null"/> when it has none.</param>
    /// <param name="explanations">The recorded causes, in the order they are consulted.</param>
    /// <param name="archiveCoverage">How much out-of-scope history was reachable.</param>
    /// <exception cref="ArgumentNullException">A list or the coverage is <see langword="null"/>.</exception>
    public NumberingGapScan(
        IReadOnlyList<NumberingOccupiedRun> runs,
        NumberingCounter? highWater,
        IReadOnlyList<NumberingGapExplanation> explanations,
        NumberingArchiveCoverage archiveCoverage)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(explanations);
        ArgumentNullException.ThrowIfNull(archiveCoverage);
        Runs = runs;
        HighWater = highWater;
        Explanations = explanations;
        ArchiveCoverage = archiveCoverage;
    }

    /// <summary>The occupied runs, lowest first.</summary>
    public IReadOnlyList<NumberingOccupiedRun> Runs { get; }

    /// <summary>The counter of the series, whose last allocated number bounds the tail.</summary>
    public NumberingCounter? HighWater { get; }

    /// <summary>The records that excuse ranges of missing numbers.</summary>
    public IReadOnlyList<NumberingGapExplanation> Explanations { get; }

    /// <summary>How much of the archive the scan could read.</summary>
    public NumberingArchiveCoverage ArchiveCoverage { get; }
}
