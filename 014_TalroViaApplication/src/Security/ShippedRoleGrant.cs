using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>One permission granted to a shipped role.</summary>
public readonly record struct ShippedRoleGrant(Guid RoleUid, PermissionKey Permission);
