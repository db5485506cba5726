using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>The role history read's request: the role, and how far back to go.</summary>
/// <param name="RoleUid">The role.</param>
/// <param name="Limit">The most recent rows, each kind.</param>
[EditionFeature(Feature.Security)]
public sealed record RoleHistoryRequest(Guid RoleUid, int Limit = 100);

/// <summary>
/// The guarded read for the staff pages' role history.
///
/// The two histories are the role's own audit rows: its permission changes and its
/// member assignments. The people and computers the rows point at are resolved in one
/// call each, and the permission diff is handed back as the named rows the page prints.
/// </summary>
[EditionFeature(Feature.Security)]
public sealed class RoleHistoryReader : GuardedOperation<RoleHistoryRequest, RoleHistory>
{
    private readonly IRoleHistorySource source;
    private readonly IRoleStore roles;

    public RoleHistoryReader(
        IRoleHistorySource source, IRoleStore roles,
        IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(roles);

        this.source = source;
        this.roles = roles;
    }

    protected override PermissionKey RequiredPermission => Permissions.RoleManage;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Role;

    protected override Task<RoleHistory> ExecuteAsync(
        UserActor actor, RoleHistoryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // An unknown role yields an empty history with no header rather than a refusal, so the
        // page can still render.
        Role? role = roles.Find(request.RoleUid);
        if (role is null)
            return Task.FromResult(new RoleHistory(request.RoleUid, [], null));

        // The most recent rows of each kind, at least one.
        int limit = Math.Max(1, request.Limit);
        IReadOnlyList<RoleAuditRow> changes = source.PermissionChanges(role.Uid, limit);
        // Assignments are looked up by the role's name, not its uid, so they follow the name the
        // rows were written with.
        IReadOnlyList<RoleAuditRow> assignments = source.Assignments(role.Name, limit);

        // The names the rows point at: the people (who did it, and to whom, when it was
        // a move) and the computers each row was taken on.
        IReadOnlyDictionary<Guid, string> people = source.PeopleNames([..
            changes.Concat(assignments)
                .SelectMany(row => row.SubjectUid is { } subject
                    ? new[] { row.ActorUid, subject }
                    : [row.ActorUid])
                .Distinct()]);

        // Rows taken off a register carry no computer uid; those are skipped here and print an
        // empty computer name.
        IReadOnlyDictionary<Guid, string> computers = source.ComputerNames([..
            changes.Concat(assignments)
                .Select(row => row.RegisterUid)
                .OfType<Guid>()
                .Distinct()]);

        // Creation is a distinct row: a full page of changed rows means some are older.
        RoleAuditRow? creation = changes.Count < limit
            ? changes.LastOrDefault(row =>
                row.BeforeKind == AuditValueKind.Text && row.BeforeText.Length == 0)
            : null;

        var entries = new List<RoleHistoryEntry>();

        // Rows stay in source order here; the single sort below puts permission and member events
        // on one timeline.
        foreach (RoleAuditRow row in changes)
        {
            // Denied wins over creation: a denied row is never reported as Created, even when it
            // matched the creation test.
            RoleHistoryEventKind kind = row.Action == AuditAction.OperationRefused
                ? RoleHistoryEventKind.PermissionDenied
                : row == creation ? RoleHistoryEventKind.Created : RoleHistoryEventKind.Changed;

            // Only a plain change gets a diff; creation and denial rows carry no items.
            entries.Add(Entry(row, kind,
                kind == RoleHistoryEventKind.Changed
                    ? RoleChangeDescription.Describe(row.BeforeText, row.AfterText)
                    : []));
        }

        foreach (RoleAuditRow row in assignments)
        {
            // A row whose value is this role's name is the move in; any other is the move away.
            bool joined = row.AfterKind == AuditValueKind.Text
                && string.Equals(row.AfterText, role.Name, StringComparison.Ordinal);

            entries.Add(Entry(row,
                joined ? RoleHistoryEventKind.Assigned : RoleHistoryEventKind.Unassigned,
                []));
        }

        // Sorting must precede the header pick, or the header would be the first row read rather
        // than the newest.
        entries = [.. entries.OrderByDescending(entry => entry.When)];

        // The newest permission event, if any, heads the page.
        RoleHistoryEntry? header = entries.FirstOrDefault(entry => entry.Kind is
            RoleHistoryEventKind.Created or RoleHistoryEventKind.Changed
            or RoleHistoryEventKind.PermissionDenied);

        // A name missing from either lookup prints as empty text instead of failing the whole
        // read.
        RoleHistoryEntry Entry(
            RoleAuditRow row, RoleHistoryEventKind kind, IReadOnlyList<RoleChangeItem> items) =>
            new(
                row.OccurredAtUtc,
                row.ActorUid,
                people.GetValueOrDefault(row.ActorUid, string.Empty),
                row.RegisterUid is { } register
                    ? computers.GetValueOrDefault(register, string.Empty) : string.Empty,
                kind,
                items,
                row.SubjectUid is { } subject
                    ? people.GetValueOrDefault(subject, string.Empty) : string.Empty);

        // Entries may hold up to twice the limit, since each kind is capped separately.
        return Task.FromResult(new RoleHistory(role.Uid, entries, header));
    }
}
