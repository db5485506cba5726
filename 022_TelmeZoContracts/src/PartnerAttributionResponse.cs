/*
 * Immutable record pairing a schema version and business id with its attribution.
 */
namespace TelmeZo.Contracts;

public sealed record PartnerAttributionResponse(
    int SchemaVersion,
    string BusinessId,
    PartnerAttribution Attribution);
