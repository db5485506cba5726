// Stand-in for the TelmeZo cloud: checks the FLS-Device signature TalroVia's FlsDeviceHttpTransport puts on a call.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;

namespace TelmeZoCloud;

/// <summary>
/// Rebuilds the signed string (scheme, method, path, device, timestamp, nonce, body digest, one per line) and
/// checks the P-256 signature against the device's public key; the timestamp must sit within
/// <see cref="ClockSkew"/> of this server's clock and the nonce must be new for the device.
/// </summary>
public static class DeviceSignature
{
    /// <summary>How far a call's timestamp may sit from this server's clock.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>The device the call says it comes from, or null when the header is missing.</summary>
    public static string? DeviceOf(HttpRequest request)
        => request.Headers["X-FLS-Device"].FirstOrDefault();

    /// <summary>Null when the call is properly signed by <paramref name="publicKey"/>; otherwise the refusal to answer.</summary>
    public static Refusal? Check(HttpRequest request, byte[] body, string publicKey, CloudRecords records)
    {
        var device = DeviceOf(request);
        var timestamp = request.Headers["X-FLS-Timestamp"].FirstOrDefault();
        var nonce = request.Headers["X-FLS-Nonce"].FirstOrDefault();
        var signature = request.Headers["X-FLS-Signature"].FirstOrDefault();
        if (!string.Equals(request.Headers.Authorization.FirstOrDefault(), "FLS-Device v1", StringComparison.Ordinal)
            || device is null || timestamp is null || nonce is null || signature is null)
        {
            return new Refusal(401, "device.signature_missing");
        }

        if (!DateTimeOffset.TryParseExact(timestamp, "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var issuedAt)
            || (DateTimeOffset.UtcNow - issuedAt).Duration() > ClockSkew)
        {
            return new Refusal(401, "device.clock_skew");
        }

        // The path is the request target exactly as the client sent it, query included.
        var path = request.HttpContext.Features.Get<IHttpRequestFeature>()?.RawTarget
                   ?? request.PathBase + request.Path + request.QueryString;
        var signed = string.Join('\n', "FLS-Device v1", request.Method.ToUpperInvariant(), path, device, timestamp, nonce,
            WireText.Base64Url(SHA256.HashData(body)));
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(WireText.FromBase64Url(publicKey), out _);
            if (!key.VerifyData(Encoding.UTF8.GetBytes(signed), WireText.FromBase64Url(signature), HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return new Refusal(401, "device.signature_invalid");
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return new Refusal(401, "device.signature_invalid");
        }

        // Checked last, so only a properly signed call spends its nonce.
        return records.TryUseNonce(device, nonce) ? null : new Refusal(409, "device.replayed_nonce");
    }
}
