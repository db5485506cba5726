/*
 * Four serializable records for a staff security key bootstrap exchange, all carrying
 * schema_version and operation_id under snake_case JSON names. Their key and proof payloads are
 * held as raw JsonElement values, so deserialization does not check their inner shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

/// <summary>
/// Creation options are kept as untyped JSON rather than bound to a typed model.
/// </summary>
public sealed record StaffSecurityKeyBootstrapCreation(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("operation_id")] string OperationId,
    [property: JsonPropertyName("environment")] string Environment,
    [property: JsonPropertyName("staff_id")] string StaffId,
    [property: JsonPropertyName("origin")] string Origin,
    [property: JsonPropertyName("creation_options")] JsonElement CreationOptions);

/// <summary>
/// Carries only the operation id and the raw registration JSON, with no staff id or origin field.
/// </summary>
public sealed record StaffSecurityKeyBootstrapRegistration(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("operation_id")] string OperationId,
    [property: JsonPropertyName("registration")] JsonElement Registration);

public sealed record StaffSecurityKeyBootstrapAssertionOptions(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("operation_id")] string OperationId,
    [property: JsonPropertyName("environment")] string Environment,
    [property: JsonPropertyName("staff_id")] string StaffId,
    [property: JsonPropertyName("origin")] string Origin,
    [property: JsonPropertyName("request_options")] JsonElement RequestOptions);

/// <summary>
/// Ties an assertion to a challenge_id as well as to the operation_id.
/// </summary>
public sealed record StaffSecurityKeyBootstrapProof(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("operation_id")] string OperationId,
    [property: JsonPropertyName("challenge_id")] string ChallengeId,
    [property: JsonPropertyName("assertion")] JsonElement Assertion);
