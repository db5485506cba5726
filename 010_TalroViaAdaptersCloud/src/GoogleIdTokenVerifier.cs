/*
 * Checks a Google ID token in a fixed order, and the first failure returns its verdict. It
 * requires three non-empty parts, a header and payload that are JSON objects, alg RS256 and a kid
 * found in the key set with usable RSA fields. Only then does it verify the PKCS#1 SHA-256
 * signature over the header and payload text as received. Claims then checks issuer, audience,
 * times, nonce, subject, email and email_verified. Base64url, JSON and cryptographic exceptions
 * all become Malformed. An accepted link carries the subject, the email, the effective now and the
 * name, or an empty name.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalroVia.Application.Licensing;
using TalroVia.Domain.Licensing;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// The one place a Google ID token is checked: its RS256 signature against the published key it names, then
/// the issuer, audience, times, nonce, subject and verified email. Claims are read only from the verified bytes.
/// </summary>
public static class GoogleIdTokenVerifier
{
    /// <summary>
    /// Both the bare host and the https form are accepted, compared ordinally and so
    /// case-sensitively.
    /// </summary>
    private static readonly string[] GoogleIssuers = ["accounts.google.com", "https://accounts.google.com"];

    /// <summary>Checks <paramref name="idToken"/> against <paramref name="keys"/> and <paramref name="expectations"/>.</summary>
    public static GoogleIdTokenVerification Verify(string idToken, GoogleJsonWebKeySet keys, GoogleIdTokenExpectations expectations)
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(expectations);
        // A null token becomes empty and splits into one part. "a.b" has two parts and "a..c" has
        // an empty part, so all three are Malformed.
        var parts = (idToken ?? string.Empty).Split('.');
        if (parts.Length != 3 || parts.Any(part => part.Length == 0))
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.Malformed);
        }

        try
        {
            // Invalid base64url throws FormatException, and text that is not JSON throws
            // JsonException. Both are caught below as Malformed.
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var signature = Base64Url.DecodeFromChars(parts[2]);
            // A header or payload that decodes to an array, a string or a number is refused before
            // any key is looked up.
            if (header.RootElement.ValueKind != JsonValueKind.Object || payload.RootElement.ValueKind != JsonValueKind.Object)
            {
                return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.Malformed);
            }

            // Only RS256: "none" and any symmetric algorithm are refused before a key is looked at.
            if (!string.Equals(Text(header.RootElement, "alg"), "RS256", StringComparison.Ordinal))
            {
                return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.AlgorithmNotPermitted);
            }
            // A missing kid, a non-string kid or an empty kid all give SigningKeyNotNamed.
            if (Text(header.RootElement, "kid") is not { Length: > 0 } keyId)
            {
                return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.SigningKeyNotNamed);
            }
            if (keys.Find(keyId) is not { } key)
            {
                return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.SigningKeyUnknown);
            }
            // The key must state kty "RSA". Its alg may be absent, but if present it must be
            // RS256. Both n and e must be present.
            if (!string.Equals(key.KeyType, "RSA", StringComparison.Ordinal)
                || key.Algorithm is not (null or "RS256")
                || key.Modulus is null || key.Exponent is null)
            {
                return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.SigningKeyUnsupported);
            }

            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Base64Url.DecodeFromChars(key.Modulus),
                    Exponent = Base64Url.DecodeFromChars(key.Exponent),
                });
                // The signature covers the encoded header and payload text exactly as sent, so the
                // original parts are joined with a dot rather than re-encoding the decoded JSON.
                var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.SignatureInvalid);
                }
            }

            // Claims are read only after the signature has verified.
            return Claims(payload.RootElement, expectations);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException)
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.Malformed);
        }
    }

    /// <summary>The claim checks, in order, over a payload whose signature has already verified.</summary>
    private static GoogleIdTokenVerification Claims(JsonElement claims, GoogleIdTokenExpectations expectations)
    {
        if (Text(claims, "iss") is not { } issuer || !GoogleIssuers.Contains(issuer, StringComparer.Ordinal))
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.IssuerNotGoogle);
        }
        if (!HasAudience(claims, expectations.Audience))
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.AudienceMismatch);
        }
        if (Seconds(claims, "exp") is not { } expires || Seconds(claims, "iat") is not { } issued)
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.Malformed);
        }

        var now = expectations.EffectiveNow;
        // This comparison means now >= exp + skew. With exp at T and a 60 s skew, a token is
        // refused from T+60 s onward and accepted at T+59 s.
        if (now - expectations.ClockSkew >= expires)
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.Expired);
        }
        // An iat up to one skew ahead of now is tolerated.
        if (issued > now + expectations.ClockSkew)
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.IssuedInTheFuture);
        }
        // With a one-hour MaximumAge and a five-minute skew, a token issued 66 minutes ago is
        // refused and one issued 64 minutes ago passes.
        if (now - issued > expectations.MaximumAge + expectations.ClockSkew)
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.IssuedTooLongAgo);
        }
        // An absent or non-string nonce claim is passed as null. The comparison runs in constant
        // time.
        if (!OAuthSingleUseValue.EqualsInConstantTime(expectations.Nonce, Text(claims, "nonce")))
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.NonceMismatch);
        }
        // A subject that is only whitespace counts as missing.
        if (Text(claims, "sub") is not { } subject || string.IsNullOrWhiteSpace(subject))
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.SubjectMissing);
        }
        if (Text(claims, "email") is not { } email || string.IsNullOrWhiteSpace(email))
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.EmailMissing);
        }
        if (!EmailVerified(claims))
        {
            return GoogleIdTokenVerification.Refused(GoogleIdTokenVerdict.EmailNotVerified);
        }

        // The verification instant is when this program saw the email proven.
        return GoogleIdTokenVerification.Accepted(new GoogleAccountLink(subject, email, now, Text(claims, "name") ?? string.Empty));
    }

    private static bool HasAudience(JsonElement claims, string audience)
    {
        if (!claims.TryGetProperty("aud", out var aud))
        {
            return false;
        }
        // aud may be a single string or an array. The array matches if any string entry equals the
        // audience, and any other kind fails.
        return aud.ValueKind switch
        {
            JsonValueKind.String => string.Equals(aud.GetString(), audience, StringComparison.Ordinal),
            JsonValueKind.Array => aud.EnumerateArray().Any(entry =>
                entry.ValueKind == JsonValueKind.String && string.Equals(entry.GetString(), audience, StringComparison.Ordinal)),
            _ => false,
        };
    }

    /// <summary>Google sends <c>email_verified</c> as a boolean, and in older tokens as the string "true".</summary>
    private static bool EmailVerified(JsonElement claims)
        => claims.TryGetProperty("email_verified", out var value)
           && (value.ValueKind == JsonValueKind.True
               || (value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A fractional number, a negative value or one above the bound gives null. The caller then
    /// refuses the token as Malformed instead of letting FromUnixTimeSeconds throw.
    /// </summary>
    private static DateTimeOffset? Seconds(JsonElement claims, string name)
        => claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var seconds)
           && seconds is >= 0 and <= 253402300799
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;

    /// <summary>
    /// A claim that is present but not a string, such as a number or null, reads the same as a
    /// missing one.
    /// </summary>
    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
