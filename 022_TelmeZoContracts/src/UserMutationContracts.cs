/*
 * Immutable records for the staff role catalogue, staff user create, revision and state-change
 * requests, and the mutation result.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TelmeZo.Contracts;
public sealed record StaffRoleCatalogue(
int SchemaVersion, IReadOnlyList<StaffRoleDescriptor> Roles);
/// <summary>
/// System.Text.Json maps Name and Email to the keys "name" and "email"; Role has no attribute, so
/// its key follows the serializer options.
/// </summary>
public sealed record StaffUserCreateRequest([property: JsonPropertyName("name")] string Name,
[property: JsonPropertyName("email")] string Email, StaffRole Role);
public sealed record StaffUserRevisionRequest(int ExpectedRevision);
public sealed record StaffUserStateChangeRequest(int ExpectedRevision, StaffRole Role);
public sealed record StaffUserMutationResult(int SchemaVersion, StaffUserSummary User);
