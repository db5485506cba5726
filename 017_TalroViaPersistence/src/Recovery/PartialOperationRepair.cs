using SQLitePCL;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Recovery;

/// <summary>
/// Recovery's two repairs over the operation states.
/// </summary>
/// <remarks>
/// <para>
/// Two repairs. Rolling back an unobserved open whose device has no surviving record is sound
/// because no peer, no outbox, and no projection ever saw it. Classifying a half-committed
/// operation as committed is what <c>.SaveChanges()</c> containing both the cost fold and the
/// operation row promised before recovery was built, and is sound because the document is
/// present: a record is accepted within its allocation window and held for review outside it,
/// so a document row exists only for a date its authoring move accepted.
/// </para>
/// <para>
/// The state write is a plain <c>UPDATE</c> gated on <c>state = 1</c>. "Recovery holds the only
/// writer" makes a compare-and-swap redundant, and outside recovery the gate is what keeps a later
/// run from rewriting a row a concurrent caller already terminated nondeterministically.
/// </para>
/// </remarks>
public static class PartialOperationRepair
{
    // A repair is auditable. Both actions are registered against the Operation
    // category and aggregate kind: neither changes a balance, which makes the Stock category
    // the wrong one, and the Operation aggregate is the row being repaired.
    private const AuditAction RepairAction = AuditAction.OperationCompletedByRecovery;
    /// <summary>
    /// Both actions share AuditActions.CategoryOf, so their category follows whatever that mapping
    /// assigns to each action.
    /// </summary>
    private const AuditAction RollbackAction = AuditAction.OperationAbandonedByRecovery;

    // The fixed set of states the repair may enter. A literal, never concatenated caller text
    // (the same rule SqliteCall.ExecuteRaw holds the bound-parameter path to).
    private const byte OpenState = 1;
    /// <summary>
    /// Compared against sqlite3_changes and written as both the state column and the audit
    /// AfterValue byte, so it must stay a value that fits in one byte.
    /// </summary>
    private const int CompletedState = 2;
    private const int AbandonedState = 3;

    /// <summary>
    /// Completes every <see cref="OperationVerdict.AtomicityViolated"/> operation from its
    /// document, which <see cref="OperationClassifier"/> already located inside its own
    /// classification frame, and writes the audit row.
    /// </summary>
    public static IReadOnlyList<ClassifiedOperation> Repair(
        DatastoreConnection connection,
        IReadOnlyList<ClassifiedOperation> classified,
        IClock clock,
        IIdGenerator ids,
        RecoveryActor actor)
    {
        // Every argument is checked before any row is touched, so a null never leaves some
        // operations repaired and others not.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(classified);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(actor);

        var repaired = new List<ClassifiedOperation>();

        foreach (var operation in classified)
        {
            // Only AtomicityViolated operations are completed; every other verdict passes through
            // untouched and is absent from the returned list.
            if (!operation.AtomicityViolated)
            {
                continue;
            }

            // The classifier locates by document_uid, so the uid is present on this path. A
            // future verdict that clears AtomicityViolated while leaving no uid would be a bug
            // in the classifier, and writing a completed row without a pointer here would be
            // worse than the open row this replaces.
            var documentUid = operation.DocumentUid
                ?? throw new InvalidOperationException(
                    "An operation reported as having a document must name it. Repairing without one " +
                    "would write a completed row pointing at nothing, which is worse than the open " +
                    "row it replaced.");

            // The state change comes before the audit row, and MoveToTerminal throws when nothing
            // changed, so an audit row is written only for a row that actually moved from open to
            // completed.
            CompleteRow(connection, operation, documentUid, clock);
            WriteAudit(connection, operation, clock, ids, actor);

            // The list holds only what was written; an exception midway leaves earlier operations
            // already completed and audited, and this list is then never returned.
            repaired.Add(operation);
        }

        return repaired;
    }

