/*
 * Declares the four account server calls: identify, create a business, add a device, and check in.
 * Each wraps its own response in AccessCallResult and takes an optional cancellation token.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IAccessCloudClient
{
    Task<AccessCallResult<IdentifyResult>> IdentifyAsync(IdentifyRequest request, CancellationToken cancellationToken = default);
    Task<AccessCallResult<BusinessCreated>> CreateBusinessAsync(CreateBusinessRequest request, CancellationToken cancellationToken = default);
    Task<AccessCallResult<DeviceAdded>> AddDeviceAsync(AddDeviceRequest request, CancellationToken cancellationToken = default);
    Task<AccessCallResult<CheckInResult>> CheckInAsync(CheckInRequest request, CancellationToken cancellationToken = default);
}
