/*
 * Declares finishing access setup, optionally reporting each finished stage through a callback.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IAccessFinishing
{
    Task<AccessFinishingOutcome> FinishAsync(Action<AccessFinishingStage>? stageFinished = null, CancellationToken cancellationToken = default);
}
