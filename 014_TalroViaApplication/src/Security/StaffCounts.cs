/*
 * Declares staff-access data shapes: head counts by status, a staff list that pairs its rows with
 * those counts and one latest lock-out row, and a timestamped staff event.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

[EditionFeature(Feature.StaffAccess)]
public readonly record struct StaffCounts(
    int OnList,
    int CanSignIn,
    int NoAppAccess,
    int LockedOutHere,
    int Archived,
    int SignedInToday);

[EditionFeature(Feature.StaffAccess)]
public sealed record StaffList(
    IReadOnlyList<StaffRow> Rows,
    StaffCounts Counts,
    StaffRow? LatestLockOut);

/// <summary>
/// Granted is false unless the caller passes it.
/// </summary>
[EditionFeature(Feature.StaffAccess)]
public sealed record StaffEvent(
    DateTimeOffset At,
    StaffEventKind Kind,
    Guid? OtherUid,
    Guid? RegisterUid,
    bool Granted = false);
