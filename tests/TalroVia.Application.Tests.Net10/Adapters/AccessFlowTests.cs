/*
 * Runs the whole access flow against real local processes: GoogleSignIn.dll and TelmeZoCloud.dll
 * start on free ports, and the cloud checks ID tokens against the key set file the sign-in process
 * writes. One HttpClient carries every call. Its connect callback sends Google's host names to the
 * sign-in process, and its TLS check pins both processes' certificates. Two freshly keyed devices
 * then sign in through AccessSignIn in turn: the first creates a business, the second is
 * identified into it and joins, and a ticket used from the wrong device is refused.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using TalroVia.Adapters.Cloud;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.Tests.Persistence;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Tests.Adapters;

public sealed class AccessFlowTests
{
    private static readonly string[] GoogleHosts = ["accounts.google.com", "oauth2.googleapis.com", "www.googleapis.com"];

    [Fact]
    public async Task Google_sign_in_identifies_a_new_account_whose_business_and_second_computer_register_without_a_licence()
    {
        string folder = Directory.CreateTempSubdirectory("access-flow-").FullName;
        // Both processes get this one path: the sign-in process writes its key set there (--keys),
        // and the cloud reads it (--google-keys) on every token check.
        string keys = Path.Combine(folder, "google-keys.json");
        (Process google, int googlePort) = await StartAsync("GoogleSignIn.dll", "--port", "0", "--cert", Path.Combine(folder, "google.pem"),
            "--keys", keys, "--email", "ayesha@corner.test", "--name", "Ayesha Khan", "--client-secret", "test-secret");
        (Process cloud, int cloudPort) = await StartAsync("TelmeZoCloud.dll", "--port", "0", "--cert", Path.Combine(folder, "cloud.pem"), "--google-keys", keys);
        try
        {
            // This machine's settings stand in for the test's handler: Google's names reach the stand-in, and each
            // stand-in's own certificate is trusted.
            byte[][] pinned = [.. new[] { "google.pem", "cloud.pem" }.Select(name =>
                X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(folder, name))).RawData)];
            // Redirects are off so that Browser can read the consent page's Location header and
            // make that second request itself.
            SocketsHttpHandler handler = new()
            {
                AllowAutoRedirect = false,
                ConnectCallback = async (context, token) =>
                {
                    Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    bool google = GoogleHosts.Contains(context.DnsEndPoint.Host);
                    await socket.ConnectAsync(google ? "127.0.0.1" : context.DnsEndPoint.Host, google ? googlePort : context.DnsEndPoint.Port, token);
                    return new NetworkStream(socket, ownsSocket: true);
                },
            };
            // A certificate passes only when its DER bytes equal one of the two pinned PEMs. The
            // reported policy errors are ignored, so a self-signed certificate, or the loopback
            // certificate answering for a Google name, is accepted when pinned and refused
            // otherwise.
            handler.SslOptions.RemoteCertificateValidationCallback =
                (_, cert, _, _) => cert is not null && pinned.Any(raw => cert.GetRawCertData().AsSpan().SequenceEqual(raw));
            using HttpClient http = new(handler);
            Uri cloudBase = new($"https://127.0.0.1:{cloudPort}/v1/");
            GoogleSignIn signIn = new(http, new Secret(), new Entropy(), new TestClock(), new Browser(http), TimeSpan.FromSeconds(30),
                clientId: "test-client.apps.googleusercontent.com");
            GoogleSignInBrowserPage page = new("Signed in", "Go back to TalroVia.");

            (AccessCloudHttpClient firstClient, AccessDevice first) = Device(http, cloudBase);
            // Each device gets its own signing client and its own Requests, so the identify call
            // both carries that device and is signed as it.
            AccessSignInAttempt attempt = await new AccessSignIn(signIn, null, new Requests(first), new AccessIdentifier(firstClient, TimeProvider.System))
                .RunAsync(page, () => { });
            IdentifyResult identified = Assert.IsType<AccessFlowEvent.Identified>(attempt.Event).Result;
            // A first sign-in finds no business, and the account details are the ones the sign-in
            // process was started with through --email and --name.
            Assert.Equal((IdentifyRoute.NewBusiness, "ayesha@corner.test", "Ayesha Khan"), (identified.Route, identified.AccountEmail, identified.AccountDisplayName));

            CreateBusinessRequest create = new(identified.Ticket!.Value, Guid.NewGuid(), AccessBusinessType.Bakery, "PK",
                new AccessBusinessProfile("Corner Bakery", "Ayesha Khan", "Lahore", "1 Mall Road", "+923001234567", null),
                "admin", "Ayesha Khan", first, Soft, Signals, ProductEdition.Basic, "till-1");
            AccessCallResult<BusinessCreated> created = await firstClient.CreateBusinessAsync(create);
            Assert.True(created.Succeeded, created.Failure?.ToString());
            Assert.Null(created.Value!.IssuedTrial);

            // The same account on a second computer is known, with its business, and joins it; still no licence.
            (AccessCloudHttpClient secondClient, AccessDevice second) = Device(http, cloudBase);
            // The same sign-in object yields the same account, so the cloud now routes it to the
            // business created above.
            attempt = await new AccessSignIn(signIn, null, new Requests(second), new AccessIdentifier(secondClient, TimeProvider.System)).RunAsync(page, () => { });
            identified = Assert.IsType<AccessFlowEvent.Identified>(attempt.Event).Result;
            Assert.Equal((IdentifyRoute.KnownBusiness, created.Value.BusinessId), (identified.Route, identified.KnownBusiness!.Id));
            AccessCallResult<DeviceAdded> added = await secondClient
                .AddDeviceAsync(new AddDeviceRequest(identified.Ticket!.Value, Guid.NewGuid(), second, Soft, ProductEdition.Basic, "till-2"));
            // The joining computer is numbered 2 in the same business, and the next two checks
            // show that joining grants neither an Active nor a Trial standing, nor a token.
            Assert.Equal((DeviceAddedOutcome.Joined, created.Value.BusinessId, 2), (added.Value!.Outcome, added.Value.BusinessId, added.Value.ComputerNumber));
            Assert.DoesNotContain(added.Value.Standing.Standing, new[] { CloudStanding.Active, CloudStanding.Trial });
            Assert.Null(added.Value.IssuedToken);

            // A ticket is bound to the computer it was issued to.
            AccessCallResult<BusinessCreated> stolen = await secondClient.CreateBusinessAsync(
                create with { Ticket = identified.Ticket.Value, IdempotencyKey = Guid.NewGuid() });
            // The ticket came from the second device's identify call and the second client signs
            // this call, but the request still names the first device from create. The new
            // idempotency key makes it a distinct call rather than a repeat of the earlier create.
            Assert.Equal(AccessCallFailureKind.TicketDeviceMismatch, stolen.Failure?.Kind);
        }
        finally
        {
            google.Kill();
            cloud.Kill();
            Directory.Delete(folder, true);
        }
    }

    private static readonly SoftFingerprint Soft = new(AccessPlatform.Linux, SHA256.HashData("i"u8.ToArray()), "Debian", "cpu", 8, 16);

    private static readonly MachineSignalHashes Signals = new(AccessPlatform.Linux, SHA256.HashData("i"u8.ToArray()), SHA256.HashData("h"u8.ToArray()), null);

    private static async Task<(Process, int)> StartAsync(string dll, params string[] args)
    {
        Process process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, dll), .. args])
        {
            RedirectStandardOutput = true,
        })!;
        string banner = (await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!;
        return (process, int.Parse(Regex.Match(banner, @"https://127\.0\.0\.1:(\d+)").Groups[1].Value));
    }

    /// <summary>A computer: its key, its identity, and the program's cloud client signing as it.</summary>
    private static (AccessCloudHttpClient, AccessDevice) Device(HttpClient http, Uri cloudBase)
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The key is disposed when Device returns, so the transport's factory rebuilds a new ECDsa
        // from these PKCS#8 bytes each time it is called.
        byte[] pkcs8 = key.ExportPkcs8PrivateKey();
        Guid id = Guid.NewGuid();
        FlsDeviceHttpTransport transport = new(http, id, () =>
        {
            ECDsa copy = ECDsa.Create();
            copy.ImportPkcs8PrivateKey(pkcs8, out _);
            return copy;
        }, () => DateTimeOffset.UtcNow);
        // The public key goes out in SubjectPublicKeyInfo form, the form the cloud imports to
        // check this device's FLS-Device signatures.
        return (new AccessCloudHttpClient(http, transport, cloudBase, () => DateTimeOffset.UtcNow),
            new AccessDevice(id, key.ExportSubjectPublicKeyInfo(), RandomNumberGenerator.GetBytes(32), "1.2.0", AccessPlatform.Linux, "Debian"));
    }

    /// <summary>The browser: follows the consent page's redirect back to the program's loopback address.</summary>
    private sealed class Browser(HttpClient http) : ISystemBrowser
    {
        /// <summary>
        /// Returns true at once and runs two requests on a background task. It fetches the consent
        /// page, then that page's Location, which points back at the program's loopback address
        /// rather than a Google host.
        /// </summary>
        public bool TryOpen(Uri authorisationUri)
        {
            _ = Task.Run(async () =>
            {
                using HttpResponseMessage consent = await http.GetAsync(authorisationUri);
                using HttpResponseMessage back = await http.GetAsync(consent.Headers.Location);
            });
            return true;
        }
    }

    private sealed class Requests(AccessDevice device) : IIdentifyRequestFactory
    {
        public Task<IdentifyRequest> CreateAsync(string googleIdToken, CancellationToken cancellationToken = default)
            => Task.FromResult(new IdentifyRequest(googleIdToken, device, Signals, ProductEdition.Basic));
    }

    private sealed class Secret : IGoogleClientSecretProvider
    {
        public bool IsConfigured => true;

        public string Read() => "test-secret";
    }

    private sealed class Entropy : IKeyMaterialSource
    {
        public void Fill(Span<byte> destination) => RandomNumberGenerator.Fill(destination);
    }
}
