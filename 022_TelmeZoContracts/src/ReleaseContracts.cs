/*
 * Immutable records for staff release management: a channel's state, request bodies, and responses
 * that pair a SchemaVersion with their payload. Mutation results return the affected release
 * together with the channel state.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelmeZo.Contracts;

public sealed record ReleaseChannelState(
    ReleaseChannel Channel,
    string Platform,
    string Arch,
    string CurrentReleaseId,
    string MinimumSupportedVersion,
    string BranchMinimumVersion,
    int RolloutPercent,
    string UpdatedAt,
    string UpdatedBy);

public sealed record StaffReleaseList(
    int SchemaVersion,
    IReadOnlyList<ReleaseRecord> Releases);

public sealed record StaffReleaseChannelStateResponse(
    int SchemaVersion,
    ReleaseChannelState ChannelState);

public sealed record ReleaseReasonRequest(string Reason);

/// <summary>
/// Both minimum versions default to null, so a caller can send only one of them; ExpectedUpdatedAt
/// has no default and must always be supplied.
/// </summary>
public sealed record ReleaseMinimumVersionsPatch(
    string ExpectedUpdatedAt,
    string? MinimumSupportedVersion = null,
    string? BranchMinimumVersion = null);

public sealed record StaffReleaseMutationResult(
    int SchemaVersion,
    ReleaseRecord Release,
    ReleaseChannelState ChannelState);

public sealed record StaffReleaseVersionCount(
    string AppVersion,
    long DeviceCount);
