using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// The alert tally of a build that evaluates alerts: it runs the same evaluation the Alert Centre
/// uses and counts what the strip would show.
/// </summary>
[EditionFeature(Feature.AlertEngine)]
public sealed class EvaluatedAlertTally : IAlertTally
{
    private readonly EvaluateAlertsOperation evaluate;

    public EvaluatedAlertTally(EvaluateAlertsOperation evaluate)
    {
        ArgumentNullException.ThrowIfNull(evaluate);

        this.evaluate = evaluate;
    }

    public bool IsComposed => true;

    /// <summary>The evaluation itself needs the dashboard key, so the tally asks for the same.</summary>
    public bool Permits(IPermissionSet permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        return permissions.Has(Permissions.DashboardView);
    }

    /// <summary>
    /// Counts the alerts that are shown and not hidden from the strip; a refused evaluation reads
    /// as an empty tally.
    /// </summary>
    public async Task<AlertTallyReading> ReadAsync(UserActor actor, DateOnly day, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var outcome = await evaluate.InvokeAsync(actor, day, cancellationToken).ConfigureAwait(false);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            return default;
        }

        var shown = outcome.Result.Shown.Where(alert => !alert.HiddenFromStrip).ToList();
        return new AlertTallyReading(
            shown.Count,
            shown.Any(alert => alert.Definition.Severity == AlertSeverity.Critical));
    }
}
