/*
 * Forwards the finish request for a telephone-granted trial to a delegate given at construction,
 * passing the cancellation token through and returning its task as is.
 */
using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

[EditionFeature(Feature.Licensing)]
internal sealed class TelephoneSetupCompletion : ITelephoneSetupCompletion
{
    private readonly Func<TelephoneGrant, CancellationToken, Task<bool>> finish;

    public TelephoneSetupCompletion(
        Func<TelephoneGrant, CancellationToken, Task<bool>> finish)
    {
        this.finish = finish;
    }

    public Task<bool> FinishAsync(
        TelephoneGrant trial,
        CancellationToken cancellationToken = default)
    {
        // A null trial throws synchronously here rather than as a faulted task.
        ArgumentNullException.ThrowIfNull(trial);
        return finish(trial, cancellationToken);
    }
}
