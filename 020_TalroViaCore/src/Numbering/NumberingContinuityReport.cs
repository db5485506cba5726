using System;

namespace TalroVia.Core.Numbering;

// The immutable records a continuity report is assembled from, and answers
// computed from.
//
// Two kinds of statement share these types, and neither may be read as the other.
//
//   - The RUN is OBSERVED. Reading it back states what the archive records -- the
//     numbers it can place and where each one's bytes sit -- and decides nothing
//     about whether a run should be there.
//   - A GAP's CAUSE is DECLARED. A missing number may be entered only because the
//     archive recorded an audited change to the numbering configuration, or an
//     authorization override that allowed it; the reason is whatever that record
//     says, at the resolution it was made at.
//
// These records carry numbers, not references, for the same reason
// NumberingAnchor and NumberingSeriesIdentity do: everything is read from one
// place.

/// <summary>
/// One maximal, unbroken run of issued numbers the archive records: the reader
/// places this number at this journal position, and every
/// number from <see cref="FirstNumber"/> through <see cref="LastNumber"/> is
/// attested somewhere in the archive's extent.
///
/// Nothing here says these numbers <i>should</i> be one contiguous attested run.
/// Whether a number or a range between two runs is excused lies in
/// <see cref="NumberingGapExplanation"/>, never in the geometry of one side's run.
/// </summary>
public sealed record NumberingOccupiedRun
{
    private NumberingOccupiedRun(long firstNumber, long lastNumber, NumberAllocationCause? firstAllocationCause)
    {
        FirstNumber = firstNumber;
        LastNumber = lastNumber;
        FirstAllocationCause = firstAllocationCause;
    }

    /// <summary>The lowest number this run covers.</summary>
    public long FirstNumber { get; }

    /// <summary>The highest number this run covers.</summary>
    public long LastNumber { get; }

    /// <summary>
    /// The cause the archive's own outcome record names for <see cref="FirstNumber"/>,
    /// when it places that number at a file this run supplies;
    /// <see langword="null"/> when no recorded cause applies to it. Whether an excused range
    /// lies inside this run lies in <see cref="NumberingGapExplanation"/>, never here.
    /// </summary>
    public NumberAllocationCause? FirstAllocationCause { get; }

    /// <summary>
    /// The constructor is private, so this factory is the only way to build a run, and every
    /// instance has passed these checks in this order: bounds first, then the cause.
    /// </summary>
    public static NumberingOccupiedRun From(
        long firstNumber,
        long lastNumber,
        NumberAllocationCause? firstAllocationCause = null)
    {
        // Zero is accepted as a first number; only negatives are refused, so a run from 0 through
        // 9 covers ten numbers.
        if (firstNumber < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(firstNumber),
                firstNumber,
                "A numbering series never issues a negative number, so no document "
                + "can bear one (CFG-NUM-002).");
        }

        // A single-number run is allowed: firstNumber equal to lastNumber, for example 42 through
        // 42, passes and covers exactly one number.
        if (lastNumber < firstNumber)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lastNumber),
                lastNumber,
                FormattableString.Invariant(
                    $"An occupied run ends at or above where it begins; {lastNumber} is below {firstNumber} (CFG-NUM-007)."));
        }

        // Enum.IsDefined catches a value cast from an integer that names no member; a null cause
        // skips the check, since null means no recorded cause applies.
        if (firstAllocationCause is { } cause && !Enum.IsDefined(cause))
        {
            throw new ArgumentOutOfRangeException(
                nameof(firstAllocationCause),
                firstAllocationCause,
                "A recorded allocation cause must be one of NumberAllocationCause's "
                + "values (CFG-NUM-007).");
        }

        return new(firstNumber, lastNumber, firstAllocationCause);
    }
}

/// <summary>
/// A gap between two runs the archive reads, declared rather than observed: a
/// range of numbers no record presents as issued, and the cause a record asserts
/// for it.
///
/// <para>
/// A record asserts only IssuanceSuspended and AuthorizationOverride:
/// an audited configuration change to the series' custody or
/// allocation mode, or a reading reached under an administrator
/// override of the zero-retention block. The
/// remaining causes are conclusions the report reaches from the archive's seal
/// coverage, and no explanation carries them. The cause decides what a reader
/// may say a missing number means; this type states that cause and exactly
/// where it applies.
/// </para>
/// </summary>
public sealed record NumberingGapExplanation
{
    private NumberingGapExplanation(long firstNumber, long lastNumber, NumberingGapCause cause)
    {
        FirstNumber = firstNumber;
        LastNumber = lastNumber;
        Cause = cause;
    }

