using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// One occurrence of alert evaluation: the <see cref="Alerts"/> are the
/// triage list, each with its <see cref="ActiveAlert.Show"/> already decided.
/// </summary>
[EditionFeature(Feature.Alerts)]
public readonly record struct AlertEvaluation(
    DateOnly Occurrence,
    IReadOnlyList<ActiveAlert>? Alerts)
{
    /// <summary>The triage list, normalised to an empty list when unset.</summary>
    public IReadOnlyList<ActiveAlert> Rows => Alerts ?? [];

    /// <summary>
    /// The dashboard's banners: alerts marked to be shown, most severe first,
    /// then by age.
    /// </summary>
    public IReadOnlyList<ActiveAlert> Shown => [.. Rows
        .Where(alert => alert.Show)
        .OrderByDescending(alert => alert.Definition.Severity)
        .ThenBy(alert => alert.Occurrence)];
}
