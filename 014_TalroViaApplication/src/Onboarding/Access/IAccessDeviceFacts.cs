/*
 * Declares an asynchronous read of this device's facts for the access flow.
 */
namespace TalroVia.Application.Onboarding.Access;

public interface IAccessDeviceFacts
{
    Task<AccessDeviceFacts> ReadAsync(CancellationToken cancellationToken = default);
}
