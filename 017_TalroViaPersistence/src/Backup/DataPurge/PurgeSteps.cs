using System.Collections.Generic;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>
/// The steps the removal runs in, in order, and the checks that surround it. A change to either has to be deliberate: the checks
/// in particular are the arithmetic that makes a restated database log indistinguishable from one the shop recorded itself, since
/// every ledger row states an amount the removal did not invent.
/// </summary>
[EditionFeature(Feature.DataPurge)]
internal static class PurgeSteps
{
    /// <summary>
    /// The order by name. Everything is evaluated against the database as the steps before it left it, and each phase happens as a
    /// whole, so the ledger is restated before the stocks that settle against books belonging to a removed sale are weighed.
    /// </summary>
    internal static IReadOnlyList<IPurgeStep> Create() =>
    [
        .. DocumentSteps.Create(),
        .. LedgerSteps.Create(),
        .. StockSteps.Create(),
    ];

    /// <summary>
    /// The same order the walk runs them in, since a half-carried row the walk would find would mean it was changed.
    /// </summary>
    internal static IReadOnlyList<ConservationCheck> Checks() =>
    [
        .. DocumentSteps.Checks(),
        .. LedgerSteps.Checks(),
        .. StockSteps.Checks(),
    ];
}
