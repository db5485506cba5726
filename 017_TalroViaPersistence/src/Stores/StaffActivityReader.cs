using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Audit;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The read adapter beneath a teammate's profile activity — assembled from the audit log, which is the
/// record of what happened and already carries the actor, the subject and the time on every row.
/// </summary>
[EditionFeature(Feature.StaffRoles)]
public sealed class StaffActivityReader(AuditQueryStore audit) : IStaffActivitySource
{
    /// <summary>
    /// How many of the most recent void entries are scanned for approvals; older approvals fall
    /// outside and are not reported.
    /// </summary>
    private const int ApprovalWindow = 200;

    /// <summary>
    /// SaleVoided appears here as well: the actor who voided gets a SaleVoided event naming the
    /// approver as the other party.
    /// </summary>
    private static readonly (AuditAction Action, StaffEventKind Kind)[] ActorActions =
    [
        (AuditAction.Login, StaffEventKind.SignedIn),
        (AuditAction.LoginFailed, StaffEventKind.WrongPin),
        (AuditAction.Lockout, StaffEventKind.LockedOut),
        (AuditAction.SessionLocked, StaffEventKind.ScreenLocked),
        (AuditAction.SaleVoided, StaffEventKind.SaleVoided),
    ];

    private static readonly AuditAction[] RecordActions =
    [
        AuditAction.UserCreated,
        AuditAction.PasswordChanged,
        AuditAction.UserEdited,
        AuditAction.RoleChanged,
        AuditAction.UserArchived,
    ];

    private static readonly byte[] AccessGiven = AuditValue.FromText("has_app_access=1").ToStorage();
    private static readonly byte[] AccessRemoved = AuditValue.FromText("has_app_access=0").ToStorage();

    private readonly AuditQueryStore audit = audit ?? throw new ArgumentNullException(nameof(audit));

    public IReadOnlyList<StaffEvent> Recent(Guid userUid, int limit)
    {
        // A limit of zero or less is rejected before any query runs.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);

        var events = new List<StaffEvent>();

        // One audit entry per kind of thing this person caused.
        foreach ((AuditAction action, StaffEventKind kind) in ActorActions)
        {
            // Each action is queried with the full limit, so up to limit times the number of
            // actions are gathered before trimming.
            foreach (AuditLogEntry entry in audit.Query(new AuditQuery
            {
                ActorUid = userUid,
                Action = action,
                Limit = limit,
            }))
            {
                events.Add(new StaffEvent(
                    entry.Timestamps.OccurredAtUtc,
                    kind,
                    OtherUid: action == AuditAction.SaleVoided ? entry.ApproverUid : null,
                    RegisterUid: entry.RegisterUid));
            }
        }

        // What was done to this person, and access change from either side, live on the subject's
        // audit entity. Access needs an exact value to mean anything — the user edit writes other
        // changes against the same entity and they are not access.
        foreach (AuditAction action in RecordActions)
        {
            foreach (AuditLogEntry entry in audit.Query(new AuditQuery
            {
                EntityType = AuditEntityType.User,
                EntityUid = userUid,
                Action = action,
                Limit = limit,
            }))
            {
                StaffEvent? record = RecordEvent(entry);
                if (record is not null)
                {
                    events.Add(record);
                }
            }
        }

        // Approving a void is an action this person carried out for someone else, so it is found from
        // the approver column rather than from the actor column the read above filters on. Only recent
        // history is searched, not the whole log.
        foreach (AuditLogEntry entry in audit.Query(new AuditQuery
                 {
                     Action = AuditAction.SaleVoided,
                     Limit = ApprovalWindow,
                 }))
        {
            // Self-approved voids are excluded here because the actor read already records them
            // for this person.
            if (entry.ApproverUid == userUid && entry.ActorUid != userUid)
            {
                events.Add(new StaffEvent(
                    entry.Timestamps.OccurredAtUtc,
                    StaffEventKind.ApprovalGiven,
                    OtherUid: entry.ActorUid,
                    RegisterUid: entry.RegisterUid));
            }
        }

        // Merges all sources newest first and trims to limit; events with equal times keep no
        // guaranteed relative order.
        return [.. events.OrderByDescending(each => each.At).Take(limit)];
    }

    private static StaffEvent? RecordEvent(AuditLogEntry entry)
    {
        DateTimeOffset at = entry.Timestamps.OccurredAtUtc;
        // Case order matters: the two exact access values must be tested before the plain
        // UserEdited case, which catches every other user edit as a details change.
        return entry.Action switch
        {
            AuditAction.UserCreated => new StaffEvent(
                at, StaffEventKind.Added, OtherUid: entry.ActorUid, entry.RegisterUid),
            AuditAction.PasswordChanged => new StaffEvent(
                at, StaffEventKind.CredentialChanged, OtherUid: entry.ActorUid, entry.RegisterUid),
            AuditAction.RoleChanged => new StaffEvent(
                at, StaffEventKind.RoleChanged, OtherUid: entry.ActorUid, entry.RegisterUid),
            AuditAction.UserArchived => new StaffEvent(
                at, StaffEventKind.Archived, OtherUid: entry.ActorUid, entry.RegisterUid),
            AuditAction.UserEdited when Same(entry.AfterValue, AccessGiven) =>
                new StaffEvent(at, StaffEventKind.AccessChanged, OtherUid: entry.ActorUid, entry.RegisterUid, true),
            AuditAction.UserEdited when Same(entry.AfterValue, AccessRemoved) =>
                new StaffEvent(at, StaffEventKind.AccessChanged, OtherUid: entry.ActorUid, entry.RegisterUid),
            AuditAction.UserEdited =>
                new StaffEvent(at, StaffEventKind.DetailsChanged, OtherUid: entry.ActorUid, entry.RegisterUid),
            _ => null,
        };
    }

    /// <summary>
    /// A null stored value never matches, so an edit without an after value counts as a details
    /// change.
    /// </summary>
    private static bool Same(byte[]? stored, byte[] expected) =>
        stored is not null && ((ReadOnlySpan<byte>)stored).SequenceEqual(expected);
}