    /// <summary>
    /// Rolls a <see cref="OperationVerdict.NotCompleted"/> operation back to its terminal
    /// state: an <c>Open</c> row whose authoring move fell after the last reachable device
    /// checkpoint, known to no peer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The invariant relies on an absent operation row only ever meaning an unobserved
    /// crash, and that only holds if every caller re-presents the same key until it reads
    /// <c>Completed</c>. The orchestrator API closes the gap differently: a caller that never
    /// retries and supplies no external key would hold that row forever, and recovery's stale
    /// pass is the designed backstop. This is that
    /// backstop, same-row rather than rekey because no peer can hold the key being cleared
    /// and this device's own participation is witnessed by the audit row below.
    /// </para>
    /// <para>
    /// The cutoff is evaluated by the caller over the one normalised coordinate rather than
    /// per row, so a row carrying another device's clock sits in the same timeline as this
    /// one. Measuring each against its own device clock is wrong in the direction that loses
    /// operations: that clock can run behind, and an open opened a second ago would then sit
    /// beyond the cutoff and be destroyed.
    /// </para>
    /// <para>
    /// Null <paramref name="cutoffEffectiveUtc"/> rolls nothing back, which is recovery's
    /// position when it holds no marker of past device time.
    /// </para>
    /// <para>
    /// Recovery holds the only writer, so there is no concurrent caller whose terminal answer
    /// could be clobbered, and nothing else references an operation uid outside a same-key
    /// rewrite that would not see a state change through its own slot.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<ClassifiedOperation> RollBackStale(
        DatastoreConnection connection,
        IReadOnlyList<ClassifiedOperation> classified,
        DateTimeOffset? cutoffEffectiveUtc,
        IClock clock,
        IIdGenerator ids,
        RecoveryActor actor)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(classified);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(actor);

        // A null cutoff returns an empty list before the loop, so no row is examined at all.
        if (cutoffEffectiveUtc is not { } cutoff)
        {
            return [];
        }

        var rolledBack = new List<ClassifiedOperation>();

        foreach (var operation in classified)
        {
            if (operation.Verdict != OperationVerdict.NotCompleted)
            {
                continue;
            }

            // A completed row already carries document_uid -> this uid. One carrying a uid the
            // classifier could not find (document_root_contradiction) is the engine's signature
            // and is left for the conflict scan to judge, not silently released here.
            if (operation.DocumentUid is not null)
            {
                // A NotCompleted row that names a document is never abandoned here, whatever its
                // age.
                continue;
            }

            // Within the stale window this device may still be operating, so the open is most
            // likely live work rather than a crash, and abandoning it could destroy a real
            // operation over a file another device may already carry.
            if (operation.OpenedAtEffectiveUtc >= cutoff)
            {
                continue;
            }

            // Besides the open-state gate, the update carries the anti-join, so a row any
            // registered document table already points at is refused in SQL even if the classifier
            // missed it, and the throw then stops the audit write.
            MoveToTerminal(connection, operation, AbandonedState, document: null, clock, NoRegisteredDocumentPredicate, "roll back");
            WriteAudit(connection, operation, clock, ids, actor, RollbackAction, AbandonedState);

            rolledBack.Add(operation);
        }

        return rolledBack;
    }

    private static void CompleteRow(
        DatastoreConnection connection,
        ClassifiedOperation operation,
        Guid document,
        IClock clock)
    {
        // Completion adds no anti-join, since the document this operation names is expected to
        // exist.
        MoveToTerminal(connection, operation, CompletedState, document, clock, extraPredicate: string.Empty, "complete");
    }

    // extraPredicate is an anti-join built from OperationDocumentRoots, not a caller-supplied
    // fragment: it names tables and columns only, and binds no value,
    // so nothing in it is injectable even though it is spliced as text.
    private static void MoveToTerminal(
        DatastoreConnection connection,
        ClassifiedOperation operation,
        int state,
        Guid? document,
        IClock clock,
        string extraPredicate,
        string verb)
    {
        // State values are interpolated constants and the uid, result and time are bound
        // parameters, so only the fixed integers and the register-built predicate are spliced as
        // text.
        var sql = FormattableString.Invariant($"""
            UPDATE operation
            SET state = {state}, result_uid = ?2, resolved_at_utc = ?3
            WHERE uid = ?1 AND state = {OpenState}{extraPredicate};
            """);

        var update = SqliteCall.PrepareForRead(connection.Handle, sql);

        // Parameters are bound and stepped inside the try, so the statement is finalised even when
        // binding or stepping throws.
        try
        {
            WriteUuid(update, 1, operation.Key.Value);
            if (document is { } uid)
            {
                WriteUuid(update, 2, uid);
            }
            else
            {
                // An abandoned row stores NULL in result_uid rather than a zero uid, so it never
                // points at a document.
                raw.sqlite3_bind_null(update, 2);
            }

            // Epoch microseconds, matching the unit oplog_conflict.detected_at_utc is read back
            // in.
            raw.sqlite3_bind_int64(update, 3, ToEpochMicroseconds(clock.Effective));

            SqliteCall.Step(update, connection.Handle);
        }
        finally
        {
            raw.sqlite3_finalize(update);
        }

        // Zero affected rows means the row was no longer eligible: another device's pairing
        // landed under the recovery lock, or the row was already terminal. Either
        // way the audit row below must not be written, or it would describe a repair that
        // did not happen.
        if (raw.sqlite3_changes(connection.Handle) == 0)
        {
            // Throwing here, rather than returning, is what keeps the caller from reaching
            // WriteAudit for a row that did not change.
            throw new InvalidOperationException(
                $"Operation {operation.Key.Value} was no longer eligible when recovery tried to " +
                $"{verb} it. Recovery holds the only writer, so this means the row " +
                "changed underneath it.");
        }
    }

    private static void WriteAudit(
        DatastoreConnection connection,
        ClassifiedOperation operation,
        IClock clock,
        IIdGenerator ids,
        RecoveryActor actor)
    {
        WriteAudit(connection, operation, clock, ids, actor, RepairAction, CompletedState);
    }

    private static void WriteAudit(
        DatastoreConnection connection,
        ClassifiedOperation operation,
        IClock clock,
        IIdGenerator ids,
        RecoveryActor actor,
        AuditAction action,
        int after)
    {
        // Each audit row gets a fresh id from the generator; the entity uid is the operation's own
        // key, so the audit row points back to the repaired operation.
        var uid = new byte[16];
        Uuid7Storage.WriteBytes(ids.NewId(), uid);
        var entityUid = new byte[16];
        Uuid7Storage.WriteBytes(operation.Key.Value, entityUid);
        var bootSession = new byte[16];
        clock.Monotonic.Session.WriteBytes(bootSession);

        // BeforeValue is always the open state, which holds because the update that precedes every
        // call only matches open rows.
        var entry = new AuditEntry
        {
            Uid = uid,
            Category = (int)AuditActions.CategoryOf(action),
            Action = (int)action,
            EntityType = (int)AuditEntityType.Operation,
            EntityUid = entityUid,
            ActorUid = actor.ActorUid,
            BeforeValue = [OpenState],
            AfterValue = [(byte)after],
            BranchUid = actor.BranchUid,
            DeviceOrdinal = actor.DeviceOrdinal,
            OccurredAtUtc = ToEpochMicroseconds(clock.Effective),
            SysClockUtc = ToEpochMicroseconds(clock.SystemUtc),
            OnlineState = (int)AuditOnlineState.Unknown,
            BootSessionId = bootSession,
            MonoTicks = (long)clock.Monotonic.Elapsed.TotalMicroseconds,
            TimeConfidence = (int)TimeConfidence.Disputed,
            AppVersion = actor.AppVersion
        };

        // Appended on the same connection as the state update.
        AuditChain.Append(connection, entry);
    }

    private static void WriteUuid(sqlite3_stmt statement, int index, Guid value)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(value, bytes);
        raw.sqlite3_bind_blob(statement, index, bytes);
    }

    /// <summary>
    /// Millisecond precision scaled up: 1.234567 s past the epoch is stored as 1234000, so
    /// sub-millisecond digits are always zero.
    /// </summary>
    private static long ToEpochMicroseconds(DateTimeOffset instant)
        => instant.ToUnixTimeMilliseconds() * 1000L;

    // Derived from OperationDocumentRoots rather than written out, so registering a new kind
    // registers its anti-join too. Which root a product path writes stays a kind-to-constant
    // choice elsewhere; deciding that a kind is recoverable while hand-writing its predicate is
    // how a completed operation gets rolled back. RepairRegistration_Test holds the equivalence.
    private static readonly string NoRegisteredDocumentPredicate = string.Concat(
        OperationDocumentRoots.All.Select(root => FormattableString.Invariant(
            $" AND NOT EXISTS (SELECT 1 FROM {root.Table} WHERE {root.Table}.operation_uid = operation.uid)")));
}
