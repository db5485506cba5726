/*
 * Describes an offered update as an immutable record whose JSON member names are fixed in
 * snake_case by attributes, which take precedence over any serializer naming policy.
 */
using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

/// <summary>
/// The property: target places each attribute on the generated property, which is where
/// System.Text.Json looks for it.
/// </summary>
public sealed record UpdateAvailable(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("signature_ed25519")] string SignatureEd25519,
    [property: JsonPropertyName("published_at")] string PublishedAt,
    [property: JsonPropertyName("release_notes_url")] string ReleaseNotesUrl,
    [property: JsonPropertyName("mandatory")] bool Mandatory);
