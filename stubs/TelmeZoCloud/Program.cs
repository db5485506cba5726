// Stand-in for the TelmeZo cloud: starts the loopback HTTPS server.
//   dotnet run --project stubs/TelmeZoCloud -- --port 5443 [--data records.json] [--cert cert.pem] [--google-keys keys.json]
// (or TELMEZO_CLOUD_PORT, TELMEZO_CLOUD_DATA, TELMEZO_CLOUD_CERT, TELMEZO_CLOUD_GOOGLE_KEYS). Port 0 takes a free port.
// --google-keys is the key set the Google sign-in stand-in writes with its --keys; without it, sign-in is answered
// as not available.
// The program reaches it with BRARIVAN_CLOUD_API_BASE_URL=https://127.0.0.1:PORT/v1/ and trusts the
// certificate written to --cert, for example with SSL_CERT_FILE pointing at it.
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using TelmeZoCloud;

var port = int.Parse(Option(args, "--port", "TELMEZO_CLOUD_PORT") ?? "0", System.Globalization.CultureInfo.InvariantCulture);
var dataFile = Option(args, "--data", "TELMEZO_CLOUD_DATA");
var certFile = Option(args, "--cert", "TELMEZO_CLOUD_CERT") ?? Path.Combine(Path.GetTempPath(), "telmezo-cloud-cert.pem");
var googleKeys = Option(args, "--google-keys", "TELMEZO_CLOUD_GOOGLE_KEYS");

var certificate = LoopbackCertificate.Create(certFile);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Loopback only: the stand-in is never reachable from another machine.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var api = new CloudApi(CloudRecords.Open(dataFile), googleKeys is null ? null : new GoogleIdentity(googleKeys));
app.Run(api.HandleAsync);
await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
Console.WriteLine($"TelmeZo cloud stand-in listening on {address}/v1/ (certificate: {certFile})");
await app.WaitForShutdownAsync();

static string? Option(string[] args, string name, string variable)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(variable);
}
