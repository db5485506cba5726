using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Licensing
{
    /// <summary>Why a device's call to the cloud failed.</summary>
    public enum DeviceCloudFailure
    {
        /// <summary>
        /// None means the call succeeded.
        /// </summary>
        None,
        NetworkUnavailable,
        DeviceAuthenticationFailed,
        /// <summary>
        /// The device is known but waits for staff to activate it.
        /// </summary>
        AwaitingStaffActivation,
        ServerRejected,
        ProtocolInvalid,
    }

    /// <summary>The transport that sends device-authenticated requests to the cloud.</summary>
    public interface IDeviceAuthenticatedTransport
    {
        /// <summary>
        /// Failures are reported in the response rather than thrown.
        /// </summary>
        Task<DeviceCloudResponse> SendAsync(DeviceCloudRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// False where no request can be sent now.
        /// </summary>
        bool IsAvailable { get; }
    }

    /// <summary>Where the device's last check-in is kept.</summary>
    [EditionFeature(Feature.Licensing)]
    public interface IDeviceCheckInStore
    {
        DeviceCheckInState Read();
        /// <summary>
        /// Overwrites the one kept check-in.
        /// </summary>
        void Write(DeviceCheckInState state);
    }

    /// <summary>Where the cloud recovery secret is kept, with a staged replacement.</summary>
    public interface ICloudRecoverySecretStore
    {
        /// <summary>
        /// A new secret is created and kept where none exists.
        /// </summary>
        byte[] LoadOrCreate();
        byte[] LoadActive();
        /// <summary>
        /// Staging leaves the active secret in use until PromoteStaged.
        /// </summary>
        byte[] StageNew();
        bool HasStaged();
        /// <summary>
        /// Makes the staged secret the active one.
        /// </summary>
        void PromoteStaged();
    }
}
