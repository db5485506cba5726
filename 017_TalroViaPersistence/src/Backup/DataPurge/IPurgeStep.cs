using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Backup.DataPurge;

/// <summary>
/// One step of a data purge, run within the phase it names.
/// </summary>
[EditionFeature(Feature.DataPurge)]
internal interface IPurgeStep
{
    string Name { get; }

    PurgePhase Phase { get; }

    void Execute(PurgeContext context);
}

[EditionFeature(Feature.DataPurge)]
internal enum PurgePhase
{
    /// <summary>
    /// Phases are numbered in ascending order, Select through Housekeep, so ordering steps by Phase
    /// is ordering by these values.
    /// </summary>
    Select = 1,
    Conserve = 2,
    Delete = 3,
    Housekeep = 4,
}
