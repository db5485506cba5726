namespace TalroVia.Application.Backup;

/// <summary>
/// Counts what a factory reset would erase, and stages it; the erase itself runs before the shop
/// next opens.
/// </summary>
public interface IFactoryResetStore
{
    /// <summary>What is on the equipment, with the first block found.</summary>
    Task<FactoryResetSurvey> SurveyAsync(CancellationToken cancellationToken);

    /// <summary>Whether the server can be reached now.</summary>
    Task<bool> ServerReachableAsync(CancellationToken cancellationToken);

    /// <summary>Writes the reset down for the next start, unless a block stands in the way.</summary>
    Task<FactoryResetStaged> StageAsync(FactoryResetStageRequest request, CancellationToken cancellationToken);
}
