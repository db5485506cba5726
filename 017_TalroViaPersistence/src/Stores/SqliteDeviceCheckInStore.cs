/*
 * Stores one device check-in record in SQLite as the row with id 0, and reads it back. Read runs
 * ReadInternal through the writer's read path. Write submits one upsert through the writer and
 * blocks until it has run. Instants are stored as round-trip UTC text and nullable fields map to
 * SQL NULL in both directions. The upsert keeps the larger of the stored and incoming revocation
 * epochs, so a write never lowers that column.
 */
using System.Globalization;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;

using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>Device check-in state, one single-statement mutation at a time (no interactive transaction).</summary>
[EditionFeature(Feature.MultiDevice)]
public sealed class SqliteDeviceCheckInStore : IDeviceCheckInStore
{
    /// <summary>
    /// Both reads and writes reach the connection through this writer.
    /// </summary>
    private readonly DatastoreWriter writer;

    public SqliteDeviceCheckInStore(DatastoreWriter writer) =>
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <summary>
    /// Returns null when the id 0 row does not exist yet.
    /// </summary>
    public DeviceCheckInState? Read() =>
        writer.Read(ReadInternal);

    public void Write(DeviceCheckInState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Blocking on the submitted work keeps Write synchronous, so the caller sees the step
        // failure thrown inside the callback.
        writer.Submit(connection =>
        {
            // The fixed id 0 plus ON CONFLICT(id) turns every later write into an update of the
            // same row. Most columns are overwritten, even with NULL, but revocation_epoch takes
            // max(stored, incoming): stored 5 and incoming 3 stays 5.
            var stmt = SqliteCall.PrepareForRead(connection.Handle,
                "INSERT INTO device_checkin (\n    id, computer_number, revocation_epoch, confirm_by_utc, next_check_in_utc, business_name,\n    last_standing, last_check_in_utc, support_phone_e164, support_whatsapp_e164)\nVALUES (0, ?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9)\nON CONFLICT(id) DO UPDATE SET\n    computer_number = excluded.computer_number,\n    revocation_epoch = max(revocation_epoch, excluded.revocation_epoch),\n    confirm_by_utc = excluded.confirm_by_utc,\n    next_check_in_utc = excluded.next_check_in_utc,\n    business_name = excluded.business_name,\n    last_standing = excluded.last_standing,\n    last_check_in_utc = excluded.last_check_in_utc,\n    support_phone_e164 = excluded.support_phone_e164,\n    support_whatsapp_e164 = excluded.support_whatsapp_e164;");
            try
            {
                BindInt(stmt, 1, state.ComputerNumber);
                // Negative epochs are clamped before binding, so -2 is sent as 0.
                raw.sqlite3_bind_int64(stmt, 2, Math.Max(0, state.RevocationEpoch));
                BindText(stmt, 3, Utc(state.ConfirmByUtc));
                BindText(stmt, 4, Utc(state.NextCheckInUtc));
                BindText(stmt, 5, state.BusinessName);
                // The standing is stored by enum name. ReadInternal parses it back by name, so
                // renaming a member makes existing rows read back as null.
                BindText(stmt, 6, state.LastStanding?.ToString());
                BindText(stmt, 7, Utc(state.LastCheckInUtc));
                BindText(stmt, 8, state.SupportPhoneE164);
                BindText(stmt, 9, state.SupportWhatsAppE164);
                // The write is durable only once the statement really steps through to DONE;
                // anything else (e.g. busy) is a lost check-in record, so fail loudly.
                if (raw.sqlite3_step(stmt) != raw.SQLITE_DONE)
                {
                    throw new InvalidOperationException("device_checkin write failed.");
                }
            }
            finally
            {
                // Finalizing in finally releases the statement even when a bind or the step
                // throws.
                raw.sqlite3_finalize(stmt);
            }
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Columns are read by position, so their order must match the SELECT list.
    /// </summary>
    private static DeviceCheckInState? ReadInternal(DatastoreConnection connection)
    {
        var stmt = SqliteCall.PrepareForRead(connection.Handle, "SELECT computer_number, revocation_epoch, confirm_by_utc, next_check_in_utc, business_name,\n       last_standing, last_check_in_utc, support_phone_e164, support_whatsapp_e164\nFROM device_checkin WHERE id = 0;");
        try
        {
            // When Step reports no row, the record has never been written.
            if (!SqliteCall.Step(stmt, connection.Handle))
            {
                return null;
            }
            // Standing is parsed case-sensitively. NULL or unrecognised text yields a null
            // standing rather than an exception.
            return new DeviceCheckInState(
                raw.sqlite3_column_type(stmt, 0) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int(stmt, 0),
                raw.sqlite3_column_int64(stmt, 1),
                Instant(stmt, 2),
                Instant(stmt, 3),
                Text(stmt, 4),
                Enum.TryParse<CloudStanding>(Text(stmt, 5), false, out var standing) ? standing : null,
                Instant(stmt, 6),
                Text(stmt, 7),
                Text(stmt, 8));
        }
        finally
        {
            raw.sqlite3_finalize(stmt);
        }
    }

    /// <summary>
    /// The NULL check comes first, so an absent value reads as null.
    /// </summary>
    private static string? Text(sqlite3_stmt statement, int column) =>
        raw.sqlite3_column_type(statement, column) == raw.SQLITE_NULL ? null : raw.sqlite3_column_text(statement, column).utf8_to_string();

    /// <summary>
    /// Parses text produced by Utc. Malformed text makes DateTimeOffset.Parse throw
    /// FormatException.
    /// </summary>
    private static DateTimeOffset? Instant(sqlite3_stmt statement, int column) =>
        Text(statement, column) is { } text
            ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : null;

    /// <summary>
    /// Binding NULL for a null value lets the upsert clear a column.
    /// </summary>
    private static void BindText(sqlite3_stmt statement, int index, string? value)
    {
        if (value is null)
        {
            raw.sqlite3_bind_null(statement, index);
        }
        else
        {
            raw.sqlite3_bind_text(statement, index, value);
        }
    }

    private static void BindInt(sqlite3_stmt statement, int index, int? value)
    {
        if (value is { } num)
        {
            raw.sqlite3_bind_int(statement, index, num);
        }
        else
        {
            raw.sqlite3_bind_null(statement, index);
        }
    }

    /// <summary>
    /// Converting to UTC first means every stored instant carries the same +00:00 offset in
    /// round-trip "O" format.
    /// </summary>
    private static string? Utc(DateTimeOffset? value) =>
        value?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
}
