using System.Text.Json;

namespace TalroVia.Adapters.Cloud;

/// <summary>
/// Google's published ID-token signing keys (a JSON Web Key Set), read once from the answer of the fixed
/// key-set address and never changed afterwards. Keys are found by their <c>kid</c>.
/// </summary>
public sealed class GoogleJsonWebKeySet
{
    private readonly Dictionary<string, GoogleJsonWebKey> keys;

    private GoogleJsonWebKeySet(Dictionary<string, GoogleJsonWebKey> keys) => this.keys = keys;

    /// <summary>How many named keys the set carries.</summary>
    public int Count => keys.Count;

    /// <summary>
    /// Reads a key-set document: an object whose <c>keys</c> array holds objects with <c>kid</c>, <c>kty</c>,
    /// <c>alg</c>, <c>n</c> and <c>e</c>. A key without a <c>kid</c> can never be named by a token and is skipped.
    /// </summary>
    /// <exception cref="JsonException">The text is not a key-set document.</exception>
    public static GoogleJsonWebKeySet Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("keys", out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("The key set has no keys array.");
        }

        var found = new Dictionary<string, GoogleJsonWebKey>(StringComparer.Ordinal);
        foreach (var entry in array.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object || Text(entry, "kid") is not { Length: > 0 } kid)
            {
                continue;
            }
            // The first key under a name wins; a repeated kid cannot replace it.
            found.TryAdd(kid, new GoogleJsonWebKey(kid, Text(entry, "kty"), Text(entry, "alg"), Text(entry, "n"), Text(entry, "e")));
        }
        return new GoogleJsonWebKeySet(found);
    }

    /// <summary>The key named <paramref name="keyId"/>, or <see langword="null"/> when the set does not carry it.</summary>
    public GoogleJsonWebKey? Find(string keyId) => keys.GetValueOrDefault(keyId);

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
