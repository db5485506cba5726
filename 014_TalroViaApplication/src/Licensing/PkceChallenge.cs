using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Application.Licensing;

/// <summary>
/// A PKCE code verifier and its S256 challenge (RFC 7636). The verifier is the client's secret — sent
/// only at the token exchange — and the challenge is its SHA-256 digest sent at authorization, so
/// intercepting the redirect yields nothing usable.
/// </summary>
public sealed class PkceChallenge
{
    /// <summary>The only challenge method this implements.</summary>
    /// <remarks>
    /// The <c>plain</c> method sends the verifier itself at authorization and removes what PKCE adds, so
    /// no <c>plain</c> code path exists.
    /// </remarks>
    public const string Method = "S256";

    /// <summary>
    /// Thirty-two bytes — 256 bits — of entropy become the code verifier.
    /// </summary>
    public const int RequiredEntropyBytes = 32;

    private PkceChallenge(string codeVerifier, string codeChallenge)
    {
        CodeVerifier = codeVerifier;
        CodeChallenge = codeChallenge;
    }

    /// <summary>
    /// The code verifier: the entropy in unpadded base64url, sent only at the token exchange.
    /// </summary>
    public string CodeVerifier { get; }

    /// <summary>The code challenge: <c>BASE64URL(SHA256(ASCII(code_verifier)))</c>, unpadded.</summary>
    public string CodeChallenge { get; }

    /// <summary>
    /// Builds the verifier from exactly <see cref="RequiredEntropyBytes"/> bytes of CSPRNG output and
    /// derives its challenge.
    /// </summary>
    /// <remarks>
    /// The entropy is a parameter precisely so this stays pure: the caller owns the CSPRNG and the seam
    /// that makes its output deterministic in a test, and this never reaches for either. A value of the
    /// wrong length is refused rather than padded or truncated.
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// <paramref name="entropy"/> is not exactly 32 bytes.
    /// </exception>
    public static PkceChallenge Create(ReadOnlySpan<byte> entropy)
    {
        // RFC 7636 allows verifiers of 43 to 128 characters; 32 bytes always encode to exactly 43,
        // the shortest allowed.
        if (entropy.Length != RequiredEntropyBytes)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"A PKCE code verifier is built from exactly {RequiredEntropyBytes} bytes of CSPRNG output (RFC 7636 section 4.1); {entropy.Length} were supplied."),
                nameof(entropy));
        }

        // Thirty-two bytes become 43 unpadded base64url characters, all inside the verifier's
        // allowed character set.
        var verifier = Base64Url.EncodeToString(entropy);
        // The challenge is derived from the encoded verifier text, not from the raw entropy,
        // because the server hashes the text.
        return new PkceChallenge(verifier, DeriveChallenge(verifier));
    }

    /// <summary>
    /// Computes the S256 challenge for a code verifier: <c>BASE64URL(SHA256(ASCII(code_verifier)))</c>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="codeVerifier"/> is null or empty.
    /// </exception>
    public static string DeriveChallenge(string codeVerifier)
    {
        // A verifier passed in from outside is not checked beyond this; non-ASCII characters would
        // be replaced during encoding rather than rejected.
        ArgumentException.ThrowIfNullOrEmpty(codeVerifier);

        // A verifier built here is base64url text, so its ASCII bytes are exactly its characters.
        Span<byte> digest = stackalloc byte[RequiredEntropyBytes];
        // The digest buffer reuses the 32-byte constant because SHA-256 output is also 32 bytes,
        // so the sizes line up.
        SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier), digest);
        // A 32-byte digest encodes to 43 characters, matching what an S256 server computes.
        return Base64Url.EncodeToString(digest);
    }

    /// <summary>
    /// Whether <paramref name="codeChallenge"/> equals this verifier's challenge, compared in time that
    /// does not depend on where the two strings first differ.
    /// </summary>
    public bool Matches(string codeChallenge)
    {
        // An absent challenge gives false here rather than an exception.
        return OAuthSingleUseValue.EqualsInConstantTime(CodeChallenge, codeChallenge);
    }

    /// <summary>
    /// Renders as the method only, so the verifier stays out of diagnostics.
    /// </summary>
    public override string ToString()
    {
        // The verifier never appears here, so logging or debugging an instance cannot expose it.
        return Method;
    }
}
