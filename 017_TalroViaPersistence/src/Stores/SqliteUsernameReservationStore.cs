/*
 * Records which user first took each normalised username and answers whether a name is already
 * taken. IsReserved runs a lookup on the writer's read path. Reserve takes a set of timestamps
 * from the stamp, then inserts the row with its device and time columns on the submit path and
 * blocks until that work finishes.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite implementation of <see cref="IUsernameReservationStore"/>.
///
/// A username keeps its first holder for the life of the datastore.
/// </summary>
public sealed class SqliteUsernameReservationStore : IUsernameReservationStore
{
    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once from the clock, the time confidence and the device ordinal, it supplies the
    /// device and time values for each reservation row.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteUsernameReservationStore(
        DatastoreWriter writer,
        TalroVia.Core.Capabilities.IClock clock,
        Func<TalroVia.Core.Time.TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);

        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public bool IsReserved(string normalisedUsername)
    {
        ArgumentNullException.ThrowIfNull(normalisedUsername);

        return writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(
                connection.Handle,
                "SELECT 1 FROM username_reservation WHERE username = ?1;");
            try
            {
                // The name is matched exactly as given. This method does no normalising, so
                // callers must pass the same form that Reserve stored.
                raw.sqlite3_bind_text(statement, 1, normalisedUsername);

                return SqliteCall.Step(statement, connection.Handle);
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        });
    }

    public void Reserve(string normalisedUsername, Guid firstUserUid)
    {
        ArgumentNullException.ThrowIfNull(normalisedUsername);

        // Taken before Submit, so the recorded time is when Reserve was called, not when the
        // submitted work ran.
        var timestamps = stamp.Take();

        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection,
                "INSERT INTO username_reservation (\n" +
                "  username, first_user_uid,\n" +
                "  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)\n" +
                "VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);",
                statement =>
                {
                    raw.sqlite3_bind_text(statement, 1, normalisedUsername);
                    SecurityRowStamp.BindUid(statement, 2, firstUserUid);
                    // Fills parameters 3 to 8, which the column list pairs with device_ordinal
                    // through time_confidence.
                    stamp.BindDeviceAndTime(statement, 3, timestamps);
                });
        }).GetAwaiter().GetResult();
    }
}
