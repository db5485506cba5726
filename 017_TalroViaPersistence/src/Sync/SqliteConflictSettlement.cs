/*
 * Records an operator's decision on a held sync disagreement: a record clash, a sync incident, an
 * account username clash or a product clash. SettleAsync takes a resolution id and a time first,
 * then hands the DatastoreWriter a callback that picks one of four settle methods by the request's
 * subject. Each method checks that its subject exists, answers AlreadySettled if a matching
 * sync_resolution row is already there, and otherwise makes its change and inserts that row. The
 * sync_resolution row keyed by subject kind and subject uid is the shared state that stops a
 * second settlement from writing again. IsSettled runs the same check as a read for callers
 * outside a settlement.
 */
using SQLitePCL;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sync;

/// <summary>Settles a held disagreement, once, in one transaction.</summary>
[EditionFeature(Feature.SyncConflictsKept)]
public sealed class SqliteConflictSettlement : IConflictSettlementStore
{
    /// <summary>
    /// Text reported as both before and after state when the subject is unknown, and as the before
    /// state where a path never reads it.
    /// </summary>
    private const string Open = "Open";

    /// <summary>
    /// Runs the settlement callback in SettleAsync and the read in IsSettled.
    /// </summary>
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Supplies the uid of each new sync_resolution row.
    /// </summary>
    private readonly IIdGenerator ids;
    /// <summary>
    /// Built once in the constructor; supplies the settlement time and the device ordinal written
    /// to each resolution row.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteConflictSettlement(
        DatastoreWriter writer,
        IIdGenerator ids,
        IClock clock,
        Func<TalroVia.Core.Time.TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.ids = ids;
        // The clock, confidence source and device ordinal are not kept as fields; only the stamp
        // built from them is.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public Task<ConflictSettlementOutcome> SettleAsync(
        ConflictSettlementRequest request,
        Guid userUid,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The id and time are taken before the callback is submitted, so every write in one
        // settlement shares them; a request refused inside the callback still uses up an id.
        Guid resolution = ids.NewId();
        var timestamps = stamp.Take();
        // Milliseconds are scaled to microseconds: 1,234 ms becomes 1,234,000. This one value goes
        // into the resolution row and any incident acknowledgement.
        long at = timestamps.OccurredAtUtc.ToUnixTimeMilliseconds() * 1000L;

