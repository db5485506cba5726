// Stand-in for the TelmeZo cloud: checks the Google ID token an identify call carries, against the key set the
// Google sign-in stand-in (stubs/GoogleSignIn) publishes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalroVia.Adapters.Cloud;

namespace TelmeZoCloud;

/// <summary>
/// Reads the published key set from <c>keySetFile</c> at every check (so a restarted sign-in stand-in's new key is
/// seen) and checks the token's RS256 signature, its Google issuer, its expiry, its subject and its verified e-mail.
/// </summary>
public sealed class GoogleIdentity(string keySetFile)
{
    private static readonly string[] Issuers = ["accounts.google.com", "https://accounts.google.com"];

    /// <summary>The account a token proves: its subject, e-mail and name.</summary>
    public sealed record Account(string Subject, string Email, string Name);

    /// <summary>The account <paramref name="idToken"/> proves, or the refusal to answer.</summary>
    public (Account? Account, Refusal? Refusal) Check(string idToken)
    {
        var refused = new Refusal(401, "auth.invalid_id_token");
        var parts = idToken.Split('.');
        if (parts.Length != 3)
        {
            return (null, refused);
        }
        try
        {
            using var header = JsonDocument.Parse(WireText.FromBase64Url(parts[0]));
            using var payload = JsonDocument.Parse(WireText.FromBase64Url(parts[1]));
            var keys = GoogleJsonWebKeySet.Parse(File.ReadAllText(keySetFile));
            if (Text(header.RootElement, "alg") != "RS256" || Text(header.RootElement, "kid") is not { } kid
                || keys.Find(kid) is not { Modulus: { } modulus, Exponent: { } exponent })
            {
                return (null, refused);
            }
            using var rsa = RSA.Create(new RSAParameters { Modulus = WireText.FromBase64Url(modulus), Exponent = WireText.FromBase64Url(exponent) });
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), WireText.FromBase64Url(parts[2]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return (null, refused);
            }

            var claims = payload.RootElement;
            if (!Issuers.Contains(Text(claims, "iss")) || !claims.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var expires)
                || DateTimeOffset.FromUnixTimeSeconds(expires) <= DateTimeOffset.UtcNow
                || Text(claims, "sub") is not { Length: > 0 } subject || Text(claims, "email") is not { Length: > 0 } email)
            {
                return (null, refused);
            }
            return claims.TryGetProperty("email_verified", out var verified) && verified.ValueKind == JsonValueKind.True
                ? (new Account(subject, email, Text(claims, "name") ?? email), null)
                : (null, new Refusal(403, "auth.email_unverified"));
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException or InvalidOperationException)
        {
            return (null, refused);
        }
        catch (IOException)
        {
            return (null, new Refusal(503, "auth.sign_in_unavailable"));
        }
    }

    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
