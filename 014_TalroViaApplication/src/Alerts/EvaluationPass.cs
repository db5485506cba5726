using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// What one evaluation gathered: the alerts found, and the masters that answered (even with a
/// count of zero), so only those can close their open episodes.
/// </summary>
[EditionFeature(Feature.BackOffice)]
internal sealed class EvaluationPass
{
    /// <summary>The alerts whose count was above zero, in the order they were evaluated.</summary>
    public List<ActiveAlert> Found { get; } = [];

    /// <summary>The ids of every master that produced a reading in this pass.</summary>
    public HashSet<string> Answered { get; } = new(StringComparer.Ordinal);
}
