/*
 * Starts TelmeZoCloud.dll alone, with no Google key set, and talks to it as one freshly keyed
 * device through the program's signed cloud client. Creating the business twice with one request
 * must give one business and no licence. An identify call with a token that is not a JWT must
 * fail.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using TalroVia.Adapters.Cloud;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Tests.Adapters;

public sealed class CloudOnboardingTests
{
    [Fact]
    public async Task Onboarding_through_the_cloud_client_registers_the_business_and_issues_no_licence()
    {
        // Each run gets its own PEM path, which the finally block deletes.
        string certificate = Path.Combine(Path.GetTempPath(), "telmezo-test-" + Guid.NewGuid().ToString("N") + ".pem");
        using Process cloud = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "TelmeZoCloud.dll"), "--port", "0", "--cert", certificate])
        {
            RedirectStandardOutput = true,
        })!;
        try
        {
            string banner = (await cloud.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!;
            // The base URI, /v1/ included, is cut straight from the banner, so the port chosen for
            // --port 0 needs no separate parsing.
            Uri baseUri = new(Regex.Match(banner, @"https://127\.0\.0\.1:\d+/v1/").Value);
            X509Certificate2 pinned = X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(certificate));
            SocketsHttpHandler handler = new();
            // Trusts exactly the certificate the server wrote to --cert, compared byte for byte.
            handler.SslOptions.RemoteCertificateValidationCallback =
                (_, cert, _, _) => cert is not null && cert.GetRawCertData().AsSpan().SequenceEqual(pinned.RawData);
            using HttpClient http = new(handler);

            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The transport's factory rebuilds the key from these bytes on every call, so each
            // signature uses a new ECDsa rather than the key itself.
            byte[] pkcs8 = key.ExportPkcs8PrivateKey();
            Guid deviceId = Guid.NewGuid();
            FlsDeviceHttpTransport transport = new(http, deviceId, () =>
            {
                ECDsa copy = ECDsa.Create();
                copy.ImportPkcs8PrivateKey(pkcs8, out _);
                return copy;
            }, () => DateTimeOffset.UtcNow);
            AccessCloudHttpClient client = new(http, transport, baseUri, () => DateTimeOffset.UtcNow);
            AccessDevice device = new(deviceId, key.ExportSubjectPublicKeyInfo(), RandomNumberGenerator.GetBytes(32), "1.2.0", AccessPlatform.Linux, "Debian");
            MachineSignalHashes signals = new(AccessPlatform.Linux, SHA256.HashData("i"u8.ToArray()), SHA256.HashData("h"u8.ToArray()), null);
            SoftFingerprint soft = new(AccessPlatform.Linux, SHA256.HashData("i"u8.ToArray()), "Debian", "cpu", 8, 16);

            // The address is optional on the form; the owner left it empty.
            CreateBusinessRequest create = new(null!, Guid.NewGuid(), AccessBusinessType.Bakery, "PK",
                new AccessBusinessProfile("Corner Bakery", "Ayesha", "Lahore", null, "+923001234567", new TaxRegistration("NTN", "1234567")),
                "admin", "Ayesha", device, soft, signals, ProductEdition.Basic, "till-1");
            AccessCallResult<BusinessCreated> created = await client.CreateBusinessAsync(create);
            Assert.True(created.Succeeded, created.Failure?.ToString());
            Assert.Null(created.Value!.IssuedTrial);
            Assert.DoesNotContain(created.Value.Standing.Standing, new[] { CloudStanding.Active, CloudStanding.Trial });

            // The repeat carries the same idempotency key, so it must come back with the business
            // already made.
            AccessCallResult<BusinessCreated> again = await client.CreateBusinessAsync(create);
            Assert.Equal(created.Value.BusinessId, again.Value?.BusinessId);

            // "not-a-token" does not have three dot-separated parts, and this cloud was started
            // without --google-keys; only the failure is checked.
            AccessCallResult<IdentifyResult> identify = await client.IdentifyAsync(new IdentifyRequest("not-a-token", device, signals, ProductEdition.Basic));
            Assert.False(identify.Succeeded);
        }
        finally
        {
            cloud.Kill();
            File.Delete(certificate);
        }
    }
}
