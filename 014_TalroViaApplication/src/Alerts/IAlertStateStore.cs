using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// The remembered alert episodes: which ones are open now, and the log of those that were seen
/// or fixed.
/// </summary>
[EditionFeature(Feature.StockAlerts)]
public interface IAlertStateStore
{
    /// <summary>Every episode still open, keyed by alert and subject.</summary>
    IReadOnlyDictionary<(string AlertId, Guid Subject), AlertEpisode> ReadOpen();

    /// <summary>
    /// Opens or updates the <paramref name="found"/> episodes and closes the
    /// <paramref name="cleared"/> ones into history, all stamped <paramref name="atUtc"/>.
    /// </summary>
    void Record(
        IReadOnlyList<AlertEpisodeWrite> found,
        IReadOnlyList<(string AlertId, Guid Subject)> cleared,
        DateTimeOffset atUtc);

    /// <summary>One page of the history log.</summary>
    AlertHistoryPage ReadHistory(AlertHistoryQuery query);
}
