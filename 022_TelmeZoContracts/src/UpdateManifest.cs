/*
 * Wraps one offered update with its channel, schema version, minimum-version limits and the delay
 * before the next check, under fixed snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

/// <summary>
/// Update nests a whole UpdateAvailable object under the update key.
/// </summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("channel")] ReleaseChannel Channel,
    [property: JsonPropertyName("update")] UpdateAvailable Update,
    [property: JsonPropertyName("minimum_supported_version")] string MinimumSupportedVersion,
    [property: JsonPropertyName("branch_minimum_version")] string BranchMinimumVersion,
    [property: JsonPropertyName("next_check_after_seconds")] int NextCheckAfterSeconds);
