// Stand-in for Google's sign-in: the RSA key its ID tokens are signed with, and the key set that publishes it.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GoogleSignInStandIn;

/// <summary>A fresh 2048-bit RSA key made at each start, named by a <c>kid</c> taken from its modulus.</summary>
public sealed class SigningKey
{
    private readonly RSA rsa = RSA.Create(2048);

    public SigningKey()
    {
        var parameters = rsa.ExportParameters(false);
        Modulus = Base64Url(parameters.Modulus);
        Exponent = Base64Url(parameters.Exponent);
        KeyId = Convert.ToHexStringLower(SHA256.HashData(parameters.Modulus)[..20]);
    }

    public string KeyId { get; }

    private string Modulus { get; }

    private string Exponent { get; }

    /// <summary>The published key set: one RS256 signing key.</summary>
    public string KeySetJson() => JsonSerializer.Serialize(new
    {
        keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid = KeyId, n = Modulus, e = Exponent } },
    });

    /// <summary>A compact JWS (RS256) over <paramref name="claims"/>, its header naming this key.</summary>
    public string Sign(object claims)
    {
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", kid = KeyId, typ = "JWT" }));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = rsa.SignData(Encoding.ASCII.GetBytes(header + "." + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return header + "." + payload + "." + Base64Url(signature);
    }

    public static string Base64Url(ReadOnlySpan<byte> bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
