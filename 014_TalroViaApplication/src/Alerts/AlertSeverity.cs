using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// How serious an alert is. The order matters: the dashboard lists the most severe first, and a
/// <see cref="Critical"/> alert is pinned and can never be marked as seen.
/// </summary>
[EditionFeature(Feature.AlertEngine)]
public enum AlertSeverity
{
    Information = 0,
    Warning = 1,
    Critical = 2,
}
