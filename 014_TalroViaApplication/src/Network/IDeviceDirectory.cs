/*
 * Declares revoking one device by its identifier, with a reason, and reporting the outcome.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

[EditionFeature(Feature.LanSync)]
public interface IDeviceDirectory
{
    Task<DeviceRevocationOutcome> RevokeAsync(Guid deviceUid, string reason, CancellationToken cancellationToken = default);
}
