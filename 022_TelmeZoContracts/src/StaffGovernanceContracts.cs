using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

/// <summary>
/// Counts of players per release version at one observation. SchemaVersion lets readers detect a
/// changed shape; timestamps are carried as strings exactly as sent.
/// </summary>
public sealed record StaffReleaseVersionDistribution(
    int SchemaVersion,
    string ActiveSince,
    string ObservedAt,
    IReadOnlyList<StaffReleaseVersionCount> Versions);

/// <summary>
/// Identity-account invitation state.
/// </summary>
public sealed record StaffInvitation(
    StaffInvitationState State,
    string? AttemptedAt,
    string? SentAt);

/// <summary>
/// Redaction-safe staff summary. It intentionally has no JWT subject, session, token, provider
/// payload, authorization header, invitation token, secret or storage key.
/// </summary>
public sealed record StaffUserSummary(
    string StaffId,
    string Name,
    string Email,
    StaffRole Role,
    StaffUserStatus Status,
    bool GoogleBound,
    StaffInvitation Invitation,
    string CreatedAt,
    string? LastSeenAt,
    int Revision,
    int? AttributedBusinessCount,
    IReadOnlyList<string>? Permissions = null);

/// <summary>
/// One page of staff. A null NextCursor marks the last page; otherwise pass it back to fetch the
/// next one.
/// </summary>
public sealed record StaffUserList(
    int SchemaVersion,
    IReadOnlyList<StaffUserSummary> Users,
    string? NextCursor);

public sealed record StaffUserResponse(int SchemaVersion, StaffUserSummary User);

/// <summary>
/// Describes a role and the permission names it grants.
/// </summary>
public sealed record StaffRoleDescriptor(
    StaffRole Role,
    string DisplayName,
    string Description,
    IReadOnlyList<string> Permissions);
