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
    /// VoidSale appears here as well: the actor who voided gets a SaleApproval event naming the
    /// approver as counterparty.
    /// </summary>
    private static readonly (AuditAction Action, StaffEventKind Kind)[] ActorActions =
    [
        (AuditAction.CreateUser, StaffEventKind.CreatedAccount),
        (AuditAction.CreateFirstTimeOwner, StaffEventKind.CreatedAccount),
        (AuditAction.SignIn, StaffEventKind.SignedIn),
        (AuditAction.FailedSignIn, StaffEventKind.FailedSignIn),
        (AuditAction.SignOut, StaffEventKind.SignedOut),
        (AuditAction.CompleteSale, StaffEventKind.CompletedSale),
        (AuditAction.VoidSale, StaffEventKind.SaleApproval),
    ];

    private static readonly AuditAction[] RecordActions =
    [
        AuditAction.UpdatePinCode,
        AuditAction.UpdateUser,
        AuditAction.UpdateRole,
        AuditAction.AssignRoleToUser,
        AuditAction.RevokeTokensOfUser,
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
                    Counterparty: action == AuditAction.VoidSale ? entry.ApproverUid : null,
                    ComputerUid: entry.RegisterUid));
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
                     Action = AuditAction.VoidSale,
                     Limit = ApprovalWindow,
                 }))
        {
            // Self-approved voids are excluded here because the actor read already records them
            // for this person.
            if (entry.ApproverUid == userUid && entry.ActorUid != userUid)
            {
                events.Add(new StaffEvent(
                    entry.Timestamps.OccurredAtUtc,
                    StaffEventKind.VoidApproval,
                    Counterparty: entry.ActorUid,
                    ComputerUid: entry.RegisterUid));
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
        // UpdateUser case, which catches every other user edit as a details change.
        return entry.Action switch
        {
            AuditAction.UpdatePinCode => new StaffEvent(
                at, StaffEventKind.PinChanged, Counterparty: entry.ActorUid, entry.RegisterUid),
            AuditAction.UpdateRole => new StaffEvent(
                at, StaffEventKind.RoleChanged, Counterparty: entry.ActorUid, entry.RegisterUid),
            AuditAction.AssignRoleToUser => new StaffEvent(
                at, StaffEventKind.RoleReceived, Counterparty: entry.ActorUid, entry.RegisterUid),
            AuditAction.RevokeTokensOfUser => new StaffEvent(
                at, StaffEventKind.AccessRevoked, Counterparty: entry.ActorUid, entry.RegisterUid),
            AuditAction.UpdateUser when Same(entry.AfterValue, AccessGiven) =>
                new StaffEvent(at, StaffEventKind.AccessChanged, Counterparty: entry.ActorUid, entry.RegisterUid, true),
            AuditAction.UpdateUser when Same(entry.AfterValue, AccessRemoved) =>
                new StaffEvent(at, StaffEventKind.AccessChanged, Counterparty: entry.ActorUid, entry.RegisterUid),
            AuditAction.UpdateUser =>
                new StaffEvent(at, StaffEventKind.DetailsChanged, Counterparty: entry.ActorUid, entry.RegisterUid),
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
