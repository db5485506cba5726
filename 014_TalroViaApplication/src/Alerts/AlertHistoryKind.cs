using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// What one history row records. The values are the ones the log stores, so they never change.
/// </summary>
[EditionFeature(Feature.StockAlerts)]
public enum AlertHistoryKind
{
    /// <summary>Someone marked the alert as seen.</summary>
    Seen = 1,

    /// <summary>The condition stopped being true and its episode closed.</summary>
    Fixed = 2,
}
