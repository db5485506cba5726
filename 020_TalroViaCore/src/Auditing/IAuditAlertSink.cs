namespace TalroVia.Core.Auditing;

/// <summary>
/// Where a dropped event becomes visible. The drop has to be
/// visible on the tablet and not only in a diagnostic nobody reads. The host puts an indicator on
/// the Security Centre and on the dashboard; Core states the rule and leaves the rendering to the
/// host, since Core has no screens.
/// </summary>
public interface IAuditAlertSink
{
    /// <summary>
    /// These are synchronous on purpose. Raising an indication must not be something a caller can
    /// forget to await, and it must not block on a write that may itself have failed.
    /// </summary>
    void Raise(AuditWriteFailure failure, bool persisted);
}
