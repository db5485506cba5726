using System.Security.Cryptography;
using TalroVia.Core;

namespace TalroVia.Application.Updates;

/// <summary>
/// A public key an update may be signed with.
///
/// The identifier is the prefix "ed25519-" and the first eight digits of the SHA-256 of the public key.
/// </summary>
public sealed class UpdateSigningKey
{
    /// <summary>A public key is an Ed25519 point, and that point is 32 bytes.</summary>
    public const int PublicKeySizeInBytes = 32;

    private const string IdPrefix = "ed25519-";
    private const int IdHexDigits = 8;

    public UpdateSigningKey(string id, string publicKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKey);

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(publicKey);
        }
        catch (FormatException)
        {
            throw new ArgumentException("The public key is not base-64.", nameof(publicKey));
        }

        // Canonical base-64 only. A lenient decoder accepting "Aj.." and "Aj ." as the same key is how two
        // files come to look identical while naming different keys.
        if (bytes.Length != PublicKeySizeInBytes ||
            !string.Equals(Convert.ToBase64String(bytes), publicKey, StringComparison.Ordinal))
            throw new ArgumentException(
                $"The public key must be canonical base-64 of exactly {PublicKeySizeInBytes} bytes.", nameof(publicKey));

        // The identifier is recomputed from the decoded bytes, so a file cannot pair a key with
        // another key's identifier.
        if (!string.Equals(DeriveId(bytes), id, StringComparison.Ordinal))
            throw new ArgumentException("The key identifier is not the one these bytes derive.", nameof(id));

        Id = id;
        PublicKey = publicKey;
    }

    public string Id { get; }

    /// <summary>Base-64 of the raw 32 bytes.</summary>
    public string PublicKey { get; }

    /// <summary>
    /// "ed25519-" followed by the first eight digits of the SHA-256 of the raw public key, in lower case.
    /// </summary>
    public static string DeriveId(ReadOnlySpan<byte> publicKey) =>
        IdPrefix + Convert.ToHexStringLower(SHA256.HashData(publicKey))[..IdHexDigits];
}

/// <summary>
/// The set of update keys a signature may be made by. It is never empty, and no key appears in it twice.
/// </summary>
public sealed class UpdateSigningKeys
{
    public UpdateSigningKeys(IEnumerable<UpdateSigningKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // The keys are copied once, so the input is enumerated a single time. Later changes to the
        // caller's collection do not reach the set.
        var keyArray = keys.ToArray();
        if (keyArray.Length == 0)
            throw new ArgumentException("A set of update keys cannot be empty.", nameof(keys));

        foreach (var key in keyArray)
            ArgumentNullException.ThrowIfNull(key);
        // The identifier derives from the key, so equal identifiers with different keys means two
        // keys share the same first four hash bytes. Either way the set is rejected.
        if (keyArray.Select(key => key.PublicKey).Distinct(StringComparer.Ordinal).Count() != keyArray.Length ||
            keyArray.Select(key => key.Id).Distinct(StringComparer.Ordinal).Count() != keyArray.Length)
            throw new ArgumentException("A key appears twice in the set of update keys.", nameof(keys));

        // Callers get a read-only view over the private copy and cannot add or remove keys.
        Keys = Array.AsReadOnly(keyArray);
    }

    public IReadOnlyList<UpdateSigningKey> Keys { get; }

    /// <summary>The keys released updates are signed with.</summary>
    public static UpdateSigningKeys Production() =>
        new(
        [
            new UpdateSigningKey("ed25519-c0bc5fcd", "WDeqgBVBBnFgQcvuyyI8fMef1h/SDCTHgaTGxgcWoc0="),
            new UpdateSigningKey("ed25519-45dfaa2e", "iLRQH4NZZu3jOxLvvywV1bs7DePcKn9VuW36y5LA7s4="),
        ]);
}
