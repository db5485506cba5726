/*
 * Runs a caller's destructive work on the single datastore connection, through the serialized
 * writer, inside one IMMEDIATE transaction bracketed by audit rows. The steps are: append a
 * guard-raised row, set the maintenance_guard row to 1, run the work, set it back to 0, append a
 * guard-lowered row, then commit. A throw at any step rolls the whole transaction back, so the
 * rows, the guard changes and the work land together or not at all.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Audit;

/// <summary>Runs destructive maintenance inside the serialized writer with the append-only guard lowered.</summary>
public sealed class MaintenanceGuardScope
{
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    private readonly Func<TimeConfidence> confidence;

    /// <summary>Initializes a new maintenance-guard scope.</summary>
    public MaintenanceGuardScope(
        DatastoreWriter writer,
        IClock clock,
        IIdGenerator ids,
        Func<TimeConfidence> confidence)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(confidence);
        this.writer = writer;
        this.clock = clock;
        this.ids = ids;
        this.confidence = confidence;
    }

    /// <summary>Writes raised/lowered maintenance audit rows atomically around <paramref name="work"/> on the single datastore connection.</summary>
    public Task RunAsync(
        string reason,
        MaintenanceActor actor,
        Action<DatastoreConnection> work,
        CancellationToken cancellationToken = default)
    {
        // An empty or whitespace reason is refused before anything is submitted to the writer.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(work);

        return writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // The raised row is appended before the guard goes up, so within this transaction
                // it precedes both the guard change and the work.
                WriteToggleAudit(connection, actor, reason, raised: true);
                SqliteCall.Execute(connection.Handle, "UPDATE maintenance_guard SET v = 1 WHERE id = 0;");
                try
                {
                    work(connection);
                }
                finally
                {
                    // The guard is lowered in a finally, so it is back at 0 even when work throws,
                    // before the outer catch rolls back.
                    SqliteCall.Execute(connection.Handle, "UPDATE maintenance_guard SET v = 0 WHERE id = 0;");
                }

                // Reached only when work returned normally. The lowered row is therefore written
                // with the guard already back down.
                WriteToggleAudit(connection, actor, reason, raised: false);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // Rollback undoes the raised row, any partial work and the guard change together,
                // and then the original exception is rethrown.
                TryRollback(connection);
                throw;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the entry straight from the actor rather than from an AuditTerminal. It reads the
    /// clock on each call, so the raised and lowered rows carry separate stamps, and both rows are
    /// written with online state Offline.
    /// </summary>
    private void WriteToggleAudit(DatastoreConnection connection, MaintenanceActor actor, string reason, bool raised)
    {
        var monotonic = clock.Monotonic;
        AuditChain.Append(connection, new AuditEntry
        {
            Uid = ToStorage(ids.NewId()),
            Category = (int)AuditActions.CategoryOf(Toggle(raised)),
            Action = (int)Toggle(raised),
            EntityType = (int)AuditEntityType.MaintenanceGuard,
            ActorUid = actor.ActorUid,
            Reason = reason,
            BranchUid = actor.BranchUid,
            AppVersion = actor.AppVersion,
            OnlineState = (int)AuditOnlineState.Offline,
            DeviceOrdinal = actor.DeviceOrdinal,
            OccurredAtUtc = clock.Effective.ToUnixTimeMilliseconds() * AuditWriter.MicrosecondsPerMillisecond,
            SysClockUtc = clock.SystemUtc.ToUnixTimeMilliseconds() * AuditWriter.MicrosecondsPerMillisecond,
            BootSessionId = SessionBytes(monotonic.Session),
            MonoTicks = (long)monotonic.Elapsed.TotalMicroseconds,
            TimeConfidence = (int)confidence(),
        });
    }

    private static byte[] ToStorage(Guid id)
    {
        var bytes = new byte[Uuid7Storage.ByteLength];
        Uuid7Storage.WriteBytes(id, bytes);
        return bytes;
    }

    private static byte[] SessionBytes(BootSessionId session)
    {
        var bytes = new byte[BootSessionId.ByteLength];
        session.WriteBytes(bytes);
        return bytes;
    }

    private static void TryRollback(DatastoreConnection connection)
    {
        try
        {
            // A failure to roll back is only tolerated as a SqliteOperationException. Any other
            // exception escapes in place of the original.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
        }
        catch (SqliteOperationException)
        {
            // No transaction was owned; the original failure is rethrown by the caller.
        }
    }

    private static AuditAction Toggle(bool raised) => raised
        ? AuditAction.MaintenanceGuardRaised
        : AuditAction.MaintenanceGuardLowered;
}
