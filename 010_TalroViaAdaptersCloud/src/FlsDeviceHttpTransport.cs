/*
 * Sends one HTTP request signed with the device's ECDSA key. The signing string is built from a
 * fixed scheme tag, the upper-cased method, the path and query, the device id, a millisecond UTC
 * timestamp, a random 16-byte nonce and a SHA-256 body digest. It is signed with SHA-256, and
 * these parts are carried in custom headers. The key comes from the supplied delegate on each call
 * and is disposed afterwards. Error statuses are returned as data together with any Retry-After
 * delay. Only HttpRequestException is wrapped as DeviceNetworkException, and a missing key raises
 * DeviceAuthenticationException.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Application.Licensing;

namespace TalroVia.Adapters.Cloud;

/// <summary>Signs an HTTP request with the TalroVia device and returns the observed HTTP response.</summary>
public sealed class FlsDeviceHttpTransport : IDeviceAuthenticatedTransport
{
    private readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
    private readonly HttpClient client;
    private readonly Guid deviceId;
    /// <summary>
    /// May return null when no key exists; each key it returns is disposed by this class after use.
    /// </summary>
    private readonly Func<ECDsa?> loadPrivateKey;
    /// <summary>
    /// The injected clock supplies both the signed timestamp and the reference time for Retry-After
    /// dates.
    /// </summary>
    private readonly Func<DateTimeOffset> now;

    public FlsDeviceHttpTransport(HttpClient client, Guid deviceId, Func<ECDsa?> loadPrivateKey, Func<DateTimeOffset> now)
    {
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.deviceId = deviceId;
        this.loadPrivateKey = loadPrivateKey ?? throw new ArgumentNullException(nameof(loadPrivateKey));
        this.now = now ?? throw new ArgumentNullException(nameof(now));
    }

    public bool IsAvailable
    {
        get
        {
            using ECDsa? key = loadPrivateKey();
            // Loads a key only to test that one exists, then disposes it at once.
            return key is not null;
        }
    }

    /// <summary>Converts a Retry-After response header to the remaining duration on the supplied clock.</summary>
    /// <returns>Zero when the wait has already elapsed, otherwise the remaining wait on the supplied clock; null when absent.</returns>
    public static TimeSpan? RetryAfterOf(HttpResponseMessage response, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(response);
        var retryAfter = response.Headers.RetryAfter;
        // Delta takes precedence over Date. A Date of 12:00:30 read at 12:00:00 gives 30 seconds,
        // and a header with neither gives null.
        TimeSpan? delay = retryAfter?.Delta ?? retryAfter?.Date - now;
        // A null delay compares false and passes through unchanged; a Date already past, for
        // example 5 seconds ago, is clamped to zero.
        return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
    }

    public async Task<DeviceCloudResponse> SendAsync(DeviceCloudRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        using ECDsa key = loadPrivateKey() ?? throw new DeviceAuthenticationException();
        // The format always appends Z, so converting to UTC first keeps that suffix accurate.
        DateTimeOffset issuedAt = now().ToUniversalTime();
        string timestamp = issuedAt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        byte[] nonce = new byte[16];
        random.GetBytes(nonce);
        string nonceText = Base64Url(nonce);
        // A null body is treated as empty, so the digest is then the hash of zero bytes.
        byte[] content = request.Body ?? [];
        string digest = Base64Url(SHA256.HashData(content));
        // Only the path and query are signed, not the scheme or host.
        string path = request.Uri.PathAndQuery;
        string signingString = string.Join(
            '\n',
            "FLS-Device v1",
            request.Method.ToUpperInvariant(),
            path,
            deviceId.ToString(),
            timestamp,
            nonceText,
            digest);
        // IEEE P1363 format yields r and s as two equal-width halves rather than DER.
        byte[] signature = key.SignData(
            Encoding.UTF8.GetBytes(signingString),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
         using HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(request.Method), request.Uri);
         // Content is always attached, but a Content-Type is set only when there are bytes to
         // describe.
         message.Content = new ByteArrayContent(content);
         if (content.Length > 0)
         {
             message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
         }
         // The Authorization value only names the scheme; the signature itself travels in
         // X-FLS-Signature.
         message.Headers.TryAddWithoutValidation("Authorization", "FLS-Device v1");
         message.Headers.TryAddWithoutValidation("X-FLS-Device", deviceId.ToString());
         message.Headers.TryAddWithoutValidation("X-FLS-Timestamp", timestamp);
         message.Headers.TryAddWithoutValidation("X-FLS-Nonce", nonceText);
         message.Headers.TryAddWithoutValidation("X-FLS-Signature", Base64Url(signature));
         if (request.Headers is { } extraHeaders)
         {
             foreach (var header in extraHeaders)
             {
                 // Extra headers are not part of the signing string. A name already present gets
                 // an added value instead of a replacement.
                 message.Headers.TryAddWithoutValidation(header.Key, header.Value);
             }
         }

         try
         {
             using HttpResponseMessage response = await client.SendAsync(message, cancellationToken).ConfigureAwait(false);
             int status = (int)response.StatusCode;
            byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // The clock is read again so a Retry-After date is measured against the time the
            // response arrived.
            return new DeviceCloudResponse(status, body, RetryAfterOf(response, now()));
        }
        catch (HttpRequestException exception)
        {
            // Only HttpRequestException is wrapped; cancellation and other exceptions propagate
            // unchanged.
            throw new DeviceNetworkException(exception);
        }
    }

    /// <summary>
    /// Produces unpadded base64url, so a 16-byte nonce becomes 22 characters instead of 24.
    /// </summary>
    private static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
}

/// <summary>Raised when the device's private key cannot be loaded.</summary>
public sealed class DeviceAuthenticationException : Exception
{
}

/// <summary>Raised when the HTTP transport cannot complete.</summary>
public sealed class DeviceNetworkException : Exception
{
    public DeviceNetworkException(Exception inner) : base("The cloud transport is unavailable.", inner)
    {
    }
}
