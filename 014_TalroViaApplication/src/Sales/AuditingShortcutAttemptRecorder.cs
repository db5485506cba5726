using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Sales;

/// <summary>
/// The live recorder: the refusal becomes an audit row, recorded under the branch and register
/// where it happened.
/// </summary>
public sealed class AuditingShortcutAttemptRecorder(IAuditWriter audit, Guid branchUid, Guid? registerUid)
  : IShortcutAttemptRecorder
{
  /// <summary>
  /// Checked at construction, so a missing writer fails when the recorder is built, not at the
  /// first refusal.
  /// </summary>
  private readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));

  public void RecordRefusal(UserActor actor, PermissionKey permission)
  {
    ArgumentNullException.ThrowIfNull(actor);

    // The refused permission's name is the after value, with no before value, so the row reads as
    // an attempt and not a change.
    audit.Enqueue(new AuditEvent
    {
      Action = AuditAction.OperationRefused,
      EntityType = AuditEntityType.Role,
      ActorUid = actor.UserUid,
      BeforeValue = AuditValue.Absent,
      AfterValue = AuditValue.FromText(permission.Name),
      BranchUid = branchUid,
      RegisterUid = registerUid,
      OnlineState = AuditOnlineState.Offline
    });
  }
}
