using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// The launch sequence as data.
/// </summary>
public static class LaunchPhases
{
    /// <summary>
    /// The order the launch runs its phases in. The static constructor rejects a list that misses
    /// or repeats a phase, so adding a LaunchPhase value means adding it here too.
    /// </summary>
    public static readonly IReadOnlyList<LaunchPhase> Ordered =
    [
        LaunchPhase.ResolveDataLocation,
        LaunchPhase.OpenDatastore,
        LaunchPhase.ApplyMigrations,
        LaunchPhase.EstablishEffectiveTime,
        LaunchPhase.RunRecovery,
        LaunchPhase.EvaluateDiskSpace,
    ];

    static LaunchPhases()
    {
        var values = Enum.GetValues<LaunchPhase>();
        // Count checks alone would pass a list with one phase doubled and another missing, and
        // Distinct alone would pass a short list; together they force each value exactly once.
        if (Ordered.Count != values.Length || Ordered.Distinct().Count() != Ordered.Count)
        {
            // Thrown from a static constructor, this surfaces as a TypeInitializationException on
            // first use of the class, so a bad list stops every launch.
            throw new InvalidOperationException(
                "LaunchPhases.Ordered must list every LaunchPhase exactly once. A phase missing from the list "
                + "does not run, and the phase most likely to go missing is the recovery pass.");
        }

        // The migrations must precede the recovery pass. If the first migration is killed mid-way, no
        // datastore_session table exists, and reading the recovery marker inside the recovery pass would query
        // a table that does not exist, so the application could not start at all.
        if (IndexOf(LaunchPhase.ApplyMigrations) >= IndexOf(LaunchPhase.RunRecovery))
        {
            throw new InvalidOperationException(
                "BR1: the migrations must precede the recovery pass. A kill during the first migration leaves "
                + "no datastore_session table, so reading the recovery marker first throws 'no such table' and "
                + "the application cannot start at all. Found by FEAT-SYN-001's chaos harness at seed 4.");
        }
    }

    /// <summary>
    /// Position of a phase in Ordered, used to compare phases by order. A phase absent from the
    /// list throws rather than returning -1, so a comparison can never pass on a missing entry.
    /// </summary>
    public static int IndexOf(LaunchPhase phase)
    {
        for (var i = 0; i < Ordered.Count; i++)
        {
            if (Ordered[i] == phase)
            {
                return i;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(phase), phase,
            "This phase is not in LaunchPhases.Ordered. Add it — the sequence must not guess where a phase "
            + "belongs, because BR1's bound is a position in this list.");
    }
}
