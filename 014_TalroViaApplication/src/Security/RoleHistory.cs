using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>One row of the audit, as the History window lists.</summary>
[EditionFeature(Feature.RolesAndPermissions)]
public sealed record RoleAuditRow(
    DateTimeOffset OccurredAtUtc,
    Guid ActorUid,
    AuditAction Action,
    Guid? RegisterUid,
    AuditValueKind BeforeKind,
    string? BeforeText,
    AuditValueKind AfterKind,
    string? AfterText,
    Guid? SubjectUid);

/// <summary>One row of a role's history, with the names the list shows instead of uids.</summary>
[EditionFeature(Feature.RolesAndPermissions)]
public sealed record RoleHistoryEntry(
    DateTimeOffset When,
    Guid ActorUid,
    string ActorName,
    string Computer,
    RoleHistoryEventKind Kind,
    IReadOnlyList<RoleChangeItem> Items,
    string? SubjectName);

/// <summary>The History window's entire content, ready to show.</summary>
[EditionFeature(Feature.RolesAndPermissions)]
public sealed record RoleHistory(
    Guid RoleUid,
    IReadOnlyList<RoleHistoryEntry> Entries,
    RoleHistoryEntry? LastChanged);
