using TalroVia.Application.Security;

namespace TalroVia.Application.Sales;

/// <summary>Appends refusals to the action log.</summary>
public interface IShortcutAttemptRecorder
{
    /// <summary>
    /// Records only refusals; a shortcut that was allowed is not logged here.
    /// </summary>
    void RecordRefusal(UserActor actor, PermissionKey permission);
}
