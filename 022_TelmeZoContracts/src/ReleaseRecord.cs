/*
 * Describes one release build as an immutable record: its target, its signed artifact details and
 * its publication state.
 */
namespace TelmeZo.Contracts;

/// <summary>
/// Timestamps are kept as unparsed strings, and the nullable members can be null.
/// </summary>
public sealed record ReleaseRecord(
    string Id,
    string Version,
    ReleaseChannel Channel,
    string Platform,
    string Arch,
    string ArtifactKey,
    long ArtifactSizeBytes,
    string ArtifactSha256,
    string ArtifactSigEd25519,
    string UpdateKeyId,
    string MinOsBuild,
    int SchemaVersionAfter,
    string? ReleaseNotesKey,
    ReleaseStatus Status,
    string? BuildRef,
    string CreatedAt,
    string? PublishedAt,
    string? PublishedBy);
