/*
 * Posts telemetry JSON to two device-scoped paths under a base URI through a transport that
 * authenticates the device. Both public methods share one send routine that encodes the body as
 * UTF-8, sends it as a POST and maps the outcome. Any 2xx status is success with the body, 401 is
 * a device-authentication failure and every other status is a server rejection. HTTP failures and
 * cancellations the caller did not request count as the network being unavailable.
 */
using System.Net.Http;
using System.Text;
using TalroVia.Application.Licensing;
using TalroVia.Application.Telemetry;

namespace TalroVia.Adapters.Cloud;

/// <summary>Sends telemetry to Cloud using the already-proved device proof, without storing another secret.</summary>
public sealed class CloudTelemetryHttpClient : ICloudTelemetryClient
{
    /// <summary>
    /// Does the device authentication. This class holds no credentials of its own.
    /// </summary>
    private readonly IDeviceAuthenticatedTransport transport;
    /// <summary>
    /// Paths are resolved relative to this URI, so it needs a trailing slash for "…/api/" to keep
    /// its last segment. Without one, that segment is replaced by the path.
    /// </summary>
    private readonly Uri baseUri;

    public CloudTelemetryHttpClient(IDeviceAuthenticatedTransport transport, Uri baseUri)
    {
        this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
        this.baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
    }

    public Task<DeviceCloudOperationResult> SendEventsAsync(string bodyJson, CancellationToken cancellationToken = default) =>
        SendAsync("devices/self/events", bodyJson, cancellationToken);

    public Task<DeviceCloudOperationResult> SendAnalyticsAsync(string bodyJson, CancellationToken cancellationToken = default) =>
        SendAsync("devices/self/analytics/batches", bodyJson, cancellationToken);

    private async Task<DeviceCloudOperationResult> SendAsync(
        string path,
        string bodyJson,
        CancellationToken cancellationToken)
    {
        // Only HttpRequestException and cancellations not requested by the caller, such as
        // timeouts, are turned into NetworkUnavailable. A cancellation the caller asked for, and
        // any other exception, propagates.
        try
        {
            var response = await transport.SendAsync(
                new DeviceCloudRequest("POST", new Uri(baseUri, path), Encoding.UTF8.GetBytes(bodyJson), null),
                cancellationToken).ConfigureAwait(false);
            // For example, 204 is success, 401 is DeviceAuthenticationFailed, and 403 or 500 is
            // ServerRejected, each with the status code kept.
            return response.StatusCode is >= 200 and < 300
                ? DeviceCloudOperationResult.Success(response.StatusCode, response.Body)
                : DeviceCloudOperationResult.Refused(
                    response.StatusCode == 401 ? DeviceCloudFailure.DeviceAuthenticationFailed : DeviceCloudFailure.ServerRejected,
                    response.StatusCode);
        }
        catch (HttpRequestException) { return DeviceCloudOperationResult.Refused(DeviceCloudFailure.NetworkUnavailable); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return DeviceCloudOperationResult.Refused(DeviceCloudFailure.NetworkUnavailable); }
    }
}
