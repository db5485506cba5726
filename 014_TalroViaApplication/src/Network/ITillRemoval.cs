/*
 * Declares removing a till by identifier and reason, where evenIfItStillHoldsWork defaults to
 * false.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

[EditionFeature(Feature.LanSync)]
public interface ITillRemoval
{
    Task<TillRemovalOutcome> RemoveAsync(Guid deviceUid, string reason, bool evenIfItStillHoldsWork = false, CancellationToken cancellationToken = default);
}
