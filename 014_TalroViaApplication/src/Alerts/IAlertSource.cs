using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Alerts;

/// <summary>
/// A registered check that contributes one alert to the evaluation, beside the built-in ones.
/// </summary>
[EditionFeature(Feature.AlertEngine)]
public interface IAlertSource
{
    /// <summary>The alert this source answers for.</summary>
    AlertDefinition Definition { get; }

    /// <summary>
    /// Reads the condition as of <paramref name="now"/>. Null means the source could not answer
    /// (or the actor may not see it), which leaves its open episodes open; an empty reading means
    /// nothing is wrong.
    /// </summary>
    Task<AlertSourceRead?> ReadAsync(UserActor actor, DateTimeOffset now, CancellationToken cancellationToken);
}
