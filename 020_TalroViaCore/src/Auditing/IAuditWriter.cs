namespace TalroVia.Core.Auditing;

/// <summary>
/// Two ways in: a fire-and-forget queue for ordinary callers and a confirmed write for the few that
/// must wait.
/// </summary>
public interface IAuditWriter
{
    /// <summary>
    /// Queue an event and return at once.
    ///
    /// Does not block waiting for the drive to accept the write, and never throws for the database to
    /// be briefly unavailable. The write is serialised on its own scope rather than inserted into the
    /// caller's, so a failure erases nothing that caused it, and the order is the order of the chain
    /// rather than of which connection happened to commit first.
    /// </summary>
    void Enqueue(AuditEvent auditEvent);

    /// <summary>
    /// Write and confirm. For a caller that must know before continuing, and there are few — a
    /// compliance job, and a drained queue at the end of a shutdown.
    /// </summary>
    Task WriteAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);
}

/// <summary>
/// Marks an implementation that writes within the surrounding transaction, so the sensitive-read
/// disclosure can be proven to commit with the read that asked for it. The host declares that
/// capability; it is never inferred from the interface, because an interface does not say how a write
/// is carried.
/// </summary>
public interface IWritesAuditWithinTransaction
{
    /// <summary>True only when the implementation genuinely joins the caller's transaction.</summary>
    bool AuditsWithinTransaction { get; }
}
