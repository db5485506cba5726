// Stand-in for Google's sign-in: starts the loopback HTTPS server.
//   dotnet run --project stubs/GoogleSignIn -- --email owner@example.com --name "Shop Owner"
//       [--port 443] [--cert google-cert.pem] [--keys google-keys.json] [--client-secret SECRET]
// (or GOOGLE_SIGNIN_EMAIL, GOOGLE_SIGNIN_NAME, GOOGLE_SIGNIN_PORT, GOOGLE_SIGNIN_CERT, GOOGLE_SIGNIN_KEYS,
// GOOGLE_SIGNIN_CLIENT_SECRET). Port 0 takes a free port. The program reaches it when Google's host names
// (HostCertificate.GoogleHosts) resolve to 127.0.0.1 on this machine and the certificate written to --cert is
// trusted, for example with SSL_CERT_FILE pointing at it. --keys writes the published key set to a file, for
// the cloud stand-in's --google-keys.
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using GoogleSignInStandIn;

var email = Option(args, "--email", "GOOGLE_SIGNIN_EMAIL") ?? "owner@example.com";
var name = Option(args, "--name", "GOOGLE_SIGNIN_NAME") ?? "Shop Owner";
var port = int.Parse(Option(args, "--port", "GOOGLE_SIGNIN_PORT") ?? "443", System.Globalization.CultureInfo.InvariantCulture);
var certFile = Option(args, "--cert", "GOOGLE_SIGNIN_CERT") ?? Path.Combine(Path.GetTempPath(), "google-signin-cert.pem");
var keysFile = Option(args, "--keys", "GOOGLE_SIGNIN_KEYS");
var clientSecret = Option(args, "--client-secret", "GOOGLE_SIGNIN_CLIENT_SECRET");

var certificate = HostCertificate.Create(certFile);
var signingKey = new SigningKey();
if (keysFile is not null)
{
    File.WriteAllText(keysFile, signingKey.KeySetJson());
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Loopback only: the stand-in is never reachable from another machine.
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();
var api = new SignInApi(new SignInApi.Account(email, name), signingKey, clientSecret);
app.Run(api.HandleAsync);
await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
Console.WriteLine($"Google sign-in stand-in listening on {address} for {string.Join(", ", HostCertificate.GoogleHosts)}, signing in {email} (certificate: {certFile}{(keysFile is null ? string.Empty : ", keys: " + keysFile)})");
await app.WaitForShutdownAsync();

static string? Option(string[] args, string name, string variable)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(variable);
}
