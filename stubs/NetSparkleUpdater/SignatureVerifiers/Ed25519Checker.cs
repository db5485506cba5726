// Stand-in for NetSparkleUpdater (not served by any registry here): Ed25519 signature checks.
using System.Text;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NetSparkleUpdater.SignatureVerifiers;

/// <summary>
/// Checks base-64 Ed25519 signatures against one public key: the base-64 32-byte key given, or, when none is
/// given, the key text in <c>publicKeyFile</c> beside the program.
/// </summary>
public sealed class Ed25519Checker : ISignatureVerifier
{
    private const int KeyBytes = 32;
    private const int SignatureBytes = 64;

    private readonly Ed25519PublicKeyParameters? key;
    private readonly bool readInChunks;
    private readonly int chunkSize;

    /// <summary>Creates a checker for one key.</summary>
    /// <param name="mode">The strictness; a missing key or signature is never accepted.</param>
    /// <param name="publicKey">The base-64 public key, or null/empty to read <paramref name="publicKeyFile"/>.</param>
    /// <param name="publicKeyFile">A file name beside the program holding the base-64 key.</param>
    /// <param name="readFileBeingVerifiedInChunks">Whether a file is fed to the check in pieces instead of read whole.</param>
    /// <param name="chunkSize">The piece size in bytes when reading in pieces.</param>
    public Ed25519Checker(SecurityMode mode, string? publicKey, string? publicKeyFile, bool readFileBeingVerifiedInChunks, int chunkSize)
    {
        SecurityMode = mode;
        readInChunks = readFileBeingVerifiedInChunks;
        this.chunkSize = Math.Max(1, chunkSize);
        var text = string.IsNullOrWhiteSpace(publicKey) ? ReadKeyFile(publicKeyFile) : publicKey;
        key = Decode(text, KeyBytes) is { } bytes ? new Ed25519PublicKeyParameters(bytes) : null;
    }

    /// <inheritdoc />
    public SecurityMode SecurityMode { get; set; }

    /// <inheritdoc />
    public bool HasValidKeyInformation() => key is not null;

    /// <inheritdoc />
    public ValidationResult VerifySignature(string signature, byte[] dataToVerify)
    {
        ArgumentNullException.ThrowIfNull(dataToVerify);
        return Verify(signature, signer => signer.BlockUpdate(dataToVerify, 0, dataToVerify.Length));
    }

    /// <inheritdoc />
    public ValidationResult VerifySignatureOfFile(string signature, string binaryPath) =>
        Verify(signature, signer =>
        {
            if (!readInChunks)
            {
                var all = File.ReadAllBytes(binaryPath);
                signer.BlockUpdate(all, 0, all.Length);
                return;
            }

            using var stream = new FileStream(binaryPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var buffer = new byte[chunkSize];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                signer.BlockUpdate(buffer, 0, read);
            }
        });

    /// <inheritdoc />
    public ValidationResult VerifySignatureOfString(string signature, string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var bytes = Encoding.UTF8.GetBytes(data);
        return Verify(signature, signer => signer.BlockUpdate(bytes, 0, bytes.Length));
    }

    private ValidationResult Verify(string? signature, Action<Ed25519Signer> feed)
    {
        if (key is null)
        {
            return ValidationResult.Unchecked;
        }
        if (Decode(signature, SignatureBytes) is not { } signatureBytes)
        {
            return ValidationResult.Invalid;
        }

        var signer = new Ed25519Signer();
        signer.Init(false, key);
        feed(signer);
        return signer.VerifySignature(signatureBytes) ? ValidationResult.Valid : ValidationResult.Invalid;
    }

    private static byte[]? Decode(string? base64, int length)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            return null;
        }
        try
        {
            var bytes = Convert.FromBase64String(base64.Trim());
            return bytes.Length == length ? bytes : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string? ReadKeyFile(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
