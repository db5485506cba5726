namespace TalroVia.Core.Numbering;

/// <summary>
/// A hole in a numbering series: a contiguous run of free numbers strictly inside
/// one occupied interval, with the reason it is missing resolved before the value is
/// returned.
/// </summary>
public sealed record NumberingGap
{
    /// <summary>The smallest missing number; the hole opens at this value.</summary>
    public long FirstMissingNumber { get; }
    /// <summary>The largest missing number; the hole closes at this value.</summary>
    public long LastMissingNumber { get; }
    /// <summary>How many consecutive numbers are missing; always at least one.</summary>
    public long MissingCount { get; }
    /// <summary>The explanation that covers every number of this hole.</summary>
    public NumberingGapCause Cause { get; }

    /// <summary>Whether the hole has no explanation in the evidence.</summary>
    public bool IsUnexplained => Cause == NumberingGapCause.Unexplained;

    /// <summary>
    /// The constructor checks nothing. The caller must pass a first number no greater than the
    /// last, and a count that matches both of them and the series step.
    /// </summary>
    internal NumberingGap(
        long firstMissingNumber,
        long lastMissingNumber,
        long missingCount,
        NumberingGapCause cause)
    {
        FirstMissingNumber = firstMissingNumber;
        LastMissingNumber = lastMissingNumber;
        MissingCount = missingCount;
        Cause = cause;
    }
}
