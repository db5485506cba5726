/*
 * Serializable response pairing a business id with its partner attribution under a schema version.
 */
using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

public sealed record PartnerAttributionReadResponse(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("business_id")] string BusinessId,
    [property: JsonPropertyName("attribution")] PartnerAttribution Attribution);
