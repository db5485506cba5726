using System.Net.Http.Headers;
using System.Text;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Diagnostics;
using TelmeZo.Contracts;
using WireJson = System.Text.Json.JsonSerializer;
using WireException = System.Text.Json.JsonException;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// The device's one <see cref="IAccessCloudClient"/>. It signs the
/// business-changing posts and the edition notice through
/// <see cref="IDeviceAuthenticatedTransport.SendAsync"/>, and it sends only
/// <c>POST /onboarding/identify</c> unsigned.
/// A response that cannot be read back or that carries a status this client
/// does not know is a failure, not an assumption.
/// </summary>
public sealed class AccessCloudHttpClient : IAccessCloudClient, IEditionNoticeClient
{
    /// <summary>The log area ahead of every ledger line.</summary>
    public const string LogArea = "cloud.access";

    /// <summary>A response body the client could not read back into its answer.</summary>
    public const string UnreadableAnswer = "client.unreadable_answer";

    /// <summary>The storage could not produce the device proof for the call.</summary>
    public const string DeviceKeyUnavailable = "client.device_key_unavailable";

    private const string JsonMediaType = "application/json";

    private readonly HttpClient http;
    private readonly IDeviceAuthenticatedTransport signing;
    private readonly Uri baseUri;
    private readonly Func<DateTimeOffset> now;
    private readonly ILog log;