        // Any subject outside the four handled kinds gets UnknownSubject without a write.
        return writer.Submit(
            connection => request.Subject switch
            {
                SettlementSubject.RecordClash => SettleRecordClash(connection, request, userUid, resolution, at),
                SettlementSubject.Incident => AcknowledgeIncident(connection, request, userUid, resolution, at),
                SettlementSubject.AccountClash => RenameAccount(connection, request, userUid, resolution, at),
                SettlementSubject.ProductClash => KeepLocalProduct(connection, request, userUid, resolution, at),
                _ => new ConflictSettlementOutcome(SettlementVerdict.UnknownSubject, Open, Open),
            }, cancellationToken);
    }

    public bool IsSettled(SettlementSubject subject, Guid subjectUid)
    {
        // Uses the same query as the replay check inside the settle paths, so both always agree on
        // what counts as settled.
        return writer.Read(connection => IsSettled(connection, subject, subjectUid));
    }

    // ----- The four questions -----

    private ConflictSettlementOutcome SettleRecordClash(
        DatastoreConnection connection,
        ConflictSettlementRequest request,
        Guid userUid,
        Guid resolution,
        long at)
    {
        // An unknown clash is answered as an unknown subject without writing anything, so no resolution
        // row can refer to a missing subject.
        if (!Exists(connection, "SELECT 1 FROM oplog_conflict WHERE uid = ?1;", request.SubjectUid)) {
            return new ConflictSettlementOutcome(SettlementVerdict.UnknownSubject, Open, Open);
        }

        // The durable answer wins. Refusing twice replays the same answer, so
        // an operator who lost the confirmation reads what the first pressing
        // actually decided instead of being told it failed.
        if (IsSettled(connection, SettlementSubject.RecordClash, request.SubjectUid)) {
            return new ConflictSettlementOutcome(SettlementVerdict.AlreadySettled, "Settled", "Settled");
        }

        // Only the resolution row is written here; the oplog_conflict row itself is left
        // unchanged.
        Insert(connection, resolution, SettlementSubject.RecordClash, request,
            1, detail: string.Empty, userUid, at);
        // The before state stays Open because this path never reads the clash's state.
        return new ConflictSettlementOutcome(
            SettlementVerdict.Settled, Open, "AcceptedAsRecorded");
    }

    private ConflictSettlementOutcome AcknowledgeIncident(
        DatastoreConnection connection,
        ConflictSettlementRequest request,
        Guid userUid,
        Guid resolution,
        long at)
    {
        // As with record clashes, an unknown incident is refused before anything is written.
        if (!Exists(connection, "SELECT 1 FROM sync_incident WHERE uid = ?1;", request.SubjectUid)) {
            return new ConflictSettlementOutcome(SettlementVerdict.UnknownSubject, Open, Open);
        }

        // A resolution row and an already set acknowledged_at_utc both count as settled. An
        // incident acknowledged some other way therefore gets neither a new acknowledgement nor a
        // resolution row.
        if (IsSettled(connection, SettlementSubject.Incident, request.SubjectUid)
            || !Exists(connection,
                "SELECT 1 FROM sync_incident WHERE uid = ?1 AND acknowledged_at_utc IS NULL;",
                request.SubjectUid)) {
            return new ConflictSettlementOutcome(
                SettlementVerdict.AlreadySettled, "Acknowledged", "Acknowledged");
        }

        // First write only: take the earliest acknowledgement, never overwrite it.
        SecurityRowStamp.Execute(connection,
            "UPDATE sync_incident SET acknowledged_at_utc = ?2 WHERE uid = ?1 AND acknowledged_at_utc IS NULL;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, request.SubjectUid);
                // The same microsecond value as the resolution row, so the acknowledgement and the
                // resolution carry the same time.
                raw.sqlite3_bind_int64(statement, 2, at);
            });

        // Written after the update, in the same callback, so the incident and its resolution row
        // are recorded together.
        Insert(connection, resolution, SettlementSubject.Incident, request,
            2, detail: string.Empty, userUid, at);
        return new ConflictSettlementOutcome(
            SettlementVerdict.Settled, "Unacknowledged", "Acknowledged");
    }

    private ConflictSettlementOutcome RenameAccount(
        DatastoreConnection connection,
        ConflictSettlementRequest request,
        Guid userUid,
        Guid resolution,
        long at)
    {
        // A null result means no such account. The name read here is reported as both before and
        // after on every refusal below.
        string? currentName = ReadText(connection,
            "SELECT username FROM app_user WHERE uid = ?1;", request.SubjectUid);
        if (currentName is null) {
            return new ConflictSettlementOutcome(SettlementVerdict.UnknownSubject, Open, Open);
        }

        if (IsSettled(connection, SettlementSubject.AccountClash, request.SubjectUid)) {
            // A replay reports the current name, which is the name the first settlement set.
            return new ConflictSettlementOutcome(SettlementVerdict.AlreadySettled, currentName, currentName);
        }

        // When OtherUid names a different account, that account must exist. If OtherUid is absent
        // or equals the subject, this check is skipped.
        if (request.OtherUid is Guid other && other != request.SubjectUid
            && !Exists(connection, "SELECT 1 FROM app_user WHERE uid = ?1;", other)) {
            return new ConflictSettlementOutcome(SettlementVerdict.NotInConflict, currentName, currentName);
        }

        // Username does the validation and normalisation; on refusal the stored name is left
        // unchanged.
        if (Username.TryCreate(request.NewUsername, out Username proposed) != UsernameVerdict.Valid) {
            return new ConflictSettlementOutcome(
                SettlementVerdict.NameInvalid, currentName, currentName);
        }

        // Free against the accounts that exist AND every username ever used.
        if (Exists(connection, "SELECT 1 FROM app_user WHERE username = ?1;", proposed.Normalised)
            || Exists(connection, "SELECT 1 FROM username_reservation WHERE username = ?1;", proposed.Normalised)) {
            // The normalised form is compared, so a name that differs from a taken one only in the
            // way Username normalises it is also refused.
            return new ConflictSettlementOutcome(
                SettlementVerdict.NameNotAvailable, currentName, currentName);
        }

        // Both the normalised name, which the lookups above compare against, and the display form
        // are replaced.
        SecurityRowStamp.Execute(connection,
            "UPDATE app_user SET username = ?2, display_username = ?3 WHERE uid = ?1;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, request.SubjectUid);
                raw.sqlite3_bind_text(statement, 2, proposed.Normalised);
                raw.sqlite3_bind_text(statement, 3, proposed.Display);
            });

        // The rename is a fresh act of naming, so the new username reserves
        // under this device's clock.
        DocumentTimestamps timestamps = stamp.Take();
        // The old name's reservation is not removed, so it stays unavailable to later renames.
        SecurityRowStamp.Execute(connection,
            @"INSERT INTO username_reservation (
  username, first_user_uid,
  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);",
            statement =>
            {
                // The reservation is keyed by the normalised form, matching the check above.
                raw.sqlite3_bind_text(statement, 1, proposed.Normalised);
                SecurityRowStamp.BindUid(statement, 2, request.SubjectUid);
                // Device ordinal and time are bound from parameter 3 on, from the fresh stamp
                // rather than the earlier at value.
                stamp.BindDeviceAndTime(statement, 3, timestamps);
            });

        // The detail records both names, for example "ann -> anna" when ann is renamed to anna.
        Insert(connection, resolution, SettlementSubject.AccountClash, request,
            3,
            detail: currentName + " -> " + proposed.Normalised, userUid, at);
        return new ConflictSettlementOutcome(
            SettlementVerdict.Settled, currentName, proposed.Normalised);
    }

    private ConflictSettlementOutcome KeepLocalProduct(
        DatastoreConnection connection,
        ConflictSettlementRequest request,
        Guid userUid,
        Guid resolution,
        long at)
    {
        // There is no product-clash table to look up, so an empty uid is the only request refused
        // as an unknown subject before the replay check; a missing product after that is not in conflict
        // instead.
        if (request.SubjectUid == Guid.Empty) {
            return new ConflictSettlementOutcome(SettlementVerdict.UnknownSubject, Open, Open);
        }

        if (IsSettled(connection, SettlementSubject.ProductClash, request.SubjectUid)) {
            return new ConflictSettlementOutcome(
                SettlementVerdict.AlreadySettled, "KeptLocalProduct", "KeptLocalProduct");
        }

        // The local product must still be there; this is not a deletion.
        if (!Exists(connection, "SELECT 1 FROM product WHERE uid = ?1;", request.SubjectUid)) {
            return new ConflictSettlementOutcome(SettlementVerdict.NotInConflict, Open, Open);
        }

        // Nothing in product changes; the resolution row with its fixed detail is the whole record
        // of the decision.
        Insert(connection, resolution, SettlementSubject.ProductClash, request,
            4,
            detail: "kept the local product; the arriving product was not written",
            userUid, at);
        // The before state is Open because the product's state is never read.
        return new ConflictSettlementOutcome(
            SettlementVerdict.Settled, Open, "KeptLocalProduct");
    }

    // ----- Shared -----

    private void Insert(
        DatastoreConnection connection,
        Guid resolution,
        SettlementSubject subject,
        ConflictSettlementRequest request,
        int decision,
        string detail,
        Guid userUid,
        long at)
    {
        // Writes the row every successful settlement ends with. Its subject kind and subject uid
        // are what IsSettled matches on, and each path passes its own decision code.
        SecurityRowStamp.Execute(connection,
            @"INSERT INTO sync_resolution
  (uid, subject_kind, subject_uid, other_uid, decision, detail, note, resolved_by_user_uid, device_ordinal, resolved_at_utc)
VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, resolution);
                raw.sqlite3_bind_int(statement, 2, (int)subject);
                SecurityRowStamp.BindUid(statement, 3, request.SubjectUid);
                // OtherUid is optional and is stored as NULL when absent, not as an empty uid.
                if (request.OtherUid is Guid other) {
                    SecurityRowStamp.BindUid(statement, 4, other);
                }
                else {
                    raw.sqlite3_bind_null(statement, 4);
                }
                raw.sqlite3_bind_int(statement, 5, decision);
                raw.sqlite3_bind_text(statement, 6, detail);
                // A missing note is stored as empty text rather than NULL.
                raw.sqlite3_bind_text(statement, 7, request.Note ?? string.Empty);
                SecurityRowStamp.BindUid(statement, 8, userUid);
                // The device ordinal comes from the stamp, the same one used for the reservation
                // row.
                raw.sqlite3_bind_int(statement, 9, stamp.DeviceOrdinal);
                raw.sqlite3_bind_int64(statement, 10, at);
            });
    }

    /// <summary>
    /// The settled test is just whether any row exists for this kind and uid. The decision code and
    /// detail are never read back.
    /// </summary>
    private static bool IsSettled(DatastoreConnection connection, SettlementSubject subject, Guid subjectUid)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT 1 FROM sync_resolution WHERE subject_kind = ?1 AND subject_uid = ?2;");
        try {
            raw.sqlite3_bind_int(statement, 1, (int)subject);
            SecurityRowStamp.BindUid(statement, 2, subjectUid);
            // The result is used as "a row came back".
            return SqliteCall.Step(statement, connection.Handle);
        }
        finally {
            // Finalising in finally releases the statement even when binding or stepping throws.
            raw.sqlite3_finalize(statement);
        }
    }

    private static bool Exists(DatastoreConnection connection, string sql, Guid uid)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try {
            // Every uid lookup binds to parameter 1, so the SQL passed in must use ?1 as its only
            // parameter.
            SecurityRowStamp.BindUid(statement, 1, uid);
            return SqliteCall.Step(statement, connection.Handle);
        }
        finally {
            raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Text overload, used for the username lookups that compare against the normalised name.
    /// </summary>
    private static bool Exists(DatastoreConnection connection, string sql, string text)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try {
            raw.sqlite3_bind_text(statement, 1, text);
            return SqliteCall.Step(statement, connection.Handle);
        }
        finally {
            raw.sqlite3_finalize(statement);
        }
    }

    private static string? ReadText(DatastoreConnection connection, string sql, Guid uid)
    {
        sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
        try {
            SecurityRowStamp.BindUid(statement, 1, uid);
            // The column is read before the finally block finalises the statement that holds it. A
            // missing row gives null, which callers treat as an unknown subject.
            return SqliteCall.Step(statement, connection.Handle) ? raw.sqlite3_column_text(statement, 0).utf8_to_string() : null;
        }
        finally {
            raw.sqlite3_finalize(statement);
        }
    }
}