    /// <summary>The lowest number the recorded cause excuses.</summary>
    public long FirstNumber { get; }

    /// <summary>The highest number the recorded cause excuses.</summary>
    public long LastNumber { get; }

    /// <summary>What the archive recorded: why these numbers carry no records anywhere the reader opens.</summary>
    public NumberingGapCause Cause { get; }

    /// <summary>
    /// Like NumberingOccupiedRun.From, this is the only route to an instance, so every explanation
    /// holds a non-negative, ordered range and one of the two assertable causes.
    /// </summary>
    public static NumberingGapExplanation For(long firstNumber, long lastNumber, NumberingGapCause cause)
    {
        if (firstNumber < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(firstNumber),
                firstNumber,
                "A numbering series never issues a negative number (CFG-NUM-002).");
        }

        // As with runs, an explanation may cover a single number when both bounds are equal.
        if (lastNumber < firstNumber)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lastNumber),
                lastNumber,
                FormattableString.Invariant(
                    $"An explanation ends at or above where it begins; {lastNumber} is below {firstNumber} (CFG-NUM-007)."));
        }

        // Only the two causes a record can assert pass; every other NumberingGapCause value is a
        // conclusion the report reaches itself, so constructing an explanation with one is refused
        // here rather than left for a reader to mistake for a declared reason.
        if (cause != NumberingGapCause.IssuanceSuspended
            && cause != NumberingGapCause.AuthorizationOverride)
        {
            throw new ArgumentOutOfRangeException(
                nameof(cause),
                cause,
                "Only an audited CFG-NUM-008 configuration change or a CFG-NUM-011 override may "
                + "be asserted by a record; the remaining causes are conclusions the report "
                + "reaches from the archive's coverage (CFG-NUM-007).");
        }

        return new(firstNumber, lastNumber, cause);
    }

    /// <summary>Whether every number of this series from <paramref name="firstNumber"/> through <paramref name="lastNumber"/> carries this explanation.</summary>
    public bool Covers(long firstNumber, long lastNumber)
        => firstNumber >= FirstNumber && lastNumber <= LastNumber;
}

/// <summary>
/// How much of the decanted archive the report could have read. A number missing
/// from a run describes a verdict about other data only when the seals were in
/// scope.
/// </summary>
public sealed record NumberingArchiveCoverage
{
    /// <summary>
    /// Private, so the only instances are Complete, NotSearched and those from SealedThrough; no
    /// instance has IsComplete true with a height set.
    /// </summary>
    private NumberingArchiveCoverage(bool isComplete, long? highestNumberSealedOutOfScope)
    {
        IsComplete = isComplete;
        HighestNumberSealedOutOfScope = highestNumberSealedOutOfScope;
    }

    /// <summary>
    /// Every journal file was decanted and all of its blocks decompressed, so the
    /// seals were read too (the option decides the depth).
    /// </summary>
    public static NumberingArchiveCoverage Complete { get; } = new(
        isComplete: true,
        highestNumberSealedOutOfScope: null);

    /// <summary>
    /// The seals were not read, and no height up to which a gap was entered as
    /// sealed is recorded.
    /// </summary>
    public static NumberingArchiveCoverage NotSearched { get; } = new(
        isComplete: false,
        highestNumberSealedOutOfScope: null);

    /// <summary>
    /// Whether the seals were read: every journal file was decanted and all of its
    /// blocks decompressed.
    /// </summary>
    public bool IsComplete { get; }

    /// <summary>
    /// How high a gap was entered as sealed rather than found sealed, because some
    /// journal file was not decompressed.
    /// Null whenever the seals were read (<see cref="IsComplete"/>), and when no
    /// such height was recorded.
    /// </summary>
    public long? HighestNumberSealedOutOfScope { get; }

    /// <summary>
    /// The only way to reach an incomplete coverage that records a height; IsComplete is always
    /// false here, so a recorded height never appears alongside complete coverage.
    /// </summary>
    public static NumberingArchiveCoverage SealedThrough(long highestNumberSealedOutOfScope)
    {
        // Zero is a valid height, meaning a gap was entered as sealed only up to number 0.
        if (highestNumberSealedOutOfScope < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(highestNumberSealedOutOfScope),
                highestNumberSealedOutOfScope,
                "A numbering series never issues a negative number, so no seal snapshot "
                + "can record one (CFG-NUM-002, ADR-0016 section 3).");
        }

        return new(isComplete: false, highestNumberSealedOutOfScope);
    }
}