    public AccessCloudHttpClient(
        HttpClient http, IDeviceAuthenticatedTransport signing, Uri baseUri, Func<DateTimeOffset> now, ILog? log = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(signing);
        ArgumentNullException.ThrowIfNull(baseUri);
        ArgumentNullException.ThrowIfNull(now);
        this.http = http;
        this.signing = signing;
        // Normalising here means every path below resolves under one https base that ends in a
        // slash; a relative or non-https base throws at construction instead of at the first call.
        this.baseUri = CloudEndpoint.Normalise(baseUri);
        this.now = now;
        // With no log given, failures are still classified and returned, only not written
        // anywhere.
        this.log = log ?? NullLog.Instance;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The only call that travels unsigned.
    /// </remarks>
    public async Task<AccessCallResult<IdentifyResult>> IdentifyAsync(
        IdentifyRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = Serialise(AccessCloudMapping.ToWire(request));
        // Identify is posted without the device proof, so it never passes through the signing
        // transport and cannot fail with the device-key failure.
        var reply = await SendUnsignedAsync("onboarding/identify", body, cancellationToken).ConfigureAwait(false);
        return Answer<OnboardingIdentifyResponse, IdentifyResult>(
            "identify", reply, success: [200], sentTicket: false,
            map: AccessCloudMapping.FromWire);
    }

    /// <inheritdoc />
    public async Task<AccessCallResult<BusinessCreated>> CreateBusinessAsync(
        CreateBusinessRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = Serialise(AccessCloudMapping.ToWire(request));
        var reply = await SendSignedAsync("onboarding/businesses", body, request.IdempotencyKey, request.Ticket, cancellationToken)
            .ConfigureAwait(false);
        // Both 201 and 200 count as success, so a repeated post with the same idempotency key that
        // the server answers with 200 still reads as created.
        return Answer<OnboardingBusinessResponse, BusinessCreated>(
            "create_business", reply, success: [201, 200], sentTicket: !string.IsNullOrEmpty(request.Ticket),
            map: AccessCloudMapping.FromWire);
    }

    /// <inheritdoc />
    public async Task<AccessCallResult<DeviceAdded>> AddDeviceAsync(
        AddDeviceRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = Serialise(AccessCloudMapping.ToWire(request));
        var reply = await SendSignedAsync("onboarding/devices", body, request.IdempotencyKey, request.Ticket, cancellationToken)
            .ConfigureAwait(false);
        return Answer<OnboardingDeviceResponse, DeviceAdded>(
            "add_device", reply, success: [201, 200], sentTicket: !string.IsNullOrEmpty(request.Ticket),
            map: AccessCloudMapping.FromWire);
    }

    /// <inheritdoc />
    public async Task<AccessCallResult<CheckInResult>> CheckInAsync(
        CheckInRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = Serialise(AccessCloudMapping.ToWire(request));
        // Check-in carries neither an idempotency key nor a ticket, so an expired-ticket code on
        // it is read as Unreachable.
        var reply = await SendSignedAsync("devices/self/check-in", body, idempotencyKey: null, ticket: null, cancellationToken)
            .ConfigureAwait(false);
        return Answer<DeviceCheckInResponse, CheckInResult>(
            "check_in", reply, success: [200], sentTicket: false,
            map: AccessCloudMapping.FromWire);
    }

    /// <inheritdoc />
    public async Task<AccessCallResult<EditionNoticeAccepted>> SendEditionNoticeAsync(
        EditionNoticeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var body = Serialise(AccessCloudMapping.ToWire(request));
        var reply = await SendSignedAsync("devices/self/edition-notice", body, idempotencyKey: null, ticket: null, cancellationToken)
            .ConfigureAwait(false);
        // The notice's answer body is not read; any 2xx status is its
        // acceptance.
        if (reply.Failure is null && reply.Status is >= 200 and < 300)
        {
            return AccessCallResult.Answered(EditionNoticeAccepted.Instance);
        }
        // A non-2xx notice is classified as if no ticket was sent, because the notice never
        // carries one.
        var failure = reply.Failure ?? AccessFailures.From(reply.Status, reply.Body, reply.RetryAfter, false);
        log.Write(LogLevel.Information, LogArea, "call_failed",
            LogField.Text("call", "edition_notice"), LogField.Number("status", reply.Status),
            LogField.Text("kind", failure.Kind.ToString()), LogField.Text("code", failure.Code),
            LogField.Text("field", failure.Field));
        return AccessCallResult.Failed<EditionNoticeAccepted>(failure);
    }

    private static byte[] Serialise<T>(T wire) => WireJson.SerializeToUtf8Bytes(wire, ContractJson.Options);

    /// <summary>
    /// Maps one raw answer. Transport failure, an off-contract status and a
    /// body that does not bind to the answer's own fields are each their own
    /// failure; only the statuses in <paramref name="success"/> succeed. A
    /// mapping mistake — the body read back but the model would not hold it —
    /// is answered as an unreadable answer, not as a success the caller could
    /// not trust.
    /// </summary>
    private AccessCallResult<TResult> Answer<TWire, TResult>(
        string call, Reply reply, int[] success, bool sentTicket, Func<TWire, TResult> map)
        where TWire : class where TResult : class
    {
        // A transport failure already set on the reply skips status and body checks entirely, so
        // its status of 0 is never matched against the success list.
        AccessCallFailure? failure = reply.Failure;
        TResult? value = null;
        if (failure is null)
        {
            // A status outside the success list is classified from the error envelope even when it
            // is itself a 2xx, such as 204 on identify.
            if (Array.IndexOf(success, reply.Status) >= 0)
            {
                try
                {
                    var wire = WireJson.Deserialize<TWire>(reply.Body, ContractJson.Options);
                    // A JSON null body or a map that returns null both end here as an unreadable
                    // answer rather than a null success.
                    value = wire is null ? null : map(wire);
                    if (value is null)
                    {
                        failure = new AccessCallFailure(
                            AccessCallFailureKind.Other, UnreadableAnswer, string.Empty, null, reply.Status);
                    }
                }
                catch (WireException)
                {
                    failure = new AccessCallFailure(
                        AccessCallFailureKind.Other, UnreadableAnswer, string.Empty, null, reply.Status);
                }
                catch (FormatException)
                {
                    failure = new AccessCallFailure(
                        AccessCallFailureKind.Other, UnreadableAnswer, string.Empty, null, reply.Status);
                }
            }
            else
            {
                failure = AccessFailures.From(reply.Status, reply.Body, reply.RetryAfter, sentTicket);
            }
        }
        if (failure is not null)
        {
            log.Write(LogLevel.Information, LogArea, "call_failed",
                LogField.Text("call", call), LogField.Number("status", reply.Status),
                LogField.Text("kind", failure.Kind.ToString()), LogField.Text("code", failure.Code),
                LogField.Text("field", failure.Field));
            return AccessCallResult.Failed<TResult>(failure);
        }
        // value is non-null here because every path that leaves it null also sets a failure.
        return AccessCallResult.Answered(value!);
    }

    private async Task<Reply> SendUnsignedAsync(string path, byte[] body, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, path))
        {
            Content = new ByteArrayContent(body),
        };
        // The charset is set explicitly so the body's UTF-8 bytes from SerializeToUtf8Bytes are
        // declared as such.
        message.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonMediaType) { CharSet = Encoding.UTF8.WebName };
        try
        {
            using var response = await http.SendAsync(message, cancellationToken).ConfigureAwait(false);
            var answer = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // RetryAfter is read against the injected clock, so a date-form Retry-After becomes a
            // span measured from now().
            return new Reply((int)response.StatusCode, answer, FlsDeviceHttpTransport.RetryAfterOf(response, now()), null);
        }
        catch (HttpRequestException)
        {
            return Reply.NoAnswer;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Reply.NoAnswer;
        }
    }

    private async Task<Reply> SendSignedAsync(
        string path, byte[] body, Guid? idempotencyKey, string? ticket, CancellationToken cancellationToken)
    {
        // Ordinal keys keep header names exactly as written, with no case folding between the two
        // entries.
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        if (idempotencyKey is { } key)
        {
            // The "D" format gives the hyphenated 36-character form, for example
            // 00000000-0000-0000-0000-000000000000 shape, independent of culture.
            headers["Idempotency-Key"] = key.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
        }
        // An empty ticket is treated the same as none and no ticket header is sent.
        if (!string.IsNullOrEmpty(ticket))
        {
            headers["X-Onboarding-Ticket"] = ticket;
        }
        try
        {
            var answer = await signing.SendAsync(
                new DeviceCloudRequest("POST", new Uri(baseUri, path), body, headers), cancellationToken)
                .ConfigureAwait(false);
            return new Reply(answer.StatusCode, answer.Body, answer.RetryAfter, null);
        }
        // The signed transport could not reach the licence server, so the
        // failure is "the server did not answer" rather than an unknown.
        catch (DeviceNetworkException)
        {
            return Reply.NoAnswer;
        }
        // A lost connection or a timeout that is not the caller's
        // cancellation is no answer.
        catch (HttpRequestException)
        {
            return Reply.NoAnswer;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Reply.NoAnswer;
        }
        catch (DeviceAuthenticationException)
        {
            return new Reply(0, [], null, new AccessCallFailure(
                AccessCallFailureKind.Other, DeviceKeyUnavailable, string.Empty));
        }
    }

    private sealed record Reply(int Status, byte[] Body, TimeSpan? RetryAfter, AccessCallFailure? Failure)
    {
        /// <summary>
        /// One shared no-answer reply: status 0, empty body, no retry hint.
        /// </summary>
        public static readonly Reply NoAnswer = new(
            0, [], null, new AccessCallFailure(AccessCallFailureKind.Unreachable, string.Empty, string.Empty));

        /// <summary>
        /// Only the status is printed, keeping the body out of any log or debugger text.
        /// </summary>
        public override string ToString()
            => FormattableString.Invariant($"{nameof(Reply)} {{ {nameof(Status)} = {Status} }}");
    }
}
