using TalroVia.Core.Auditing;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Audit;

/// <summary>
/// Shared "append inside the transaction" helper for the record writers. A writer's Save overload takes an
/// OPTIONAL <see cref="InTransactionAudit"/> appender: passing it lets the writer append the AuditEvent on
/// the SAME connection as the written rows, so the rows and their audit events commit or fail together.
/// A null appender keeps that Save non-audited.
/// </summary>
internal static class AuditWithin
{
    /// <summary>
    /// Appends the AuditEvent <paramref name="eventOf"/> derives from <paramref name="written"/> on
    /// <paramref name="connection"/>, or no-ops when <paramref name="appender"/> or
    /// <paramref name="eventOf"/> is null.
    /// </summary>
    internal static void Append<T>(
        InTransactionAudit? appender, DatastoreConnection connection,
        Func<T, AuditEvent>? eventOf, T written, DocumentTimestamps timestamps)
    {
        // Both must be present; either being null keeps the Save non-audited rather than failing
        // it.
        if (appender is null || eventOf is null)
        {
            return;
        }
        // Uses the caller's connection so the event commits or rolls back with the written rows.
        appender.Append(connection, eventOf(written), timestamps);
    }

    /// <summary>
    /// Multi-event sibling of <see cref="Append{T}"/> — for a writer that fans one logical operation into
    /// several events on the same connection.
    /// </summary>
    internal static void AppendAll<T>(
        InTransactionAudit? appender, DatastoreConnection connection,
        Func<T, IReadOnlyList<AuditEvent>>? eventsOf, T written, DocumentTimestamps timestamps)
    {
        if (appender is null || eventsOf is null)
        {
            return;
        }
        // Events are appended in list order with the same timestamps; an empty list writes
        // nothing, and a failing append leaves the earlier ones to the transaction's outcome.
        foreach (var @event in eventsOf(written))
        {
            appender.Append(connection, @event, timestamps);
        }
    }
}
