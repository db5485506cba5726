using System;

using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// Everything <see cref="SaveNextNumberOperation" /> needs from the ledger before it is allowed to write: the series' own
/// lower bound, the larger of the two maxima the ledger has seen for it, its current next number, and the step it advances by.
/// Carried as a plain record so the same numbers are read once and then judged against.
///
/// <c>Judge</c> permits asking for the number the counter is already ready to issue, which is what
/// <see cref="NextNumberVerdict.NoChange" /> says; refuses a request below the lowest allowed number; and otherwise requires
/// that one step back from the request does not fall below zero.
///
/// Judging locally is what lets the command refuse before it touches the ledger.
/// </summary>
/// <param name="SeriesUid">The UUIDv7 of the judged series.</param>
/// <param name="Known">Whether the report had a row for it at all.</param>
/// <param name="Fault">Whether the series itself was sound.</param>
/// <param name="HighestUsed">The larger of the two maxima, or <c>null</c> when the series had issued nothing at all.</param>
/// <param name="LowestAllowed">The lowest number this series could issue next.</param>
/// <param name="CurrentNext">The number the counter would issue next right now.</param>
/// <param name="Step">The series' increment.</param>
public sealed record NextNumberFloor(Guid SeriesUid, bool Known, NumberingSeriesFault Fault, long? HighestUsed, long LowestAllowed, long CurrentNext, long Step)
{
    /// <summary>
    /// Whether <paramref name="requested" /> is the number the counter already holds, sits below the lowest allowed number, or
    /// can be applied.
    /// </summary>
    /// <param name="requested">The number the user is asking to make next.</param>
    public NextNumberVerdict Judge(long requested)
    {
        // NoChange needs both conditions, so a counter whose current next already sits below the
        // lowest allowed number is refused by the check below rather than reported as unchanged.
        if (requested == CurrentNext && requested >= LowestAllowed)
        {
            return NextNumberVerdict.NoChange;
        }

        if (requested < LowestAllowed)
        {
            // Once the series has issued anything, a request below the floor is reported as a
            // repeat of used numbers; only a series that has issued nothing is reported as below
            // its start.
            return HighestUsed.HasValue ? NextNumberVerdict.NotAboveHighestUsed : NextNumberVerdict.BelowStartingNumber;
        }

        // The counter is seeded one step behind the request, so that value must not go negative:
        // with step 1, a request of 0 would seed -1 and is OutOfRange, while 5 seeds 4.
        return requested - Step >= 0 ? NextNumberVerdict.Applied : NextNumberVerdict.OutOfRange;
    }
}

/// <summary>
/// Whether <c>TrySeed</c> placed the counter or made no change, and above which number when it did nothing — the only part
/// <see cref="NextNumberOutcome" /> needs from a seed attempt.
/// </summary>
/// <param name="Applied">Whether the seed moved the counter.</param>
/// <param name="HighestUsed">When <paramref name="Applied" /> is <see langword="false" />, the larger of the two maxima the seeder held it up against.</param>
public readonly record struct CounterSeedOutcome(bool Applied, long? HighestUsed);
