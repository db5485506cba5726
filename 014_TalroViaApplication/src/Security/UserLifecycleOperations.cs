/*
 * Defines the request shapes for creating, archiving and re-pinning users, plus a family of
 * guarded operations that each turn one user-administration request into a call on a shared
 * UserAdministrationService. Every operation derives from UserLifecycleOperation. That class
 * passes the audit writer, branch, optional register and branch role up to GuardedOperation, and
 * fixes the permission key to Permissions.UserManage and the refused-audit entity type to User.
 * All the concrete operations declare themselves coordinator-only and blocked while locked. Each
 * forwards the acting UserActor and its request to the matching Core method on the owner and
 * returns that outcome unchanged.
 */
using System.Runtime.CompilerServices;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Security;
using TalroVia.Core.Time;

namespace TalroVia.Application.Security;

/// <summary>
/// Profile data for a user to be created. Only Username must be set, and every other text field
/// starts as an empty string rather than null.
/// </summary>
public sealed record NewUser
{
    public required string Username { get; init; }

    public bool IsAdministrator { get; init; }

    /// <summary>
    /// Nullable, so a caller can leave this unset as a third state distinct from an explicit true
    /// or false.
    /// </summary>
    public bool? PinAsDefault { get; init; }

    public string FullName { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string EmployeeCode { get; init; } = string.Empty;

    public string Phone { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    public string LanguageTag { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;
}

/// <summary>
/// CreateUserOperation unpacks this record and hands User, Method and Secret to CreateCoreAsync as
/// separate arguments.
/// </summary>
public sealed record CreateUserRequest(
    NewUser User,
    CredentialMethod Method,
    ReadOnlyMemory<char> Secret);

public abstract class UserLifecycleOperation<TRequest>(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : GuardedOperation<TRequest, UserAdministrationOutcome>(audit, branchUid,
        registerUid, branchRole)
{
    /// <summary>
    /// Constructing any operation with a null owner throws here, before any request runs, so
    /// ExecuteAsync implementations call Owner without checking it.
    /// </summary>
    protected UserAdministrationService Owner { get; } =
        owner ?? throw new ArgumentNullException(nameof(owner));

    protected override PermissionKey RequiredPermission => Permissions.UserManage;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.User;
}

public sealed class CreateUserOperation(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : UserLifecycleOperation<CreateUserRequest>(owner, audit, branchUid, registerUid, branchRole)
{
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override Task<UserAdministrationOutcome> ExecuteAsync(UserActor actor,
        CreateUserRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The fifth argument is always passed as false; no field of CreateUserRequest can change
        // it.
        return Owner.CreateCoreAsync(actor, request.User, request.Method, request.Secret,
            false, cancellationToken);
    }
}

public sealed class SuspendUserOperation(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : UserLifecycleOperation<Guid>(owner, audit, branchUid, registerUid, branchRole)
{
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    /// <summary>
    /// The request is the target user's Guid, a value type, so unlike the record-based operations
    /// there is no null check.
    /// </summary>
    protected override Task<UserAdministrationOutcome> ExecuteAsync(UserActor actor,
        Guid request, CancellationToken cancellationToken) =>
        Owner.SuspendCoreAsync(actor, request, cancellationToken);
}

public sealed class ReinstateUserOperation(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : UserLifecycleOperation<Guid>(owner, audit, branchUid, registerUid, branchRole)
{
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override Task<UserAdministrationOutcome> ExecuteAsync(UserActor actor,
        Guid request, CancellationToken cancellationToken) =>
        Owner.ReinstateCoreAsync(actor, request, cancellationToken);
}

/// <summary>
/// Reason defaults to an empty string and LastDay to null, and ArchiveCoreAsync receives both
/// exactly as given, with no validation here.
/// </summary>
public sealed record ArchiveUserRequest(Guid UserUid, string Reason = "", DateOnly? LastDay = null);

public sealed class ArchiveUserOperation(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : UserLifecycleOperation<ArchiveUserRequest>(owner, audit, branchUid, registerUid, branchRole)
{
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override Task<UserAdministrationOutcome> ExecuteAsync(UserActor actor,
        ArchiveUserRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Owner.ArchiveCoreAsync(actor, request.UserUid, request.Reason,
            request.LastDay, cancellationToken);
    }
}

public sealed class PromoteToAdministratorOperation(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : UserLifecycleOperation<Guid>(owner, audit, branchUid, registerUid, branchRole)
{
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override Task<UserAdministrationOutcome> ExecuteAsync(UserActor actor,
        Guid request, CancellationToken cancellationToken) =>
        Owner.PromoteCoreAsync(actor, request, cancellationToken);
}

/// <summary>
/// Mirrors PromoteToAdministratorOperation, with the same guard settings and the same Guid request,
/// but routes to DemoteCoreAsync.
/// </summary>
public sealed class DemoteAdministratorOperation(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : UserLifecycleOperation<Guid>(owner, audit, branchUid, registerUid, branchRole)
{
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override Task<UserAdministrationOutcome> ExecuteAsync(UserActor actor,
        Guid request, CancellationToken cancellationToken) =>
        Owner.DemoteCoreAsync(actor, request, cancellationToken);
}

public sealed record SetPinAsDefaultRequest(Guid UserUid, bool PinAsDefault);

public sealed class SetPinAsDefaultOperation(
    UserAdministrationService owner,
    IAuditWriter audit, Guid branchUid, Guid? registerUid,
    BranchRoleSource? branchRole = null)
    : UserLifecycleOperation<SetPinAsDefaultRequest>(owner, audit, branchUid, registerUid, branchRole)
{
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override Task<UserAdministrationOutcome> ExecuteAsync(UserActor actor,
        SetPinAsDefaultRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unlike the other record requests, which are unpacked into fields, the whole request is
        // forwarded as-is.
        return Owner.SetPinAsDefaultCoreAsync(actor, request, cancellationToken);
    }
}
